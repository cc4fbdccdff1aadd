/*
 * Shows and uploads the SPI configuration of the card's special-function I/O, one module at a
 * time. Assigning Client fetches the configuration, the Config setter lists the module indices and
 * selects the first, and the selection handler makes that module the DataContext. UploadToCard
 * calls SetConfig with the whole configuration and then StoreConfig.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for SpiControl.xaml
    /// </summary>
    public partial class SpiControl : UserControl
    {
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                _Client = value;
                if (_Client == null || !_Client.Connected)
                {
                    refreshUI();
                    return;
                }
                Config = _Client.Sfio.Spi.GetConfig();
            }
        }

        public SpiConfig Config
        {
            get { return _Config; }
            set
            {
                _Config = value;
                cmbModule.Items.Clear();
                if (_Config != null)
                {
                    for (int i = 0; i < Config.Modules.Length; i++)
                    {
                        cmbModule.Items.Add(i);
                    }
                    cmbModule.SelectedIndex = 0;
                }
                refreshUI();
            }
        }

        #region Implemenation

        private ClientAPI _Client;
        private SpiConfig _Config;

        public SpiControl()
        {
            InitializeComponent();
            // Fills the sync mode, bit order and output source selectors with every member of the
            // SyncMode, Order and DataSource enums, in the order Enum.GetValues returns them,
            // which is sorted by underlying value.
            foreach (SyncMode enumVal in Enum.GetValues(typeof(SyncMode)))
            {
                cmbSyncMode.Items.Add(enumVal);
            }
            foreach (Order enumVal in Enum.GetValues(typeof(Order)))
            {
                cmbBitOrder.Items.Add(enumVal);
            }
            foreach (DataSource enumVal in Enum.GetValues(typeof(DataSource)))
            {
                cmbOutputSource.Items.Add(enumVal);
            }
            refreshUI();
        }

        public void Refresh()
        {
            // Requires Client to be set; replacing Config resets the module selection to 0.
            Config = Client.Sfio.Spi.GetConfig();
        }

        private void refreshUI()
        {
            // Enabled whenever a client is set, connected or not; the connection is checked at
            // upload time.
            btnUploadToCard.IsEnabled = _Client != null;
        }

        private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
        {
            UploadToCard();
        }

        public void UploadToCard()
        {
            // When the client is missing or disconnected the upload returns without feedback;
            // otherwise SetConfig runs before StoreConfig.
            if (_Client == null || !_Client.Connected) return;
            _Client.Sfio.Spi.SetConfig(Config);
            _Client.Sfio.Spi.StoreConfig();
        }

        private void cmbModule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_Config != null)
            {
                // Index -1, meaning no selection, maps to module 0.
                this.DataContext = _Config.Modules[Math.Max(cmbModule.SelectedIndex, 0)];
                refreshUI();
            }
        }
        #endregion
    }
}
