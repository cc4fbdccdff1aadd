/*
 * Hosts a Windows Forms web browser inside a WPF control and swaps a loading indicator in for it
 * while pages load. Navigating shows the indicator, and a finished document or a file download
 * hides it again. NavigateError marks a negative status or 502 as a failure, and the next
 * DocumentCompleted then retries the page after a delay instead of showing it.
 */
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Forms.Integration;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for webinterface.xaml
    /// </summary>
    public partial class Webinterface : System.Windows.Controls.UserControl
    {
        private Microsoft.Win32.OpenFileDialog _LoadPortsConfDlg;
        private Microsoft.Win32.SaveFileDialog _SavePortsConfDlg;

        /// <summary>
        /// Set by NavigateError, read in DocumentCompleted and cleared by the retry thread.
        /// </summary>
        private bool isError = false;

        public Webinterface()
        {
            InitializeComponent();
            webBrowser.Navigating += WebBrowser_Navigating;
            webBrowser.DocumentCompleted += WebBrowser_DocumentCompleted;
            webBrowser.FileDownload += Webinterface_FileDownload;
            webBrowser.DocumentComplete += Webinterface_DocumentComplete;
            webBrowser.NavigateError += Webinterface_NavigateError;
        }

        public bool IsPageLoaded
        {
            // Any address other than about:blank counts as loaded; a null Url would throw here.
            get { return webBrowser.Url.ToString() != "about:blank"; }
        }

        public string GetHost() { return webBrowser.Url.Host.ToString(); }

        private void Webinterface_FileDownload(bool ActiveDocument, ref bool Cancel)
        {
            // Hides the indicator when a download starts, just as for a finished document.
            LoadingDone();
        }

        private void Webinterface_DocumentComplete(object pDisp, ref object URL)
        {
            // Document has been loaded          
        }

        private void Webinterface_NavigateError(object pDisp, ref object URL, ref object Frame, ref object StatusCode, ref bool Cancel)
        {
            int status = (int)StatusCode;
            // Negative codes and 502 count as failures; any other status, such as 404, leaves the
            // flag unset and the page is shown.
            if (status < 0 || status == 502)
            {
                this.isError = true;
            }
        }

        private void refreshUI()
        {
            webBrowser.Refresh();
        }

        public void Refresh()
        {
            // Navigates again to the current address rather than calling the browser's own
            // Refresh; the retry in DocumentCompleted uses this.
            webBrowser.Navigate(webBrowser.Url);
        }

        public void GoBack()
        {
            if (webBrowser.CanGoBack)
            {
                webBrowser.GoBack();
            }
        }

        public void Loading()
        {
            webLoad.Visibility = System.Windows.Visibility.Visible;
            // Hidden rather than Collapsed keeps the browser's layout space while the indicator
            // shows.
            wfWrapper.Visibility = System.Windows.Visibility.Hidden;
        }

        public void LoadingDone()
        {
            webLoad.Visibility = System.Windows.Visibility.Hidden;
            wfWrapper.Visibility = System.Windows.Visibility.Visible;
        }

        private void WebBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            Loading();
        }

        private void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // After a failed load, keep the spinner up and wait one second on a background thread,
            // then retry on the UI thread, which owns the browser. The flag is cleared before
            // retrying, so a retry that fails again sets it anew through NavigateError.
            if (this.isError)
            {
                Loading();
                new System.Threading.Thread(() =>
                {
                    // Locking the browser makes overlapping retry threads wait in turn, so their
                    // delays and reloads do not run at once.
                    lock (this.webBrowser)
                    {
                        System.Threading.Thread.Sleep(1000);
                        this.isError = false;
                        this.Dispatcher.Invoke(() => this.Refresh());
                    }

                }).Start();
            }
            else
            {
                LoadingDone();
            }
        }
    }
}
