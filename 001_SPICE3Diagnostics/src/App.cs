/*
 * Catches exceptions that escape the WPF dispatcher and shows every message down the
 * inner-exception chain in one box. It then marks them handled so the application keeps running.
 */
using System;
using System.Windows;

namespace SPICE3Diagnostics
{
    public partial class App: Application
    {
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            String text = "The following error has occurred:\n";

            for(Exception ex=e.Exception; ex!=null; ex=ex.InnerException)
                text +=  "\n" + ex.Message;

            MessageBox.Show(text, "ERROR");
            e.Handled = true;
        }
    }
}
