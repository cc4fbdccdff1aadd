/*
 * Shows and uploads the quadrature decoder configuration of a connected card, one module at a
 * time. Assigning Client reads the configuration from the card and hands it to Config, which
 * refills the module selector with indices. Selecting a module makes that element of
 * Config.Modules the DataContext. UploadToCard sends the whole configuration back with SetConfig
 * and then calls StoreConfig.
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
    /// Interaction logic for QuadratureDecoderControl.xaml
    /// </summary>
    public partial class QuadratureDecoderControl : UserControl
    {
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                _Client = value;
                // With no client, or a disconnected one, only the button state is updated and the
                // previously loaded Config is kept.
                if (_Client == null || !_Client.Connected)
                {
                    refreshUI();
                    return;
                }
                Config = _Client.Motf.QuadratureDecoder.GetConfig();
            }
        }

        public QuadratureDecoderConfig Config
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
                    // Selecting index 0 raises SelectionChanged, which sets the DataContext to the
                    // first module.
                    cmbModule.SelectedIndex = 0;
                }
                refreshUI();
            }
        }

        #region Implementation

        private ClientAPI _Client;
        private QuadratureDecoderConfig _Config;

        public QuadratureDecoderControl()
        {
            InitializeComponent();
            refreshUI();
        }

        public void Refresh()
        {
            Config = Client.Motf.QuadratureDecoder.GetConfig();
        }

        private void refreshUI()
        {
            // The upload button tracks only whether a client is set; UploadToCard checks the
            // connection itself.
            btnUploadToCard.IsEnabled = _Client != null;
        }

        private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
        {
            UploadToCard();
        }

        public void UploadToCard()
        {
            if (_Client == null || !_Client.Connected) return;
            _Client.Motf.QuadratureDecoder.SetConfig(Config);
            _Client.Motf.QuadratureDecoder.StoreConfig();
        }

        private void cmbModule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_Config != null)
            {
                // SelectedIndex is -1 when nothing is selected, for example while the items are
                // being refilled; Math.Max turns that into module 0.
                this.DataContext = _Config.Modules[Math.Max(cmbModule.SelectedIndex, 0)];
                refreshUI();
            }
        }
        #endregion
    }
}
