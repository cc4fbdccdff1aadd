/*
 * Lets the user edit a laser configuration and move power correction and power calibration data
 * between files and a connected card. The configuration lives in the control's DataContext.
 * Setting Client fetches the configuration from the card when that client is connected, and
 * setting Config calls RefreshUI, which enables the card buttons only while connected.
 * UploadToCard sends the edited configuration and then stores it. Two dialogs are shared by all
 * file handlers, and both calibration channels go through the same upload, download and remove
 * helpers, chosen by a PowerChannels argument.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;

namespace SPICE3Config
{
    public partial class LaserControl : UserControl
    {
        private ClientAPI _client;

        public LaserControl()
        {
            InitializeComponent();

            // Each combo box lists the enum's names as strings, not its values.
            cmbFpsPolarity.ItemsSource = Enum.GetNames(typeof(Polarity));
            cmbGatePolarity.ItemsSource = Enum.GetNames(typeof(Polarity));
            cmbLMPolarity.ItemsSource = Enum.GetNames(typeof(Polarity));

            cmbHotPower.ItemsSource = Enum.GetNames(typeof(PowerTarget));
            cmbHotPower2.ItemsSource = Enum.GetNames(typeof(PowerTarget));
            cmbSimmerPower.ItemsSource = Enum.GetNames(typeof(PowerTarget));

            // Runs before any client is assigned, so every card button starts disabled.
            RefreshUI();
        }

        /// <summary>
        /// True only when a client is set and reports a connection; RefreshUI and UploadToCard both
        /// depend on it.
        /// </summary>
        private bool Connected
        {
            get
            {
                return _client != null && _client.Connected;
            }
        }

        public ClientAPI Client
        {
            get { return _client; }
            set
            {
                _client = value;

                // With a null or disconnected client, the shown configuration is kept and only the
                // buttons are disabled.
                if (!Connected)
                {
                    RefreshUI();
                    return;
                }

                // The Config setter also calls RefreshUI, so the connected path enables the
                // buttons through it.
                Config = _client.Laser.GetConfig();
            }
        }

        public LaserConfig Config
        {
            // Yields null when the DataContext is not a LaserConfig, for example before any
            // configuration is set.
            get { return this.DataContext as LaserConfig; }
            set
            {
                this.DataContext = value;

                RefreshUI();
            }
        }

        private void RefreshUI()
        {
            // One chained assignment gives all ten buttons the same connection state.
            btnDownloadPowerCorr.IsEnabled = btnRemovePowerCorr.IsEnabled = btnUploadPowerCorr.IsEnabled = btnRemovePowerCal0.IsEnabled =
                btnUploadPowerCal0.IsEnabled = btnDownloadPowerCal0.IsEnabled = btnUploadPowerCal1.IsEnabled =
                    btnDownloadPowerCal1.IsEnabled = btnRemovePowerCal1.IsEnabled = btnUploadToCard.IsEnabled = Connected;
        }

        public void Refresh()
        {
            // Unlike the Client setter, this does not check Connected, so it needs a client that
            // is set and connected.
            this.Config = this.Client.Laser.GetConfig();
        }

        /// <summary>
        /// Both dialogs are shared by every handler below, which is why each handler sets Title,
        /// Filter and DefaultExt again before showing one.
        /// </summary>
        Microsoft.Win32.OpenFileDialog _LoadLaserCtrlDlg = new Microsoft.Win32.OpenFileDialog();
        Microsoft.Win32.SaveFileDialog _SaveLaserCtrlDlg = new Microsoft.Win32.SaveFileDialog();

        private void BtnUploadToCard_Click(object sender, RoutedEventArgs e)
        {
            this.UploadToCard();
        }
        
        public void UploadToCard()
        {
            // Returns without any message when there is no connection.
            if (!Connected)
                return;

            // The configuration is sent first and then stored by a separate call on the card.
            _client.Laser.SetConfig(this.Config);
            _client.Laser.StoreConfig();
        }

        #region Power Correction

        private void BtnUploadPowerCorr_Click(object sender, RoutedEventArgs e)
        {
            _LoadLaserCtrlDlg.Title = "Send Power Correction File to Card";
            _LoadLaserCtrlDlg.Filter = "SP-ICE-3 Power Correction Files|*.pc3|All Files|*.*";
            _LoadLaserCtrlDlg.DefaultExt = ".pc3";
            // Clearing FileName keeps the shared dialog from offering the file picked by an
            // earlier handler.
            _LoadLaserCtrlDlg.FileName = "";

            if (_LoadLaserCtrlDlg.ShowDialog() == true)
            {
                var fileName = _LoadLaserCtrlDlg.FileName;

                // The finally block restores the default cursor even when Set or Store throws; in
                // that case the success message is not shown.
                Mouse.OverrideCursor = Cursors.Wait;

                try
                {
                    Client.PowerCorrection.Set(fileName);
                    Client.PowerCorrection.Store();
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }

                MessageBox.Show(
                    "Successfully sent the following power correction file to the card:\n'" + fileName +
                    "'\n\nPlease do not forget to enable the power correction", "INFO");
            }
        }

        private void BtnDownloadPowerCorr_Click(object sender, RoutedEventArgs e)
        {
            _SaveLaserCtrlDlg.Title = "Receive Power Correction File from Card";
            _SaveLaserCtrlDlg.Filter = "SP-ICE-3 Power Correction Files|*.pc3|All Files|*.*";
            _SaveLaserCtrlDlg.DefaultExt = ".pc3";

            if (_SaveLaserCtrlDlg.ShowDialog() == true)
            {

                var fileName = _SaveLaserCtrlDlg.FileName;
                Client.PowerCorrection.Get(fileName);
                MessageBox.Show("Successfully saved the following power correction file:\n'" + fileName + "'", "INFO");
            }
        }

        private void BtnRemovePowerCorr_Click(object sender, RoutedEventArgs e)
        {
            // Builds optical parameters from the scanner's field size: a Z size above 1 selects
            // LAYERS6, so Z = 1 gives NONE, and a correction is created from them.
            var size = Client.Scanner.GetConfig().FieldSize;
            var op = new OpticalParameters {
                ZLayers = (size.Z > 1) ? LAYERS.LAYERS6 : LAYERS.NONE,
                FieldSize = size
            };
            Client.PowerCorrection.Create(op);
        }

        #endregion

        #region Power Calibration

        /// <summary>
        /// Handlers without a suffix act on Power1 and those ending in 2 act on Power2.
        /// </summary>
        private void BtnUploadPowerCal_Click(object sender, RoutedEventArgs e)
        {
            UploadPowerCalibration(PowerChannels.Power1);
        }

        private void BtnDownloadPowerCal_Click(object sender, RoutedEventArgs e)
        {
            DownloadPowerCalibration(PowerChannels.Power1);
        }

        private void BtnRemovePowerCal_Click(object sender, RoutedEventArgs e)
        {
            RemovePowerCalibration(PowerChannels.Power1);
        }

        private void BtnUploadPowerCal2_Click(object sender, RoutedEventArgs e)
        {
            UploadPowerCalibration(PowerChannels.Power2);
        }

        private void BtnDownloadPowerCal2_Click(object sender, RoutedEventArgs e)
        {
            DownloadPowerCalibration(PowerChannels.Power2);
        }

        private void BtnRemovePowerCal2_Click(object sender, RoutedEventArgs e)
        {
            RemovePowerCalibration(PowerChannels.Power2);
        }

        private void UploadPowerCalibration(PowerChannels powerTargetChannel)
        {
            _LoadLaserCtrlDlg.Title = "Send Power Calibration File to Card";
            _LoadLaserCtrlDlg.Filter = "Power Calibration Files|*.pcl|All Files|*.*";
            _LoadLaserCtrlDlg.DefaultExt = ".pcl";
            _LoadLaserCtrlDlg.FileName = "";

            if (_LoadLaserCtrlDlg.ShowDialog() == true)
            {
                var fileName = _LoadLaserCtrlDlg.FileName;

                // read file
                using (var reader = new StreamReader(fileName))
                {
                    // The text is split on CR and LF, and only non-blank pieces that start with a
                    // digit are kept; each keeps the text before its first ';' parsed as UInt32.
                    // For example "1200;50" gives 1200 and a header line "Power;Value" is skipped,
                    // while a digit-led field such as "12a" makes Parse throw before anything is
                    // sent.
                    var values = reader.ReadToEnd().Split(new[] { '\n', '\r' })
                        .Where(n => !String.IsNullOrWhiteSpace(n) && Char.IsDigit(n[0]))
                        .Select(n => UInt32.Parse(n.Split(new[] { ';' })[0])).ToArray();

                    // send file to card
                    Client.Laser.SetPowerCalibration(values, powerTargetChannel);
                    // The values are sent and then stored for the same channel.
                    Client.Laser.StorePowerCalibration(powerTargetChannel);
                }

                MessageBox.Show(
                    string.Format(
                        "Successfully sent the following power calibration file to the card:\n'{0}'\n\nPlease do not forget to enable the power calibration",
                        fileName), "INFO");
            }
        }

        private void DownloadPowerCalibration(PowerChannels powerTargetChannel)
        {
            _SaveLaserCtrlDlg.Title = "Receive Power Calibration File from Card";
            _SaveLaserCtrlDlg.Filter = "Power Calibration Files|*.pcl|All Files|*.*";
            _SaveLaserCtrlDlg.DefaultExt = ".pcl";
            _SaveLaserCtrlDlg.FileName = "";

            if (_SaveLaserCtrlDlg.ShowDialog() == true)
            {
                var fileName = _SaveLaserCtrlDlg.FileName;

                // The values are read from the card before the file is opened, so an error here
                // leaves any existing file untouched.
                var values = Client.Laser.GetPowerCalibration(powerTargetChannel);

                // The false argument overwrites the file; each value goes on its own line with no
                // ';', which the upload parser reads back whole.
                using (var writer = new StreamWriter(fileName, false))
                {
                    foreach (var value in values)
                    {
                        writer.WriteLine(value);
                    }
                }

                MessageBox.Show(string.Format("Successfully saved the following power calibration file:\n'{0}'", fileName), "INFO");
            }
        }

        private void RemovePowerCalibration(PowerChannels powerTargetChannel)
        {
            // The card is asked to create a new calibration for the channel; no file and no
            // confirmation are involved.
            Client.Laser.CreatePowerCalibration(powerTargetChannel);
        }
        #endregion
    }
}
