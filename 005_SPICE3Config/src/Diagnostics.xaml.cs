/*
 * Shows live diagnostics of a connected client in a WPF user control: connection limit, operating
 * state, laser status, scanner positions and biases, head correction, list execution and pending
 * parts. Each section has a reader that queries the client and assigns a fresh object to one
 * property of a private view model. That view model is the control's DataContext, so the bindings
 * repaint. Two dictionaries keyed by section name pair an auto-refresh flag with that section's
 * reader; the checkbox handlers set the flags, and a one-second DispatcherTimer runs the readers
 * whose flag is set. Assigning Client stops the timer and calls refreshUI, which enables or
 * disables the controls and, when connected, reads every section once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.Utils;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    public partial class Diagnostics : UserControl
    {
        /// <summary>
        /// Visibility of each axis and head row in the view, computed from the scan head format by
        /// updateVisibility.
        /// </summary>
        private class AxisVisibility
        {
            public Visibility ZVisibility { get; set; }
            public Visibility MVisibility { get; set; }
            public Visibility Axis2Visibility { get; set; }
            public Visibility Axis3Visibility { get; set; }
            public Visibility Axis4Visibility { get; set; }
            public Visibility Axis5Visibility { get; set; }
            public Visibility Head1Visibility { get; set; }
            public Visibility Head1ZVisibility { get; set; }
            public Visibility Head1Axis2Visibility { get; set; }
        }

        /// <summary>
        /// Snapshot of one position read. It raises no change notification, so readers replace the
        /// whole object on the view model rather than editing its properties.
        /// </summary>
        private class PositionDiagnostics
        {
            public Point4D Nominal { get; set; }
            public Point4D Actual0 { get; set; }
            public Point4D Actual1 { get; set; }
            /// <summary>
            /// Head positions converted from millimetres to integer bits by readPositions.
            /// </summary>
            public Point3DInt Head0Bit { get; set; }
            public Point3DInt Head1Bit { get; set; }
            public int HeadZoomZBit { get; set; }
            public int HeadAuxiliaryBit { get; set; }
            public int HeadSensorZBit { get; set; }
        }

        /// <summary>
        /// Snapshot of head bias values from readBias; the zoom, auxiliary and sensor fields repeat
        /// the X, Y and Z of head 1.
        /// </summary>
        private class BiasDiagnostics
        {
            public Point3D Head0Bias { get; set; }
            public Point3D Head1Bias { get; set; }
            public double HeadZoomZBias { get; set; }
            public double HeadAuxiliaryBias { get; set; }
            public double HeadSensorZBias { get; set; }
        }

        /// <summary>
        /// Selected correction per head and its field-correction state as the text "Enabled" or
        /// "Disabled"; all stay null when no client is connected.
        /// </summary>
        private class CorrectionDiagnostics
        {
            public int? Correction0 { get; set; }
            public int? Correction1 { get; set; }
            public string Enabled0 { get; set; }
            public string Enabled1 { get; set; }
        }

        /// <summary>
        /// Binding source for the control; each setter stores the value and raises PropertyChanged
        /// with the property's name so WPF bindings re-read it.
        /// </summary>
        private class ViewModel : INotifyPropertyChanged
        {
            private string _connectionLimit;

            /// <summary>
            /// Text shown for the connection limit: "Unlimited" for a negative limit, otherwise the
            /// number.
            /// </summary>
            public string ConnectionLimit
            {
                get { return _connectionLimit; }
                set { _connectionLimit = value; OnPropertyChanged("ConnectionLimit"); }
            }

            private LaserStatus _laserStatus;

            public LaserStatus LaserStatus
            {
                get { return _laserStatus; }
                set { _laserStatus = value; OnPropertyChanged("LaserStatus"); }
            }

            private AxisVisibility _axisVisibility;

            public AxisVisibility AxisVisibility
            {
                get { return _axisVisibility; }
                set { _axisVisibility = value; OnPropertyChanged("AxisVisibility"); }
            }

            private PositionDiagnostics _positions;

            public PositionDiagnostics Positions
            {
                get { return _positions; }
                set { _positions = value; OnPropertyChanged("Positions"); }
            }

            private BiasDiagnostics _bias;

            public BiasDiagnostics Bias
            {
                get { return _bias; }
                set { _bias = value; OnPropertyChanged("Bias"); }
            }

            private CorrectionDiagnostics _correction;

            public CorrectionDiagnostics Correction
            {
                get { return _correction; }
                set { _correction = value; OnPropertyChanged("Correction"); }
            }

            private string _executionInProgress;

            /// <summary>
            /// Holds the boolean result as text, "True" or "False".
            /// </summary>
            public string IsExecutionInProgress
            {
                get { return _executionInProgress; }
                set { _executionInProgress = value; OnPropertyChanged("IsExecutionInProgress"); }
            }

            private ListExecutionStats _executionStats;

            public ListExecutionStats ExecutionStats 
            {
                get { return _executionStats; }
                set { _executionStats = value; OnPropertyChanged("ExecutionStats"); }
            }

            private string _operatingState;

            public string OperatingState 
            {
                get { return _operatingState; }
                set { _operatingState = value; OnPropertyChanged("OperatingState"); }
            }

            private string _pendingParts;

            public string PendingParts
            {
                get { return _pendingParts; }
                set { _pendingParts = value; OnPropertyChanged("PendingParts"); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Setters pass the name explicitly; the null-conditional call skips raising when
            /// nothing has subscribed yet.
            /// </summary>
            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private ClientAPI _Client;
        /// <summary>
        /// Setting the client stops auto refresh and re-runs refreshUI, which disables the controls
        /// for a null or disconnected client and otherwise reads every section.
        /// </summary>
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                _Client = value;
                _Timer.IsEnabled = false;
                refreshUI();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly ViewModel _viewModel = new ViewModel();
        /// <summary>
        /// Ticks on the UI thread once per second while enabled; it is turned on only from the
        /// checkbox click handlers.
        /// </summary>
        private readonly DispatcherTimer _Timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };

        public Diagnostics()
        {
            InitializeComponent();
            DataContext = _viewModel;

            _Timer.Tick += _Timer_Tick;

            // Both dictionaries must exist before the refreshUI call below, because refreshUI
            // walks their keys when no client is connected. They share the same keys: one holds
            // whether the section auto-refreshes, the other holds the reader that refreshes it.
            _autoRefresh = new Dictionary<string, bool>();
            _autoRefreshFunc = new Dictionary<string, Action>();
            _autoRefresh.Add("LaserStatus", false);
            _autoRefreshFunc.Add("LaserStatus", setLaserStatus);
            _autoRefresh.Add("Positions", false);
            _autoRefreshFunc.Add("Positions", setPositions);
            _autoRefresh.Add("Bias", false);
            _autoRefreshFunc.Add("Bias", setBias);
            _autoRefresh.Add("Correction", false);
            _autoRefreshFunc.Add("Correction", setCorrectionStats);
            _autoRefresh.Add("ExecInProgress", false);
            _autoRefreshFunc.Add("ExecInProgress", setExecutionInProgress);
            _autoRefresh.Add("ExecutionStats", false);
            _autoRefreshFunc.Add("ExecutionStats", setExecutionStats);
            _autoRefresh.Add("PendingParts", false);
            _autoRefreshFunc.Add("PendingParts", setPendingParts);

            // With no client yet, this disables all buttons and checkboxes and clears every
            // auto-refresh flag.
            refreshUI();
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void refreshUI()
        {
            var isConnected = Client != null && Client.Connected;
            if (!isConnected)
            {
                _Timer.IsEnabled = false;
                // Iterates a copy of the keys because the loop writes values into the same
                // dictionary.
                foreach (string key in new List<string>(_autoRefresh.Keys))
                {
                    _autoRefresh[key] = false;
                }
                cbxStatusRefresh.IsChecked = false;
                cbxExecInProgRefresh.IsChecked = false;
                cbxExecStatsRefresh.IsChecked = false;
                cbxPendingPartsRefresh.IsChecked = false;
            }

            btnResetState.IsEnabled = isConnected;
            btnResetOperatingState.IsEnabled = isConnected;
            btnReset.IsEnabled = isConnected;
            btnEnablePilot.IsEnabled = isConnected;
            btnArmLaser.IsEnabled = isConnected;
            btnAbort.IsEnabled = isConnected;
            btnClearEvents.IsEnabled = isConnected;
            btnStatusRefresh.IsEnabled = isConnected;
            cbxStatusRefresh.IsEnabled = isConnected;
            btnExecInProgRefresh.IsEnabled = isConnected;
            cbxExecInProgRefresh.IsEnabled = isConnected;
            btnExecStatsRefresh.IsEnabled = isConnected;
            cbxExecStatsRefresh.IsEnabled = isConnected;
            btnPendingPartsRefresh.IsEnabled = isConnected;
            cbxPendingPartsRefresh.IsEnabled = isConnected;

            if (isConnected)
            {
                // Example: a limit of -1 shows "Unlimited", and a limit of 4 shows "4".
                int limit = Client.System.GetConnectionLimit();
                _viewModel.ConnectionLimit = (limit < 0 ? "Unlimited" : limit.ToString());
                _viewModel.OperatingState = Client.System.GetOperatingState().ToString();
                // Reads each section once; each call makes its own client request.
                setLaserStatus();
                setPositions();
                setCorrectionStats();
                setBias();
                setExecutionInProgress();
                setExecutionStats();
                setPendingParts();
            }
        }

        /// <summary>
        /// Public entry for the host to re-read all state; the command buttons also call it after
        /// acting.
        /// </summary>
        public void Refresh()
        {
            refreshUI();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null && Client.Connected)
            {
                // The reset runs under a longer client timeout of 40000. The prior value is
                // restored in finally, so later calls keep their normal timeout even when the
                // reset throws.
                int timeout = Client.Timeout;
                try
                {
                    Client.Timeout = 40000;
                    Client.System.ResetToDefaults();
                }
                finally
                {
                    Client.Timeout = timeout;
                }
            }
            // Re-reads everything so the view reflects the state after the reset.
            Refresh();
        }

        private void btnAbort_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null && Client.Connected)
            {
                Client.List.AbortExecution();
            }
            Refresh();
        }

        private void btnResetOperatingState_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null && Client.Connected)
            {
                Client.System.ResetOperatingState();
            }
            Refresh();
        }

        private void _Timer_Tick(object sender, EventArgs e)
        {
            // Skips work while disconnected but leaves the timer running.
            if (!_Client.Connected)
            {
                return;
            }
            // Runs the reader of each section whose flag is set, so several sections can refresh
            // on the same tick.
            foreach (string name in _autoRefresh.Keys)
            {
                if (_autoRefresh[name])
                {
                    _autoRefreshFunc[name]();
                }
            }
        }

        private void CbxAutoRefresh_Click(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            // The timer runs only if the client is connected and the box is checked. The box is
            // then set to the timer's state, so checking it while disconnected unticks it again.
            // This handler does not touch the per-section flags.
            _Timer.IsEnabled = _Client != null && _Client.Connected && c.IsChecked.GetValueOrDefault();
            c.IsChecked = _Timer.IsEnabled;
        }

        private void btnResetState_Click(object sender, RoutedEventArgs e)
        {
            _Client.Motf.ResetState();
            Refresh();
        }

        private void btnArmLaser_Click(object sender, RoutedEventArgs e)
        {
            if (!_Client.Connected)
            {
                return;
            }
            // Toggles relative to the last status read into the view model: it passes true (arm)
            // when ARMED is not set and false when it is. The status is re-read afterwards so the
            // button caption matches the device.
            _Client.Laser.ArmLaser(((_viewModel.LaserStatus & LaserStatus.ARMED) == LaserStatus.NO_STATUS));
            setLaserStatus();
        }

        private void btnEnablePilot_Click(object sender, RoutedEventArgs e)
        {
            if (!_Client.Connected)
            {
                return;
            }
            // Same toggle as arming, using the PILOT bit.
            _Client.Laser.EnablePilot(((_viewModel.LaserStatus & LaserStatus.PILOT) == LaserStatus.NO_STATUS));
            setLaserStatus();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        private void btnClearEvents_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null && Client.Connected)
            {
                // Clears pending events only; the view is not refreshed afterwards.
                Client.List.ClearPendingEvents();
            }
        }

        private void btnGetPosition_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null && Client.Connected)
            {
                setPositions();
            }
        }

        /// <summary>
        /// Example: a format with 3 dimensions and two heads shows Z and head 1 Z but hides M.
        /// </summary>
        private AxisVisibility updateVisibility()
        {
            // The config is fetched once and reused for every visibility test below.
            var SHF = Client.Scanner.GetConfig().HeadFormat;
            var result = new AxisVisibility
            {
                ZVisibility = ScannerConfig.GetDimensions(SHF) >= 3 ? Visibility.Visible : Visibility.Collapsed,
                MVisibility = ScannerConfig.GetDimensions(SHF) >= 4 ? Visibility.Visible : Visibility.Collapsed,
                Axis2Visibility = HasAxis(SHF, Axis.AXIS2) ? Visibility.Visible : Visibility.Collapsed,
                Axis3Visibility = HasAxis(SHF, Axis.AXIS3) ? Visibility.Visible : Visibility.Collapsed,
                Axis4Visibility = HasAxis(SHF, Axis.AXIS4) ? Visibility.Visible : Visibility.Collapsed,
                Axis5Visibility = HasAxis(SHF, Axis.AXIS5) ? Visibility.Visible : Visibility.Collapsed,
                Head1Visibility = ScannerConfig.GetHeadCount(SHF) > 1 ? Visibility.Visible : Visibility.Collapsed,
                Head1ZVisibility = ScannerConfig.GetHeadCount(SHF) > 1 && ScannerConfig.GetDimensions(SHF) >= 3 ? Visibility.Visible : Visibility.Collapsed,
                Head1Axis2Visibility = ScannerConfig.GetHeadCount(SHF) > 1 && HasAxis(SHF,Axis.AXIS2) ? Visibility.Visible : Visibility.Collapsed
            };
            return result;
        }

        private PositionDiagnostics readPositions()
        {
            PositionDiagnostics diagnostics = new PositionDiagnostics();
            // When disconnected, the returned object keeps all its defaults.
            if (Client != null && Client.Connected)
            {
                var pos = Client.Scanner.ReadPositions();
                var nominal = pos.NominalBeforeTransformation;
                diagnostics.Nominal = nominal;
                // Expects the read to return at least two actual entries and two head entries.
                diagnostics.Actual0 = pos.Actual[0];
                diagnostics.Actual1 = pos.Actual[1];
                // Scale from millimetres to bits. The casts truncate toward zero, so 0.5 mm gives
                // 524288 and -0.0000005 mm gives 0.
                var bitsPerMM = 1048576.0;
                var head0 = pos.Head[0] * bitsPerMM;
                diagnostics.Head0Bit = new Point3DInt((int)head0.X, (int)head0.Y, (int)head0.Z);
                var head1 = pos.Head[1] * bitsPerMM;
                diagnostics.Head1Bit = new Point3DInt((int)head1.X, (int)head1.Y, (int)head1.Z);
                // The zoom Z, auxiliary and sensor Z bit values reuse head 1's X, Y and Z
                // components.
                diagnostics.HeadZoomZBit = (int)head1.X;
                diagnostics.HeadAuxiliaryBit = (int)head1.Y;
                diagnostics.HeadSensorZBit = (int)head1.Z;
            }

            return diagnostics;
        }

        private void setPositions()
        {
            _viewModel.Positions = readPositions();
            // Visibility is recomputed on every position read, which fetches the scanner config
            // again.
            _viewModel.AxisVisibility = updateVisibility();
        }

        private void btnGetBias_Click(object sender, RoutedEventArgs e)
        {
            if (Client != null && Client.Connected)
            {
                setBias();
            }
        }

        private BiasDiagnostics readBias()
        {
            BiasDiagnostics result = new BiasDiagnostics();
            if (Client != null && Client.Connected)
            {
                // Requests bias for head indexes 0 and 1 whatever the configured head count is.
                var head0Bias = Client.Scanner.GetHeadBias(0);
                var head1Bias = Client.Scanner.GetHeadBias(1);
                result.Head0Bias = head0Bias;
                result.Head1Bias = head1Bias;
                // Zoom Z, auxiliary and sensor Z bias mirror head 1's X, Y and Z.
                result.HeadZoomZBias = head1Bias.X;
                result.HeadAuxiliaryBias = head1Bias.Y;
                result.HeadSensorZBias = head1Bias.Z;
            }

            return result;
        }

        private void setBias()
        {
            _viewModel.Bias = readBias();
            _viewModel.AxisVisibility = updateVisibility();
        }

        private void cbCorrectionAutoRefreshChanged(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "Correction");
        }

        private void btnCorrection_Click(object sender, RoutedEventArgs e)
        {
            setCorrectionStats();
        }

        private CorrectionDiagnostics correctionStats()
        {
            CorrectionDiagnostics diagnostics = new CorrectionDiagnostics();
            if (Client != null && Client.Connected)
            {
                diagnostics.Correction0 = Client.HeadCorrection.GetSelectedCorrection(0);
                diagnostics.Correction1 = Client.HeadCorrection.GetSelectedCorrection(1);

                var config = Client.Scanner.GetConfig();
                diagnostics.Enabled0 = config.Heads[0].EnableFieldCorrection ? "Enabled" : "Disabled";
                // The Length check keeps a single-head config from indexing past the array; such a
                // config shows "Disabled" for head 1.
                diagnostics.Enabled1 = (config.Heads.Length > 1 && config.Heads[1].EnableFieldCorrection) ? "Enabled" : "Disabled";
            }
            return diagnostics;
        }

        private void setCorrectionStats()
        {
            _viewModel.Correction = correctionStats();
        }

        private bool HasAxis(ScanHeadFormat shf, Axis axis)
        {
            // Builds a one-bit mask from the axis value. For example, a value of 3 gives 1 << 3 =
            // 8, and the axis is present when that bit is set in the format's axes.
            var mask = (Axes)(1 << (int)axis);
            return (ScannerConfig.GetAxes(shf) & mask) != Axes.NONE;
        }

        /// <summary>
        /// Shared by the per-section checkbox handlers: it records the section's flag and starts or
        /// stops the shared timer.
        /// </summary>
        private void updateAutoRefresh(CheckBox c, string name)
        {
            // A checkbox ticked while disconnected is forced back to unchecked, so its flag stays
            // false.
            c.IsChecked = _Client != null && _Client.Connected && c.IsChecked.GetValueOrDefault();
            _autoRefresh[name] = c.IsChecked.GetValueOrDefault();
            if (c.IsChecked.GetValueOrDefault())
            {
                // Checking any section starts the timer if it is not already running.
                if (!_Timer.IsEnabled)
                {
                    _Timer.IsEnabled = true;
                }
                return;
            }
            // Unchecking stops the timer only when no other section's flag is still set. Example:
            // with Positions and Bias checked, unchecking Bias keeps the timer running, and
            // unchecking Positions then stops it.
            if (_Timer.IsEnabled)
            {
                bool anyAutoRefresh = false;
                foreach (var item in _autoRefresh)
                {
                    if (item.Value)
                    {
                        anyAutoRefresh = true;
                        break;
                    }
                }
                if (!anyAutoRefresh)
                {
                    _Timer.IsEnabled = false;
                }
            }
        }

        private readonly Dictionary<string, bool> _autoRefresh;
        private readonly Dictionary<string, Action> _autoRefreshFunc;

        private void cbPositionAutoRefreshChanged(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "Positions");
        }

        private void cbBiasAutoRefreshChanged(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "Bias");
        }

        private void CbxStatusRefresh_Click(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "LaserStatus");
        }

        private void setLaserStatus()
        {
            // Reads the status flags and sets both button captions from the ARMED and PILOT bits;
            // the arm and pilot click handlers toggle against this stored value.
            _viewModel.LaserStatus = Client.Laser.ReadLaserStatus();
            btnEnablePilot.Content = ((_viewModel.LaserStatus & LaserStatus.PILOT) != LaserStatus.NO_STATUS) ? "Disable Pilot" : "Enable Pilot";
            btnArmLaser.Content = ((_viewModel.LaserStatus & LaserStatus.ARMED) != LaserStatus.NO_STATUS) ? "Disarm Laser" : "Arm Laser";
        }

        private void btnStatusRefresh_Click(object sender, RoutedEventArgs e)
        {
            setLaserStatus();
        }

        private void btnExecInProgRefresh_Click(object sender, RoutedEventArgs e)
        {
            setExecutionInProgress();
        }

        private void setExecutionInProgress()
        {
            _viewModel.IsExecutionInProgress = Client.List.IsExecutionInProgress().ToString();
        }

        private void CbxExecInProgRefresh_Click(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "ExecInProgress");
        }

        private void btnExecStatsRefresh_Click(object sender, RoutedEventArgs e)
        {
            setExecutionStats();
        }

        private void setExecutionStats()
        {
            _viewModel.ExecutionStats = Client.List.GetLastExecutionStats();
        }

        private void CbxExecStatsRefresh_Click(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "ExecutionStats");
        }

        private void CbxPendingPartsRefresh_Click(object sender, RoutedEventArgs e)
        {
            var c = sender as CheckBox;
            updateAutoRefresh(c, "PendingParts");
        }

        private void setPendingParts()
        {
            // The count is shown as text via ToString.
            _viewModel.PendingParts = Client.Motf.GetPendingParts().ToString();
        }

        private void btnPendingPartsRefresh_Click(object sender, RoutedEventArgs e)
        {
            setPendingParts();
        }
    }
}
