using Microsoft.Win32;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3;
using System.Windows;
using System.Windows.Controls;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for MotfControl.xaml
    /// </summary>
    public partial class MotfControl : UserControl
    {
        private ClientAPI _Client = null;
        private OpenFileDialog _LoadMotfDlg = new OpenFileDialog();
        private SaveFileDialog _SaveMotfDlg = new SaveFileDialog();

        /// <summary>
        /// Creates a new instance of the MotfControl
        /// </summary>
        public MotfControl()
        {
            InitializeComponent();

            // Populate cmbOperatingMode
            foreach (MotfOperatingMode mode in System.Enum.GetValues(typeof(MotfOperatingMode)))
            { cmbOperatingMode.Items.Add(mode); }

            // Config load/save dialogs
            _LoadMotfDlg.Title = "Load Mark-on-the-fly Configuration";
            _LoadMotfDlg.Filter = "SP-ICE-3 MOTF Files|*.mf3|All Files|*.*";
            _LoadMotfDlg.DefaultExt = ".mf3";
            _SaveMotfDlg.Title = "Save Mark-on-the-fly Configuration";
            _SaveMotfDlg.Filter = "SP-ICE-3 MOTF Files|*.mf3|All Files|*.*";
            _SaveMotfDlg.DefaultExt = ".mf3";

            // Subscribe to the control's events
            MainEncoderConfig.ModuleChanged += MainEncoderConfig_ModuleChanged;
            MainEncoderConfig.SourceChanged += MainEncoderConfig_SourceChanged;
            CompensationEncoderConfig.ModuleChanged += CompensationEncoderConfig_ModuleChanged;
            CompensationEncoderConfig.SourceChanged += CompensationEncoderConfig_SourceChanged;

            refreshUI();
        }

        /// <summary>
        /// The ClientAPI object used to communicate to the SP-ICE-3 card.
        /// </summary>
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                _Client = value;
                MainEncoderDebug.Client = value;
                CompensationEncoderDebug.Client = value;
                // The debug controls receive the client before this check so that they also clear
                // and disable themselves on disconnect.
                if (_Client == null || !_Client.Connected)
                { refreshUI(); return; }

                // Assigning Config rebuilds the DataContext wrapper and copies the sources to the
                // debug controls, which in turn refreshes the UI.
                Config = _Client.Motf.GetConfig();
            }
        }

        /// <summary>
        /// This is the Motf Config Object that the control is editing.
        /// </summary>
        public MotfConfig Config
        {
            get
            {
                MotfConfigWPF config = this.DataContext as MotfConfigWPF;
                if (config != null)
                    return config.Config;
                else
                    return null;
            }
            set
            {
                // A fresh wrapper is created on every assignment because the wrapper never
                // notifies bindings of a changed Config.
                MotfConfigWPF wrapper = new MotfConfigWPF { Config = value };
                this.DataContext = wrapper;
                if (wrapper.Config != null)
                {
                    // The debug controls keep their own copies of module and source; these are
                    // only resynchronised here and through the config control events.
                    MainEncoderDebug.ModuleID = wrapper.Config.MainSource.ModuleID;
                    MainEncoderDebug.SourceType = wrapper.Config.MainSource.SourceType;
                    CompensationEncoderDebug.ModuleID = wrapper.Config.CompensationSource.ModuleID;
                    CompensationEncoderDebug.SourceType = wrapper.Config.CompensationSource.SourceType;
                }
                refreshUI();
            }
        }

        private void refreshUI()
        {
            // The upload button is enabled only for a connected client, the same check as in
            // UploadToCard.
            bool connected = _Client != null && _Client.Connected;
            btnUploadToCard.IsEnabled = connected;
            MainEncoderDebug.RefreshUI();
            CompensationEncoderDebug.RefreshUI();
        }

        /// <summary>
        /// Gets the Motf configuration on the card and updates the UI to match it
        /// </summary>
        public void Refresh()
        {
            // This throws when Client is null, unlike the Client setter, which guards against a
            // null or disconnected client.
            Config = Client.Motf.GetConfig();
        }

        private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
        { UploadToCard(); }

        /// <summary>
        /// Uploads the configuration to the card and stores it in non-volatile memory
        /// </summary>
        public void UploadToCard()
        {
            if (_Client == null || !_Client.Connected)
            { return; }

            // SetConfig has to run before StoreConfig so that the values just edited are the ones
            // written to non-volatile memory.
            _Client.Motf.SetConfig(Config);
            _Client.Motf.StoreConfig();
        }

        private void MainEncoderConfig_ModuleChanged(object sender, GenericEventArgs<int> e)
        { MainEncoderDebug.ModuleID = e.Data; MainEncoderDebug.RefreshUI(); }

        private void CompensationEncoderConfig_ModuleChanged(object sender, GenericEventArgs<int> e)
        { CompensationEncoderDebug.ModuleID = e.Data; CompensationEncoderDebug.RefreshUI(); }

        private void MainEncoderConfig_SourceChanged(object sender, GenericEventArgs<MotfSourceType> e)
        { MainEncoderDebug.SourceType = e.Data; MainEncoderDebug.RefreshUI(); }

        private void CompensationEncoderConfig_SourceChanged(object sender, GenericEventArgs<MotfSourceType> e)
        { CompensationEncoderDebug.SourceType = e.Data; CompensationEncoderDebug.RefreshUI(); }
    }
}
