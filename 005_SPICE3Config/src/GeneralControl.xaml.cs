/*
 * Shows a connected device's identity in a WPF user control: serial number, firmware, product,
 * FPGA and OS versions, and operating state. Setting Client either clears the view (when null or
 * disconnected) or fetches the system config. Assigning Config triggers refreshUI, which queries
 * the client and binds a new GeneralInfo as the DataContext.
 */
using System.Windows;
using System.Windows.Controls;




using System.Windows.Markup;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    public partial class GeneralControl : UserControl
    {
        private class GeneralInfo
        {
            public string SerialNumber { get; set; }
            public string FirmwareVersion { get; set; }
            public string FirmwareProductVersion { get; set; }
            public string FpgaVersion { get; set; }
            public string OsVersion { get; set; }
            public string OperatingState { get; set; }
        }

        private ClientAPI _Client;
        public ClientAPI Client
        {
            get
            {
                return _Client;
            }
            set
            {
                _Client = value;
                // A null or disconnected client shows an empty panel; a connected one goes through
                // the Config setter, which refreshes the view.
                if (_Client == null || !_Client.Connected)
                {
                    refreshUI();
                    return;
                }
                else
                {
                    Config = _Client.System.GetConfig();
                }
            }
        }

        private SystemConfig _config = new SystemConfig();
        public SystemConfig Config
        {
            get 
            { 
                return _config; 
            }
            set 
            { 
                _config = value;
                refreshUI();
            }
        }

        public GeneralControl()
        {
            InitializeComponent();

            refreshUI();
        }

        private void refreshUI()
        {
            var info = new GeneralInfo();
            // The finally block assigns DataContext even if a query throws, so the fields read so
            // far are shown while the exception still propagates.
            try
            {
                if (Client != null && Client.Connected)
                {
                    info.SerialNumber = Client.System.GetCardSerialNumber();
                    info.FirmwareVersion = Client.System.GetFirmwareVersion();
                    info.FpgaVersion = Client.System.GetFpgaVersion();
                    info.OsVersion = Client.System.GetOSVersion();
                    info.FirmwareProductVersion = Client.System.GetFirmwareProductVersion();
                    info.OperatingState = Client.System.GetOperatingState().ToString();
                }
            }
            finally
            {
                DataContext = info;
            }
        }

        public void Refresh()
        {
            // Dereferences Client directly, so a client must be set first; the Config setter then
            // re-reads every field.
            Config = Client.System.GetConfig();
        }
    }
}
