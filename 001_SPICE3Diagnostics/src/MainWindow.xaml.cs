/*
 * Hosts the diagnostics tab pages and gives them one shared client when the connection control
 * reports a connection. Before a connection, and again after a disconnect, the content of every
 * tab is disabled and the Client of each page is cleared. List errors reported by the client are
 * shown in a message box on the UI thread. The refresh button is passed on to whichever tab is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Diagnostics
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow: Window
    {
        private bool _isConnected = false;
        private ClientAPI _client = null;

        public MainWindow()
        {
            //Set the correct language for decimal separators:
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(
                        CultureInfo.CurrentCulture.Name)));

            // Settings from an earlier build are carried over once; clearing the flag and saving
            // stops the upgrade from running again on later starts.
            if(Properties.Settings.Default.UpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpgradeRequired = false;
                Properties.Settings.Default.Save();
            }

            InitializeComponent();

            // This subscription must follow InitializeComponent, because named XAML elements such
            // as usrConnection are only assigned there.
            usrConnection.Connected += usrConnection_Connected;
            usrConnection.Disconnected += usrConnection_Disconnected;

            //Disable all controls:
            foreach(TabItem ti in tcNavigation.Items)
                ((ti.Content as UserControl)).IsEnabled = _isConnected;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            usrConnection.Disconnect();
            Properties.Settings.Default.Save();
            base.OnClosing(e);
        }

        private void usrConnection_Connected(object sender, EventArgs e)
        {
            //Link all usercontrols:
            _client = usrConnection.Client;
            // Pages get the client before the tabs are enabled; Positions, for example, reads
            // positions and registers its list-done callback inside its Client setter.
            usrGeneral.Client = _client;
            usrSystem.Client = _client;
            usrPositions.Client = _client;
            usrScanner.Client = _client;
            usrLaser.Client = _client;
            usrProcess.Client = _client;

            _isConnected = true;
            foreach(TabItem ti in tcNavigation.Items)
                ((ti.Content as UserControl)).IsEnabled = _isConnected;

            // onError goes through the Dispatcher because this callback is not assumed to run on
            // the UI thread.
            _client.List.RegisterErrorEventCallback(onError);
        }

        private void usrConnection_Disconnected(object sender, EventArgs e)
        {
            // Clients are cleared in reverse order of assignment; the Positions setter only stores
            // null, so no server call happens here.
            usrProcess.Client = null;
            usrLaser.Client = null;
            usrScanner.Client = null;
            usrPositions.Client = null;
            usrSystem.Client = null;
            usrGeneral.Client = null;

            _isConnected = false;
            foreach(TabItem ti in tcNavigation.Items)
                ((ti.Content as UserControl)).IsEnabled = _isConnected;
        }

        private void onError(ClientAPI client, int listID, Exception e)
        {
            // BeginInvoke queues the message box on the UI thread without blocking the thread that
            // reported the error.
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    String text = "The following error has occurred:\n";
                    for(Exception ex=e; ex!=null; ex=ex.InnerException)
                        text +=  "\n" + ex.Message;

                    MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }));
        }

        private void usrRefresh_Clicked(object sender, EventArgs e)
        {
            // Dispatches on the x:Name of the selected tab; a tab whose name is not listed is
            // ignored.
            switch((tcNavigation.SelectedItem as TabItem).Name)
            {
                case "tiPositions":
                    usrPositions.Refresh();
                    break;
                case "tiGeneral":
                    usrGeneral.Refresh();
                    break;
                case "tiSystem":
                    usrSystem.Refresh();
                    break;
                case "tiScanner":
                    usrScanner.Refresh();
                    break;
                case "tiLaser":
                    usrLaser.Refresh();
                    break;
                case "tiProcess":
                    usrProcess.Refresh();
                    break;
                default:
                    break;
            }
        }
    }
}
