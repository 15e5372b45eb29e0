/*
 * Tests of the request rules and error paths: how a request splits into payload and type, the
 * comma byte form for signing, and the answers to an unusable payload, a wrong login certificate,
 * an already signed XML and each XML algorithm. All tests but the first go through the dialog via
 * Agent.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using Avalonia.Headless.XUnit;
using Esigner.Services.Library;
using Esigner.ViewModels;
using Xunit;

namespace Esigner.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    [Collection("Agent")]
    public class RuleTests
    {
        private readonly Certificates certificates;

        public RuleTests(Certificates certificates)
        {
            this.certificates = certificates;
        }

        [Fact]
        public void Request_SplitsAtTheLastTilde()
        {
            // Only the last tilde separates, so a payload may hold tildes; with none, both parts
            // come back empty.
            Assert.Equal(("a~b", "3"), DataReceiverHelper.ExtractCryptoValueAndRequestType("a~b~3"));
            Assert.Equal((string.Empty, string.Empty), DataReceiverHelper.ExtractCryptoValueAndRequestType("no separator"));
        }

        [AvaloniaFact]
        public async Task SignData_AnswersAByteStringInTheByteStringForm()
        {
            // Decimal bytes joined by commas are a second payload form; these are the bytes of the
            // "%PDF" literal the check uses, and the signature comes back in the same comma form.
            var result = await Agent.Send("37,80,68,70~3", certificates.Signer, "Sign");

            var signature = result!.Data.Split(',').Select(byte.Parse).ToArray();
            Assert.True(certificates.Signer.GetRSAPublicKey()!.VerifyData("%PDF"u8.ToArray(), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [AvaloniaFact]
        public async Task SignData_OfNeitherForm_LeavesCancelAndTheAgentAnswersLater()
        {
            var (answer, dialog) = await Agent.Open("not a byte string", 3);
            var model = (MainWindowViewModel)dialog.DataContext!;
            Agent.Press(dialog, certificates.Signer, "Sign");
            // With a payload of neither form, the action is expected to end with the loader hidden
            // and the buttons still disabled, leaving only Cancel to answer.
            await Agent.Until(() => !model.IsloaderVisible, "the action did not end");
            Assert.False(model.IsButtonEnabled);
            Agent.Press(dialog, null, "Cancel");

            Assert.Equal("Cancelled", (await answer.WaitAsync(TimeSpan.FromSeconds(60)))!.Message);
            // A later request still succeeding shows the agent keeps serving after the failed
            // action.
            Assert.Equal("Success", (await Agent.Send("anything~1", certificates.Signer, "Register"))!.Message);
        }

        [AvaloniaFact]
        public async Task Login_WithAnotherCertificate_IsRefused()
        {
            // The challenge is encrypted for Signer2 but Signer is chosen, so decryption is
            // expected to be refused.
            var challenge = certificates.Signer2.GetRSAPublicKey()!.Encrypt("challenge"u8.ToArray(), RSAEncryptionPadding.Pkcs1);

            var result = await Agent.Send(Convert.ToBase64String(challenge) + "~2", certificates.Signer, "Login");

            Assert.Equal("Wrong Selected Certificate", result!.Message);
        }

        [AvaloniaFact]
        public async Task SignXml_OfASignedDocument_IsRefused()
        {
            // Any Signature element in the XML-DSig namespace counts as signed, even an empty one.
            var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes($"<a><Signature xmlns=\"{SignedXml.XmlDsigNamespaceUrl}\"/></a>"));

            var result = await Agent.Send($"RSASHA256|{xml}~4", certificates.Signer, "Sign");

            Assert.Equal("Already Signed XML!!Please Provide Another", result!.Message);
        }

        [AvaloniaTheory]
        [InlineData("RSASHA512", SignedXml.XmlDsigRSASHA512Url, EncryptedXml.XmlEncSHA512Url)]
        [InlineData("RSA", SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigSHA1Url)]
        public async Task SignXml_TakesTheAskedAlgorithm(string algorithm, string signatureMethod, string digestMethod)
        {
            var xml = Convert.ToBase64String(Encoding.UTF8.GetBytes("<a>b</a>"));

            // RSASHA512 is expected to give RSA-SHA512 with a SHA-512 digest, and plain RSA to
            // give RSA-SHA1 with a SHA-1 digest.
            var result = await Agent.Send($"{algorithm}|{xml}~4", certificates.Signer, "Sign");

            var signedXml = JobTests.Signed(result!.Data);
            Assert.Equal(signatureMethod, signedXml.SignatureMethod);
            Assert.Equal(digestMethod, ((Reference)signedXml.SignedInfo!.References[0]!).DigestMethod);
            Assert.True(signedXml.CheckSignature(certificates.Signer, true));
        }
    }
}
