using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Esigner;
using Esigner.Model;
using Esigner.Server;
using Esigner.Services.Library;
using Esigner.ViewModels;
using Esigner.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Esigner.Tests.TestAppBuilder))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Esigner.Tests
{
    public class TestAppBuilder
    {
        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }

    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<Certificates>
    {
    }

    /// <summary>
    /// A test CA in CurrentUser\Root and signer certificates in CurrentUser\My, removed again at the end.
    /// The CA name is new each run, so that a CA left by a killed run does not take over the chain.
    /// </summary>
    public sealed class Certificates : IDisposable
    {
        public readonly X509Certificate2 Ca, Signer, Signer2, Plain;

        public Certificates()
        {
            using var caKey = RSA.Create(2048);
            var request = new CertificateRequest($"CN=Esigner Tests CA {Guid.NewGuid()}", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            Ca = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            Signer = Issue("Esigner Tests Signer", X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.KeyEncipherment);
            Signer2 = Issue("Esigner Tests Signer Two", X509KeyUsageFlags.NonRepudiation);
            Plain = Issue("Esigner Tests Plain", X509KeyUsageFlags.KeyEncipherment);
            Change(StoreName.Root, store => store.Add(X509CertificateLoader.LoadCertificate(Ca.RawData)));
            Change(StoreName.My, store => store.AddRange(new X509Certificate2Collection { Signer, Signer2, Plain }));
        }

        private X509Certificate2 Issue(string name, X509KeyUsageFlags usage)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(usage | X509KeyUsageFlags.DigitalSignature, true));
            var serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7F;
            using var certificate = request.Create(Ca, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddMonths(6), serial);
            return certificate.CopyWithPrivateKey(key);
        }

        private static void Change(StoreName name, Action<X509Store> change)
        {
            using var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            change(store);
        }

        public void Dispose()
        {
            Change(StoreName.My, store => store.RemoveRange(new X509Certificate2Collection { Signer, Signer2, Plain }));
            Change(StoreName.Root, store => store.Remove(Ca));
        }
    }

    /// <summary>
    /// Drives the agent as a user would: the program's start, then the dialog that a request opens.
    /// </summary>
    public static class Agent
    {
        /// <summary>The origin of the web page that the agent's setting allows.</summary>
        public const string PageOrigin = "https://portal.example";

        /// <summary>
        /// Starts once as App does: the main window shown, then hidden by its Loaded, and the server.
        /// A dialog that a failed test left open is closed.
        /// </summary>
        public static void Start()
        {
            if (App.MainWindow != null)
            {
                App.MainWindow.OwnedWindows.ToList().ForEach(dialog => dialog.Close());
                Dispatcher.UIThread.RunJobs();
                return;
            }
            App.MainWindow = new MainWindow();
            App.MainWindow.Show();
            Dispatcher.UIThread.RunJobs();
            Environment.SetEnvironmentVariable("ESIGNER_ALLOWED_ORIGINS", PageOrigin);
            HttpConfiguration.InitiateServer();
        }

        /// <summary>Sends a request as the HTTP and WebSocket receivers hand it on, then presses Select and the button.</summary>
        public static async Task<ExecutionResult?> Send(string request, X509Certificate2? certificate, string button)
        {
            var (payload, requestType) = DataReceiverHelper.ExtractCryptoValueAndRequestType(request);
            var (answer, dialog) = await Open(payload, Convert.ToInt32(requestType));
            Press(dialog, certificate, button);
            return await answer.WaitAsync(TimeSpan.FromSeconds(60));
        }

        /// <summary>Opens a request's dialog as the receivers do; the answer comes when it closes.</summary>
        public static async Task<(Task<ExecutionResult?> Answer, MainWindow Dialog)> Open(string payload, int requestType)
        {
            Start();
            var answer = DataReceiverHelper.ShowMainWindowAndHandleDialog(payload, requestType);
            return (answer, await Dialog());
        }

        public static async Task<MainWindow> Dialog()
        {
            await Until(() => App.MainWindow!.OwnedWindows.Count > 0, "no dialog opened");
            return (MainWindow)App.MainWindow!.OwnedWindows[0];
        }

        /// <summary>Lets the dispatcher run until the condition holds, for at most 15 seconds.</summary>
        public static async Task Until(Func<bool> condition, string failure)
        {
            for (var wait = 0; !condition(); wait++)
            {
                Assert.True(wait < 600, failure);
                await Task.Delay(25);
            }
        }

        public static void Select(MainWindow dialog, X509Certificate2 certificate)
        {
            var row = ((MainWindowViewModel)dialog.DataContext!).Certificates.Single(c => c.SerialNo == certificate.SerialNumber);
            row.SelectCommand.Execute(row);
        }

        /// <summary>
        /// The click runs as a dispatcher job, as the platform's input does, so that an exception
        /// the click handler throws reaches the dispatcher and not the test's own context.
        /// </summary>
        public static void Press(MainWindow dialog, X509Certificate2? certificate, string button)
        {
            if (certificate != null)
            {
                Select(dialog, certificate);
            }
            var pressed = dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == button);
            Assert.True(pressed.IsEnabled && pressed.IsVisible, $"{button} can't be pressed");
            Dispatcher.UIThread.Post(() => pressed.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
            Dispatcher.UIThread.RunJobs();
        }
    }
}
