/*
 * Shows each unhandled exception from the UI dispatcher in a message box and marks it handled, so
 * the application keeps running instead of terminating.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace BitmapMarker
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            string message = "The following error has occurred:\n";
            // Walks the InnerException chain from the outermost exception inward, adding one
            // message per line.
            for (var ex = e.Exception; ex != null; ex = ex.InnerException)
            {
                message += "\n" + ex.Message;
            }
            MessageBox.Show(message, "ERROR");
            e.Handled = true;
        }
    }



}
