using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Esigner.Library;
using Esigner.Server;
using Esigner.Views;

namespace Esigner
{
    public partial class App : Application
    {
        public static MainWindow? MainWindow { get; set; }

        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            // An action that throws leaves its async click handler; the error is logged and the
            // agent keeps running, with the dialog left open for Cancel.
            Dispatcher.UIThread.UnhandledException += OnUnhandledException;
        }

        private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogService.LogException(e.Exception, "App.axaml.cs");
            e.Handled = true;
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                MainWindow = new MainWindow();
                desktop.MainWindow = MainWindow;
                HttpConfiguration.InitiateServer();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
