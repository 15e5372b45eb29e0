/*
 * End-to-end tests of the agent, each sending one request and driving the dialog it opens through
 * Agent's helpers. A request is a payload, a tilde and a type number: 1 registers and returns the
 * certificate, 2 logs in by decrypting a challenge, 3 signs bytes, 4 signs XML and 5 signs a PDF.
 * Some tests go over HTTP or WebSocket on localhost port 5050, and the rest hand the request to
 * the receivers' entry point directly. The answer completes only once a dialog button is pressed,
 * so each test opens the request, presses a button, then awaits.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Esigner.Library;
using Esigner.Model;
using Esigner.Services;
using Esigner.ViewModels;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Xunit;

namespace Esigner.Tests
{
    /// <summary>
    /// One test a job of shared/jobs.md, through the dialog that a request opens.
    /// </summary>
    [Collection("Agent")]
    public class JobTests
    {
        private readonly Certificates certificates;

        public JobTests(Certificates certificates)
        {
            this.certificates = certificates;
        }

        [AvaloniaFact]
        public async Task Start_HidesTheWindowAndAnswersGetAndPost()
        {
            // Start launches the main window and the server only on its first call; later calls
            // just close leftover dialogs, so the server may already be running.
            Agent.Start();
            // A freshly shown MainWindow is expected to hide itself once its queued jobs run, so
            // RunJobs must come before the check.
            var window = new Views.MainWindow();
            window.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.False(window.IsVisible);
            window.Close();
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            Assert.Contains("Hello, Server is running!", await client.GetStringAsync("http://localhost:5050/"));

            // The POST is not awaited yet: its response comes only when the dialog closes, so
            // awaiting it first would run into the 30-second timeout.
            var post = client.SendAsync(Post("anything~1", Agent.PageOrigin));
            Agent.Press(await Agent.Dialog(), certificates.Signer, "Register");
            var reply = JsonSerializer.Deserialize<ExecutionResult>(await (await post).Content.ReadAsStringAsync())!;

            Assert.Equal("Success", reply.Message);
            Assert.Equal(certificates.Signer.RawData, Convert.FromBase64String(reply.Data));
            Assert.Equal(Agent.PageOrigin, (await post).Headers.GetValues("Access-Control-Allow-Origin").Single());
            // Another origin is expected to get 403 at once; if it opened a dialog, this call
            // would wait with nobody to press a button.
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(Post("anything~1", "https://elsewhere.example"))).StatusCode);
            // A body without a tilde has an empty request type and is expected to get 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.SendAsync(Post("no request type", Agent.PageOrigin))).StatusCode);
        }

        [AvaloniaFact]
        public async Task WebSocket_AnswersEachTextMessageAndClosesNormally()
        {
            Agent.Start();
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri("ws://localhost:5050/"), CancellationToken.None);
            await socket.SendAsync(Encoding.UTF8.GetBytes("anything~1"), WebSocketMessageType.Text, true, CancellationToken.None);
            Agent.Press(await Agent.Dialog(), certificates.Signer2, "Register");
            var buffer = new byte[8192];
            // The 60-second token makes a missing reply fail instead of hang, and one receive into
            // the buffer is read as the whole reply.
            var received = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
            var reply = JsonSerializer.Deserialize<ExecutionResult>(Encoding.UTF8.GetString(buffer, 0, received.Count))!;

            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);

            Assert.Equal(certificates.Signer2.RawData, Convert.FromBase64String(reply.Data));
            Assert.Equal(WebSocketCloseStatus.NormalClosure, socket.CloseStatus);

            // An upgrade of another WebSocket version is answered 400, and the server listens on.
            using (var tcp = new TcpClient("localhost", 5050))
            {
                // A raw TCP request is needed to offer version 8, since ClientWebSocket always
                // offers 13, the version the WebSocket standard defines.
                await tcp.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\nConnection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 8\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n"));
                var status = await new StreamReader(tcp.GetStream()).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
                Assert.StartsWith("HTTP/1.1 400", status);
            }
            // A new connection shows the server still accepts upgrades after the refused one.
            using var failing = new ClientWebSocket();
            await failing.ConnectAsync(new Uri("ws://localhost:5050/"), CancellationToken.None);
            await failing.SendAsync(Encoding.UTF8.GetBytes("no request type"), WebSocketMessageType.Text, true, CancellationToken.None);
            // A failing request is expected to get no data message, only a close frame with status
            // InternalServerError.
            var closed = await failing.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            Assert.Equal(WebSocketMessageType.Close, closed.MessageType);
            Assert.Equal(WebSocketCloseStatus.InternalServerError, failing.CloseStatus);
        }

        [AvaloniaFact]
        public async Task Register_ReturnsTheCertificateLogsAndCompletesTheProgress()
        {
            // The character count read now marks the end of earlier text in today's log, so the
            // slice below checks only lines this test wrote.
            var log = Path.Combine(LogService.logFolderPath, $"Log_{DateTime.Now:yyyy-MM-dd}.txt");
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            var (answer, dialog) = await Agent.Open("anything", 1);
            Agent.Press(dialog, certificates.Signer, "Register");
            var result = await answer.WaitAsync(TimeSpan.FromSeconds(60));
            // Progress reports are posted to the UI thread, so RunJobs applies them before the bar
            // and the label are read.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("Success", result!.Message);
            Assert.Equal(certificates.Signer.RawData, Convert.FromBase64String(result.Data));
            Assert.Equal(100, dialog.FindControl<ProgressBar>("TaskProgressBar")!.Value);
            Assert.Equal("100%", dialog.FindControl<TextBlock>("PercentageTextBlock")!.Text);
            Assert.Contains("Registered Successfully.", File.ReadAllText(log)[logged..]);
        }

        [AvaloniaFact]
        public async Task Login_DecryptsTheChallengeWithTheChosenCertificate()
        {
            // Encrypted with Signer's public key and PKCS#1 v1.5 padding, the challenge can only
            // be recovered with Signer's private key.
            var challenge = certificates.Signer.GetRSAPublicKey()!.Encrypt(Encoding.UTF8.GetBytes("challenge 42"), RSAEncryptionPadding.Pkcs1);

            var result = await Agent.Send(Convert.ToBase64String(challenge) + "~2", certificates.Signer, "Login");

            Assert.Equal("Success", result!.Message);
            Assert.Equal("challenge 42", result.Data);
            // The service's own Encrypt/Decrypt pair is checked with the variable pointing at a
            // file that holds Signer's public certificate in DER form.
            var publicKey = Path.GetTempFileName();
            File.WriteAllBytes(publicKey, certificates.Signer.Export(X509ContentType.Cert));
            Environment.SetEnvironmentVariable("ESIGNER_PUBLIC_KEY_CERT", publicKey);
            Assert.Equal("challenge 42", EncryptDecryptLoginService.Decrypt(EncryptDecryptLoginService.Encrypt("challenge 42"), certificates.Signer).Data);
            File.Delete(publicKey);
        }

        [AvaloniaFact]
        public async Task SignData_SignsTheBytesWithTheChosenKey()
        {
            var data = Encoding.UTF8.GetBytes("data to sign");

            var result = await Agent.Send(Convert.ToBase64String(data) + "~3", certificates.Signer, "Sign");

            Assert.Equal("Success", result!.Message);
            // Data is a Base64 RSA signature that must verify as PKCS#1 v1.5 over SHA-256 with
            // Signer's public key.
            Assert.True(certificates.Signer.GetRSAPublicKey()!.VerifyData(data, Convert.FromBase64String(result.Data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [AvaloniaFact]
        public async Task SignXml_AppendsAnEnvelopedSignatureThatVerifies()
        {
            var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes("<invoice id=\"7\"><total>12.50</total></invoice>"));

            // Type 4 takes an algorithm name, a pipe and Base64 XML; Data returns the whole signed
            // document in Base64.
            var result = await Agent.Send($"RSASHA256|{xml}~4", certificates.Signer, "Sign");

            Assert.Equal("Success", result!.Message);
            var signedXml = Signed(result.Data);
            Assert.Equal(SignedXml.XmlDsigRSASHA256Url, signedXml.SignatureMethod);
            // With true, the check uses the certificate's key alone and builds no chain.
            Assert.True(signedXml.CheckSignature(certificates.Signer, true));
        }

        [AvaloniaFact]
        public async Task SignPdf_SignsTheAskedPage()
        {
            var pdf = Convert.ToBase64String(Pdf(2));

            // Type 5 takes a JSON rectangle and page number, a slash and a Base64 PDF; the doubled
            // braces give literal braces in the interpolated string.
            var result = await Agent.Send($"{{\"startX\":100,\"startY\":100,\"endX\":300,\"endY\":200,\"pageNumber\":2}}/{pdf}~5", certificates.Signer, "Sign");

            Assert.Equal("Success", result!.Message);
            Assert.Equal(new[] { 2 }, SignedPages(Convert.FromBase64String(result.Data)));
        }

        [AvaloniaFact]
        public async Task SignPdf_WithPageZero_SignsEveryPageValidly()
        {
            var pdf = Convert.ToBase64String(Pdf(2));

            // Page 0 is expected to sign every page, with one valid signature each.
            var result = await Agent.Send($"{{\"startX\":100,\"startY\":100,\"endX\":300,\"endY\":200,\"pageNumber\":0}}/{pdf}~5", certificates.Signer, "Sign");

            Assert.Equal("Success", result!.Message);
            Assert.Equal(new[] { 1, 2 }, SignedPages(Convert.FromBase64String(result.Data)));
        }

        [AvaloniaFact]
        public async Task Cancel_AnswersCancelled()
        {
            // No certificate is passed, so Press goes straight to Cancel, which must be enabled
            // with nothing selected.
            var result = await Agent.Send("anything~3", null, "Cancel");

            Assert.Equal("Cancelled", result!.Message);
        }

        [AvaloniaFact]
        public async Task CertificateList_ShowsSigningCertificatesAndSelectFillsTheDetails()
        {
            var (result, dialog) = await Agent.Open("anything", 1);
            var model = (MainWindowViewModel)dialog.DataContext!;
            var serials = model.Certificates.Select(c => c.SerialNo).ToList();

            // Signer, Signer2 and Plain all carry DigitalSignature, and only the first two carry
            // NonRepudiation; the list is expected to hold those two and leave out Plain and the
            // Ca, which sits in Root.
            Assert.Contains(certificates.Signer.SerialNumber, serials);
            Assert.Contains(certificates.Signer2.SerialNumber, serials);
            Assert.DoesNotContain(certificates.Plain.SerialNumber, serials);
            Assert.DoesNotContain(certificates.Ca.SerialNumber, serials);

            Agent.Select(dialog, certificates.Signer2);
            Assert.True(model.IsTopPanelVisible);
            Assert.Equal("Esigner Tests Signer Two", model.SelectedCommonName);
            Assert.Equal(certificates.Signer2.SerialNumber, model.SelectedSerialNo);
            Assert.Equal(certificates.Signer2.Thumbprint, model.SelectedCertificate.Thumbprint);

            // Refresh reloads the list and is expected to give the same serials in the same order.
            model.RefreshCommand.Execute(null);
            Assert.Equal(serials, model.Certificates.Select(c => c.SerialNo));
            // Cancel closes the dialog and completes the answer, so no dialog stays open for the
            // next test.
            Agent.Press(dialog, null, "Cancel");
            await result.WaitAsync(TimeSpan.FromSeconds(60));
        }

        private static HttpRequestMessage Post(string request, string origin)
        {
            var message = new HttpRequestMessage(HttpMethod.Post, "http://localhost:5050/") { Content = new StringContent(request) };
            message.Headers.Add("Origin", origin);
            return message;
        }

        /// <summary>
        /// PreserveWhitespace keeps the text as it was signed, since changed whitespace would
        /// change the digest; a document without a Signature element in the XML-DSig namespace
        /// makes LoadXml fail.
        /// </summary>
        public static SignedXml Signed(string base64Xml)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(new MemoryStream(Convert.FromBase64String(base64Xml)));
            var signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]!);
            return signedXml;
        }

        /// <summary>
        /// The writer is bound to the stream before Open, and Close completes the file before
        /// ToArray copies it.
        /// </summary>
        public static byte[] Pdf(int pages)
        {
            using var stream = new MemoryStream();
            var document = new Document();
            PdfWriter.GetInstance(document, stream);
            document.Open();
            for (var page = 1; page <= pages; page++)
            {
                document.NewPage();
                document.Add(new Paragraph($"Page {page}"));
            }
            document.Close();
            return stream.ToArray();
        }

        /// <summary>The pages of the PDF's signatures, each checked valid by iTextSharp.</summary>
        public static IEnumerable<int> SignedPages(byte[] pdf)
        {
            // Each signature is verified first, so an invalid one fails the test; the first number
            // of a field's positions is its page, and sorting makes the field order irrelevant.
            var fields = new PdfReader(pdf).AcroFields;
            var names = fields.GetSignatureNames();
            Assert.All(names, name => Assert.True(fields.VerifySignature(name).Verify(), name + " is not valid"));
            return names.Select(name => (int)fields.GetFieldPositions(name)[0]).OrderBy(page => page);
        }
    }
}
