/*
 * Shows any exception that reaches the WPF dispatcher unhandled, with the message of each nested
 * inner exception on its own line, then marks it handled so the application keeps running.
 */
using System;
using System.Windows;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var msg = "The following error has occurred:\n";
            for (Exception ex = e.Exception; ex != null; ex = ex.InnerException)
            {
                msg += "\n" + ex.Message;
            }

            MessageBox.Show(msg, "ERROR");
            e.Handled = true;
        }
    }
}
