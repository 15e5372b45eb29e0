using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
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
