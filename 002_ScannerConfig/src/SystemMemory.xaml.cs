/*
 * Shows a text listing of one scanner axis's stored values and counters, and can save that listing
 * to a text file. Setting Client or changing the axis selection starts a read: a firmware query on
 * axis X first checks that a scanner answers on head 0, and only then is the full listing read on
 * a background task. Each field of the listing is read separately, and most fields record their
 * own error message in place of a value. A counter discards results of older reads, and
 * setVisibility switches between the no-head label and the listing grid from any thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using OBNELIN.SPICE3.ClientLib;
using System.Globalization;
using OBNELIN.SPICE3;
using OBNELIN.MsgPack.Rpc;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for SystemMemory.xaml
    /// </summary>
    public partial class SystemMemory : UserControl
    {
        /// <summary>
        /// Setting the client clears and resets DataContext to the same _config object so WPF sees
        /// a change and re-reads the bindings, then starts a read for the axis held in _config.
        /// </summary>
        private ClientAPI _client;
        public ClientAPI Client
        {
            get { return _client; }
            set
            {
                _client = value;
                this.DataContext = null;
                this.DataContext = _config;
                Refresh();
            }
        }

        /// <summary>
        /// Holds the axis name that Refresh reads from, defaulting to X.
        /// </summary>
        Config _config = new Config();
        // Counts the listings started; only the newest one is shown.
        int _reads;

        public SystemMemory()
        {
            InitializeComponent();
            this.DataContext = _config;

            // Add axes items and select first item
            cmbAxis.ItemsSource = Enum.GetNames(typeof(Axis)).Where(item => item != Axis.ZoomZ.ToString() && item != Axis.SensorZ.ToString()).ToArray();
            // With no client yet, any read started now only shows the no-head label.
            cmbAxis.SelectedIndex = 0;
        }

        void refreshUI(Axis axis)
        {
            getHeadSystemMemory(axis);
        }

        /// <summary>
        /// Uses the axis stored in _config, whereas a combo box change passes the selected item
        /// directly.
        /// </summary>
        public void Refresh()
        {
            refreshUI(_config.AsAxis);
        }

        /// <summary>
        /// The divisors treat one count as 10 microseconds, and each larger unit is used only once
        /// the value exceeds ten of it. For example, 250000 is not above 1000000 but is above 1000,
        /// so it gives 250000 / 100 = 2500 Milliseconds; integer division drops any remainder.
        /// </summary>
        string cyclesToHumanReadable(UInt64 value)
        {
            if (value > 86400000000)
                return (value / 8640000000).ToString() + " days";
            if (value > 3600000000)
                return (value / 360000000).ToString() + " hours";
            if (value > 60000000)
                return (value / 6000000).ToString() + " Minutes";
            if (value > 1000000)
                return (value / 100000).ToString() + " Seconds";
            if (value > 1000)
                return (value / 100).ToString() + " Milliseconds";
            return (value * 10).ToString() + " Microseconds";
        }

        /// <summary>
        /// Async void, so an exception rethrown here reaches the dispatcher, where App's handler
        /// displays it. The probe reads firmware on axis X with a 100 ms timeout and three tries; a
        /// remote ScannerCommunicationException or timeout means no scanner answers on the head, so
        /// only the no-head label is shown.
        /// </summary>
        private async void getHeadSystemMemory(Axis axis)
        {
            if (_client != null && _client.Connected)
            {
                var scanCom = _client.ScannerCommunication;
                var scs = new ScannerCommunicationSettings { Axis = axis, Head = 0, TimeoutMilliseconds = 100, NumTries = 3 };
                // check axis validity if scanner has been configured various times (no communication possible if  no axis is configured on that head)
                try
                {
                    scs.Axis = Axis.X; //use x axis for query
                    ScannerCommunication.ReadUInt16(scanCom, scs, new Address(0x2204, 0x01)); // read firmware number for query
                    // Restores the requested axis, which getValues needs because it reads every
                    // field with these settings.
                    scs.Axis = axis; // reset wrong axis
                } catch(RpcRemoteException ex)
                {
                    setVisibility(Visibility.Visible, Visibility.Collapsed);
                    if (ex.InnerException != null && (ex.InnerException.GetType() == typeof(ScannerCommunicationException) || ex.InnerException.GetType() == typeof(TimeoutException)))
                    {// no scanner configured on selected head
                        return;
                    } else
                    {
                        throw;
                    }
                } catch (Exception)
                {
                    setVisibility(Visibility.Visible, Visibility.Collapsed);
                    throw;
                }
                // Shows a placeholder text while the background read runs.
                Dispatcher.Invoke(() => tSysMem.Text = String.Format("Reading values for axis {0} from Head!", axis));
                setVisibility(Visibility.Collapsed, Visibility.Visible);

                // Each read takes a number from the counter and shows its result only if no later
                // read has started. For example, if a read of Y gets 1 and a read of Z then gets
                // 2, a late result from read 1 is dropped because 1 != 2.
                var read = ++_reads;
                // The reads run off the UI thread, which is why setVisibility and the text updates
                // go through the Dispatcher.
                var memValue = await Task.Run(() => getValues(scanCom, scs));
                if (read == _reads) Dispatcher.Invoke(() => tSysMem.Text = memValue);
            }
            else
            {
                setVisibility(Visibility.Visible, Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Builds the listing one line per field. Tuning, Firmware and FPGA have no local catch, so
        /// a local ScannerCommunicationException on any of them ends the whole listing and
        /// propagates to the awaiting method. The galvo block swallows every exception, and each
        /// later field writes its ScannerCommunicationException message in place of its value. A
        /// remote timeout on any field is not a ScannerCommunicationException, so it escapes the
        /// per-field catches and the outer catch replaces the whole listing with a no-response
        /// line.
        /// </summary>
        string getValues(ScannerCommunicationAPI api, ScannerCommunicationSettings scs)
        {
            var result = new StringBuilder();
            try
            {
                result.AppendLine(String.Format("{0}", DateTime.Now));
                // Writes the axis as its numeric enum value, not its name.
                result.AppendLine(String.Format("Axis: {0}", (int)scs.Axis));
                result.AppendLine(String.Format("Tuning: {0}", ScannerCommunication.ReadUInt16(api, scs, new Address(0x2204, 0x02))));
                result.AppendLine(String.Format("Firmware: {0}", ScannerCommunication.ReadUInt16(api, scs, new Address(0x2204, 0x01))));
                result.AppendLine(String.Format("FPGA: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2204, 0x03))));
                try
                {
                    // These three reads share one catch, so after the first failure the remaining
                    // galvo lines are skipped without any message.
                    result.AppendLine(String.Format("Galvo FW: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2800, 0x01))));
                    result.AppendLine(String.Format("Galvo HW Offset X: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2800, 0x21))));
                    result.AppendLine(String.Format("Galvo HW Offset Y: 0x{0:X8}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2800, 0x20))));
                }
                catch { } //voice coils used, no galvo fw number
                try
                {
                    result.AppendLine(String.Format("Axis Config: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2204, 0x04))));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("Axis Config: " + ex.Message);
                }
                try
                {
                    result.AppendLine(String.Format("Tilt Min: {0}", ScannerCommunication.ReadInt16(api, scs, new Address(0x2205, 0x03))));
                }
                catch(ScannerCommunicationException ex)
                {
                    result.AppendLine("Tilt Min: " + ex.Message);
                }
                try
                {
                    result.AppendLine(String.Format("Tilt Max: {0}", ScannerCommunication.ReadInt16(api, scs, new Address(0x2205, 0x04))));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("Tilt Max: " + ex.Message);
                }
                try
                {
                    result.AppendLine(String.Format("AllTimeVersion: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2209, 0x01))));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("AllTimeVersion: " + ex.Message);
                }
                try
                {
                    result.AppendLine(String.Format("power_up_count: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2209, 0x02))));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("power_up_count: " + ex.Message);
                }
                try
                {
                    result.AppendLine(String.Format("BootManagerStateChangeCount: {0}", ScannerCommunication.ReadUInt32(api, scs, new Address(0x2209, 0x03))));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("BootManagerStateChangeCount: " + ex.Message);
                }
                try
                {
                    // The invariant culture keeps '.' as the decimal separator whatever the system
                    // locale.
                    string curFloat = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 0x04)));
                    result.AppendLine("RMSCurrentAllTimeMax: " + curFloat + " A");
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("RMSCurrentAllTimeMax: " + ex.Message);
                }
                try
                {
                    // Printed both as the raw count and as a duration converted by
                    // cyclesToHumanReadable.
                    UInt64 curCycles = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 0x05));
                    result.AppendLine(String.Format("RMSCurrentCntOverLim: {0} ({1})", curCycles, cyclesToHumanReadable(curCycles)));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("RMSCurrentCntOverLim: " + ex.Message);
                }
                try
                {
                    string curFloat = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 0x06)));
                    result.AppendLine("AGCCurrentAllTimeMAX: " + curFloat + " mA");
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("AGCCurrentAllTimeMAX: " + ex.Message);
                }
                try
                {
                    UInt64 curCycles = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 0x07));
                    result.AppendLine(String.Format("PeakCurrentCntOverLim0: {0} ({1})", curCycles, cyclesToHumanReadable(curCycles)));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("PeakCurrentCntOverLim0: " + ex.Message);
                }
                try
                {
                    UInt64 curCycles = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 0x08));
                    result.AppendLine(String.Format("PeakCurrentCntOverLim1: {0} ({1})", curCycles, cyclesToHumanReadable(curCycles)));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("PeakCurrentCntOverLim1: " + ex.Message);
                }
                try
                {
                    UInt64 curCycles = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 0x09));
                    result.AppendLine(String.Format("PeakCurrentCntOverLim2: {0} ({1})", curCycles, cyclesToHumanReadable(curCycles)));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("PeakCurrentCntOverLim2: " + ex.Message);
                }
                try
                {
                    UInt64 curCycles = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 0x0A));
                    result.AppendLine(String.Format("PeakCurrentCntOverLim3: {0} ({1})", curCycles, cyclesToHumanReadable(curCycles)));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("PeakCurrentCntOverLim3: " + ex.Message);
                }
                try
                {
                    string curFloat = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 0x0B)));
                    result.AppendLine("GalvoTemperatureAllTimeMax: " + curFloat + " °C");
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("GalvoTemperatureAllTimeMax: " + ex.Message);
                }
                try
                {
                    string curFloat = String.Format(CultureInfo.InvariantCulture, "{0}", ScannerCommunication.ReadFloat(api, scs, new Address(0x2209, 0x0C)));
                    result.AppendLine("BoardTemperatureAllTimeMax: " + curFloat + " °C");
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("BoardTemperatureAllTimeMax: " + ex.Message);
                }
                try
                {
                    UInt64 curCycles = ScannerCommunication.ReadUInt64(api, scs, new Address(0x2209, 0x0D));
                    result.AppendLine(String.Format("SRLCntOverLim: {0} ({1})", curCycles, cyclesToHumanReadable(curCycles)));
                }
                catch (ScannerCommunicationException ex)
                {
                    result.AppendLine("SRLCntOverLim: " + ex.Message);
                }
                // The grid stays visible even when some fields hold error messages in place of
                // values.
                setVisibility(Visibility.Collapsed, Visibility.Visible);
                return result.ToString();
            }
            catch (RpcRemoteException ex)
            {
                // A remote ScannerCommunicationException or timeout still shows the grid, with a
                // one-line message as its text; any other remote failure shows the no-head label
                // and is rethrown.
                if (ex.InnerException != null && (ex.InnerException.GetType() == typeof(ScannerCommunicationException) || ex.InnerException.GetType() == typeof(TimeoutException)))
                {// no scanner configured on selected head
                    setVisibility(Visibility.Collapsed, Visibility.Visible);
                    return String.Format("No response for axis {0}", scs.Axis);
                }
                else
                {
                    setVisibility(Visibility.Visible, Visibility.Collapsed);
                    throw;
                }
            }
        }

        /// <summary>
        /// Every caller passes opposite values, so exactly one of the no-head label and the listing
        /// grid is visible. Dispatcher.Invoke lets this run from the background read as well as
        /// from the UI thread.
        /// </summary>
        private void setVisibility(Visibility noHead, Visibility textBox)
        {
            Dispatcher.Invoke(() =>
            {
                lbNoHead.Visibility = noHead;
                gSystemMemory.Visibility = textBox;
            });
        }

        /// <summary>
        /// Writes the text as currently shown, which may be the placeholder or a no-response
        /// message, and overwrites any existing file.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save to file..",
                DefaultExt = "*.txt",
                Filter = "Text|*.txt"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                using (var file = new StreamWriter(saveFileDialog.FileName))
                {
                    file.Write(tSysMem.Text);
                }
            }
        }

        private void cmbAxis_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selected item, reads axis X; otherwise the selected name is parsed back to
            // the enum.
            refreshUI(cmbAxis.SelectedIndex < 0 ? Axis.X : (Axis)Enum.Parse(typeof(Axis), (string)cmbAxis.SelectedItem));
        }

        /// <summary>
        /// Holds the selected axis name; AsAxis falls back to X when the name is null or empty, and
        /// Enum.Parse throws on a name that matches no Axis member.
        /// </summary>
        private class Config
        {
            public Axis AsAxis
            {
                get
                {
                    if (!String.IsNullOrEmpty(SelectedAxis))
                        return (Axis)Enum.Parse(typeof(Axis), SelectedAxis);
                    return Axis.X;
                }
            }

            public string SelectedAxis { get; set; } = Axis.X.ToString();
        }
    }
}
