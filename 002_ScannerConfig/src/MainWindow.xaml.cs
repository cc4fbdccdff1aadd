/*
 * Main window that owns the connection control and three tab controls. It hands the connected
 * client to each control, enables the tabs only while connected and shows errors reported by the
 * client, and refresh requests go only to the control of the selected tab.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.ClientLib.Data;
using System.Xml.Serialization;
using ScannerConfig.Properties;
using System.Windows.Markup;
using System.Globalization;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        bool _isConnected;
        ClientAPI _client;

        public MainWindow()
        {
            // Makes WPF bindings format values in the user's current culture instead of the
            // default en-US.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name)));

            // Settings are pulled in once, and clearing and saving the flag keeps this from
            // repeating on later starts.
            if (Settings.Default.UpgradeRequired == true)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }

            this.InitializeComponent();

            usrConnection.Connected += usrConnection_Connected;
            usrConnection.Disconnected += usrConnection_Disconnected;
            // Tabs stay disabled until a connection is made, and each tab's content must be a
            // UserControl or this line throws.
            foreach (var item in tcNavigation.Items)
                ((item as TabItem).Content as UserControl).IsEnabled = _isConnected;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            usrConnection.Disconnect();
            Settings.Default.Save();
            base.OnClosing(e);
        }

        private void usrConnection_Connected(object sender, EventArgs e)
        {
            _client = usrConnection.Client;
            
            // Each Client setter already starts a read, and the refresh below reads the selected
            // tab again.
            usrSystemMemory.Client = _client;
            usrInterpolationTime.Client = _client;
            usrScanner.Client = _client;

            _isConnected = true;
            foreach (var item in tcNavigation.Items)
                ((item as TabItem).Content as UserControl).IsEnabled = _isConnected;

            _client.List.RegisterErrorEventCallback(onError);
            usrRefresh_Clicked(null, null);
        }

        private void usrConnection_Disconnected(object sender, EventArgs e)
        {
            usrSystemMemory.Client = null;
            usrInterpolationTime.Client = null;
            usrScanner.Client = null;

            _isConnected = false;
            foreach (var item in tcNavigation.Items)
                ((item as TabItem).Content as UserControl).IsEnabled = _isConnected;
        }

        private void onError(ClientAPI client, int listID, Exception e)
        {
            // The box is queued to the UI thread with BeginInvoke, so the caller is not held up.
            // The text walks the inner-exception chain, so an outer "A" with an inner "B" gives
            // the header, a blank line, then "A" and "B" on their own lines.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                string str = "The following error has occurred:\n";
                while (e != null)
                {
                    str += "\n" + e.Message;
                    e = e.InnerException;
                }
                MessageBox.Show(str, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }));
        }

        private void usrRefresh_Clicked(object sender, EventArgs e)
        {
            // Tabs are matched by Name, and a selected tab that is none of these three is not
            // refreshed.
            string tabItemName = (tcNavigation.SelectedItem as TabItem).Name;

            if (tabItemName == tiSystemMemory.Name)
            {
                usrSystemMemory.Refresh();
            }
            else if (tabItemName == tiInterpolationTime.Name)
            {
                usrInterpolationTime.Refresh();
            }
            else if (tabItemName == tiScanner.Name)
            {
                usrScanner.Refresh();
            }
        }

        private void tiInterpolationTime_Selected(object sender, RoutedEventArgs e)
        {

        }

        private void tiSystemMemory_Selected(object sender, RoutedEventArgs e)
        {

        }
    }
}
