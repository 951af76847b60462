/*
 * Starts the WPF application, which opens MainWindow as App.xaml sets; the startup override only
 * calls the base.
 */
using System.Windows;

namespace GeminiSubtitleTranslator
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }

}
