/*
 * Reads and drives the scan head of a connected client: it shows nominal, actual and per-head
 * positions, disables axes per head, jumps to a target, fires the laser and resets
 * transformations. Assigning Client triggers the first read and registers a list-done callback;
 * the other handlers use _Client without a null check and rely on the tab being enabled only while
 * connected. Values reach the view through INotifyPropertyChanged properties, with DataContext set
 * to the control itself. Commands that end with the laser off run under list ID _laserOffId, so
 * onListDone can hide the laser-active label when that list finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;

namespace SPICE3Diagnostics
{
    /// <summary>
    /// Interaction logic for Positions.xaml
    /// </summary>
    public partial class Positions: UserControl, INotifyPropertyChanged
    {
        private ClientAPI _Client = null;
        /// <summary>
        /// A non-null client causes an immediate read of positions and axis checkboxes and
        /// registers onListDone; assigning null only stores it.
        /// </summary>
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                _Client = value;

                if(_Client != null)
                {
                    //Read current values:
                    getPositions();
                    updateDisabledAxes();
                
                    // This runs on every non-null assignment, so each reconnect registers
                    // onListDone again.
                    _Client.List.RegisterListDoneCallback(onListDone);
                }
            }
        }

        //Properties for Data binding:
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Created when auto refresh is checked; disposed when it is unchecked or after a failed
        /// read.
        /// </summary>
        private Timer _RefreshTimer;

        /// <summary>
        /// Nominal position before transformation, as returned by ReadPositions.
        /// </summary>
        private double _NominalX;
        public double NominalX { get { return _NominalX; } set { _NominalX = value; OnPropertyChanged(); } }
        private double _NominalY;
        public double NominalY { get { return _NominalY; } set { _NominalY = value; OnPropertyChanged(); } }
        private double _NominalZ;
        public double NominalZ { get { return _NominalZ; } set { _NominalZ = value; OnPropertyChanged(); } }
        private double _NominalM;
        public double NominalM { get { return _NominalM; } set { _NominalM = value; OnPropertyChanged(); } }

        /// <summary>
        /// Actual position taken from the first entry of positions.Actual.
        /// </summary>
        private double _ActualX;
        public double ActualX { get { return _ActualX; } set { _ActualX = value; OnPropertyChanged(); } }
        private double _ActualY;
        public double ActualY { get { return _ActualY; } set { _ActualY = value; OnPropertyChanged(); } }
        private double _ActualZ;
        public double ActualZ { get { return _ActualZ; } set { _ActualZ = value; OnPropertyChanged(); } }
        private double _ActualM;
        public double ActualM { get { return _ActualM; } set { _ActualM = value; OnPropertyChanged(); } }

        /// <summary>
        /// Raw head values scaled by 2^20; the Z2, Aux and Ext values come from the X, Y and Z of
        /// the second Head entry.
        /// </summary>
        private double _HeadXBit;
        public double HeadXBit { get { return _HeadXBit; } set { _HeadXBit = value; OnPropertyChanged(); } }
        private double _HeadYBit;
        public double HeadYBit { get { return _HeadYBit; } set { _HeadYBit = value; OnPropertyChanged(); } }
        private double _HeadZ1Bit;
        public double HeadZ1Bit { get { return _HeadZ1Bit; } set { _HeadZ1Bit = value; OnPropertyChanged(); } }
        private double _HeadZ2Bit;
        public double HeadZ2Bit { get { return _HeadZ2Bit; } set { _HeadZ2Bit = value; OnPropertyChanged(); } }
        private double _HeadAuxBit;
        public double HeadAuxBit { get { return _HeadAuxBit; } set { _HeadAuxBit = value; OnPropertyChanged(); } }
        private double _HeadExtBit;
        public double HeadExtBit { get { return _HeadExtBit; } set { _HeadExtBit = value; OnPropertyChanged(); } }

        /// <summary>
        /// The same raw values in metric units: X and Y of head 0 are scaled by MaxGalvoAngle, and
        /// all others by MaxLensTravel.
        /// </summary>
        private double _HeadXMetric;
        public double HeadXMetric { get { return _HeadXMetric; } set { _HeadXMetric = value; OnPropertyChanged(); } }
        private double _HeadYMetric;
        public double HeadYMetric { get { return _HeadYMetric; } set { _HeadYMetric = value; OnPropertyChanged(); } }
        private double _HeadZ1Metric;
        public double HeadZ1Metric { get { return _HeadZ1Metric; } set { _HeadZ1Metric = value; OnPropertyChanged(); } }
        private double _HeadZ2Metric;
        public double HeadZ2Metric { get { return _HeadZ2Metric; } set { _HeadZ2Metric = value; OnPropertyChanged(); } }
        private double _HeadAuxMetric;
        public double HeadAuxMetric { get { return _HeadAuxMetric; } set { _HeadAuxMetric = value; OnPropertyChanged(); } }
        private double _HeadExtMetric;
        public double HeadExtMetric { get { return _HeadExtMetric; } set { _HeadExtMetric = value; OnPropertyChanged(); } }

        /// <summary>
        /// Target of btnSet_Click; M starts at 1 and is only sent when the head format has four
        /// dimensions.
        /// </summary>
        private double _X;
        public double X { get { return _X; } set { _X = value; OnPropertyChanged(); } }
        private double _Y;
        public double Y { get { return _Y; } set { _Y = value; OnPropertyChanged(); } }
        private double _Z;
        public double Z { get { return _Z; } set { _Z = value; OnPropertyChanged(); } }
        private double _M = 1;
        public double M { get { return _M; } set { _M = value; OnPropertyChanged(); } }

        /// <summary>
        /// Pulse count used by btnLaserPulsesOn_Click; starts at 1.
        /// </summary>
        private int _Pulses = 1;

        /// <summary>
        /// List ID shared by the commands that end with laser off; onListDone compares against it
        /// to decide when to hide the active label.
        /// </summary>
        private int _laserOffId = 10;

        /// <summary>
        /// Scale factors used by getPositions; they raise no change notification, so a new value
        /// shows up on the next read.
        /// </summary>
        public double MaxGalvoAngle { get; set; } = 22.5;
        public double MaxLensTravel { get; set; } = 11000;

        public int Pulses
        {
            get
            {
                return _Pulses;
            }
            set
            {
                _Pulses = value;
                OnPropertyChanged();
            }
        }

        public Positions()
        {
            InitializeComponent();
            
            // The XAML bindings resolve against this instance, which makes the properties above
            // the binding source.
            this.DataContext = this;
        }

        public void Refresh()
        { 
            // Refresh only re-reads the axis checkboxes, not the positions, and it needs a client
            // because updateDisabledAxes uses _Client directly.
            updateDisabledAxes();
        }

        /// <summary>
        /// Copies the disabled-axis masks of heads 0 and 1 into the checkboxes. A box is enabled
        /// only when the head format has that axis; otherwise it is unchecked and disabled, so the
        /// click handlers send NoAxis for it. cb00 and cb01 are never disabled here.
        /// </summary>
        private void updateDisabledAxes()
        {
            ScanHeadFormat headFormat = _Client.Scanner.GetConfig().HeadFormat;
            Axes head0Disabled = _Client.Scanner.GetDisabledAxes(0);
            cb00.IsChecked = ((head0Disabled & Axes.X) != Axes.NoAxis);
            cb01.IsChecked = ((head0Disabled & Axes.Y) != Axes.NoAxis);

            // Z1 and the extension axes need more than two dimensions; a two-dimensional format
            // lands in the else branch and disables cb02 to cb05.
            if(ScannerConfig.GetDimensions(headFormat)>2)
            { 
                cb02.IsEnabled = true;
                cb02.IsChecked = ((head0Disabled & Axes.Z1) != Axes.NoAxis);

                // cb05 maps to ExtentionX and cb04 to ExtentionY, the same mapping
                // cbDisableHead0_Click uses.
                if((ScannerConfig.GetAxes(headFormat) & Axes.ExtentionX) != Axes.NoAxis)
                {
                    cb05.IsEnabled = true;
                    cb05.IsChecked = ((head0Disabled & Axes.ExtentionX) != Axes.NoAxis);
                }
                else
                { 
                    cb05.IsChecked = false;
                    cb05.IsEnabled = false;
                }

                if((ScannerConfig.GetAxes(headFormat) & Axes.ExtentionY) != Axes.NoAxis)
                { 
                    cb04.IsEnabled = true;
                    cb04.IsChecked = ((head0Disabled & Axes.ExtentionY) != Axes.NoAxis);
                }
                else
                { 
                    cb04.IsChecked = false;
                    cb04.IsEnabled = false;
                }

                // ExtentionZ (cb03) also needs a format with more than three dimensions.
                if(ScannerConfig.GetDimensions(headFormat)>3)
                {
                    if((ScannerConfig.GetAxes(headFormat) & Axes.ExtentionZ) != Axes.NoAxis)
                    {
                        cb03.IsEnabled = true;
                        cb03.IsChecked = ((head0Disabled & Axes.ExtentionZ) != Axes.NoAxis);
                    }
                    else
                    { 
                        cb03.IsChecked = false;
                        cb03.IsEnabled = false;                    
                    }
                }
                else
                { 
                    cb03.IsChecked = false;
                    cb03.IsEnabled = false;
                }


            }
            else
            { 
                cb02.IsChecked = false;
                cb02.IsEnabled = false;

                cb04.IsChecked = false;
                cb04.IsEnabled = false;

                cb03.IsChecked = false;
                cb03.IsEnabled = false;

                cb05.IsChecked = false;
                cb05.IsEnabled = false;
            }

            // GetDisabledAxes(1) is only called when the format has more than one head; head 1
            // offers only X, Y and Z1.
            if(ScannerConfig.GetHeadCount(headFormat)> 1)
            {
                Axes head1Disabled = _Client.Scanner.GetDisabledAxes(1);

                cb10.IsEnabled = true;
                cb11.IsEnabled = true;

                cb10.IsChecked = ((head1Disabled & Axes.X) != Axes.NoAxis);
                cb11.IsChecked = ((head1Disabled & Axes.Y) != Axes.NoAxis);

                if(ScannerConfig.GetDimensions(headFormat)>2)
                {
                    cb12.IsEnabled = true;
                    cb12.IsChecked = ((head1Disabled & Axes.Z1) != Axes.NoAxis);
                }
                else
                { 
                    cb12.IsChecked = false;
                    cb12.IsEnabled = false;
                }
            }
            else
            { 
                cb10.IsChecked = false;
                cb10.IsEnabled = false;

                cb11.IsChecked = false;
                cb11.IsEnabled = false;

                cb12.IsChecked = false;
                cb12.IsEnabled = false;
            }
        }

        /// <summary>
        /// Builds the mask from all head 0 checkboxes and sends it, so each click replaces the
        /// whole disabled set rather than toggling one axis. For example, with cb00 and cb02
        /// checked, the mask is X|Z1. IsChecked.Value requires that no box is in the indeterminate
        /// state.
        /// </summary>
        private void cbDisableHead0_Click(object sender, RoutedEventArgs e)
        {
            Axes axesToDisable = 
                ((cb00.IsChecked.Value ? Axes.X : Axes.NoAxis) |
                (cb01.IsChecked.Value ? Axes.Y : Axes.NoAxis) |
                (cb02.IsChecked.Value ? Axes.Z1 : Axes.NoAxis) |
                (cb04.IsChecked.Value ? Axes.ExtentionY : Axes.NoAxis) |
                (cb05.IsChecked.Value ? Axes.ExtentionX : Axes.NoAxis) |
                (cb03.IsChecked.Value ? Axes.ExtentionZ : Axes.NoAxis));

            // Nothing is sent unless a client is present and connected.
            if(_Client != null && _Client.Connected)
                _Client.Scanner.DisableAxes(0, axesToDisable);
        }

        private void cbDisableHead1_Click(object sender, RoutedEventArgs e)
        {
            // Same as head 0, limited to X, Y and Z1.
            Axes axesToDisable =
                ((cb10.IsChecked.Value ? Axes.X : Axes.NoAxis) |
                (cb11.IsChecked.Value ? Axes.Y : Axes.NoAxis) |
                (cb12.IsChecked.Value ? Axes.Z1 : Axes.NoAxis));

            if(_Client != null && _Client.Connected)
                _Client.Scanner.DisableAxes(1, axesToDisable);
        }

        private void btnGetPosition_Click(object sender, RoutedEventArgs e)
        {
            getPositions();
        }

        /// <summary>
        /// Returns quietly without a client. Reads every position in one call and pushes the values
        /// through the bound properties. Actual[0], Head[0] and Head[1] are read without a length
        /// check.
        /// </summary>
        private void getPositions()
        {
            if(_Client == null)
                return;

            OBNELIN.SPICE3.Positions positions;

            positions = _Client.Scanner.ReadPositions();

            NominalX = positions.NominalBeforeTransformation.X;
            NominalY = positions.NominalBeforeTransformation.Y;
            NominalZ = positions.NominalBeforeTransformation.Z;
            NominalM = positions.NominalBeforeTransformation.M;

            ActualX = positions.Actual[0].X;
            ActualY = positions.Actual[0].Y;
            ActualZ = positions.Actual[0].Z;
            ActualM = positions.Actual[0].M;

            // 2^20 = 1048576, so a raw head value of 0.25 shows as 262144.
            double bitsPerMetric = (double)((UInt32)1 << 20);

            HeadXBit = positions.Head[0].X * bitsPerMetric;
            HeadYBit = positions.Head[0].Y * bitsPerMetric;
            HeadZ1Bit = positions.Head[0].Z * bitsPerMetric;

            HeadZ2Bit = positions.Head[1].X * bitsPerMetric;
            HeadAuxBit = positions.Head[1].Y * bitsPerMetric;
            HeadExtBit = positions.Head[1].Z * bitsPerMetric;

            // With the defaults, a raw X of 0.5 gives 11.25, and a raw Z of 0.1 gives 1100.
            HeadXMetric = positions.Head[0].X * MaxGalvoAngle;
            HeadYMetric = positions.Head[0].Y * MaxGalvoAngle;
            HeadZ1Metric = positions.Head[0].Z * MaxLensTravel;

            HeadZ2Metric = positions.Head[1].X * MaxLensTravel;
            HeadAuxMetric = positions.Head[1].Y * MaxLensTravel;
            HeadExtMetric = positions.Head[1].Z * MaxLensTravel;
        }

        private void onListDone(ClientAPI client, int listID)
        {
            // Called for every finished list; only the laser-off list hides the label, and that
            // change is marshalled to the UI thread.
            if(listID == _laserOffId)
                this.Dispatcher.BeginInvoke(new Action(() => { lblLaserActive.Visibility = Visibility.Hidden; }));
        }

        // This method is called by the Set accessor of each property.
        // The CallerMemberName attribute that is applied to the optional propertyName
        // parameter causes the property name of the caller to be substituted as an argument.
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sends a one-off list under ID 0, executes it and then waits for a list to finish, so the
        /// UI thread is held until it returns. In a four-dimensional format the absolute
        /// magnification is appended before the jump.
        /// </summary>
        private void btnSet_Click(object sender, RoutedEventArgs e)
        {
            int listID = 0;

            int dimensions = ScannerConfig.GetDimensions(_Client.Scanner.GetConfig().HeadFormat);

            CommandList commandList = new CommandList();

            if(dimensions == 4)
                commandList.AppendMagnificationAbs(M, false);

            commandList.AppendJumpAbs(X, Y, Z);

            _Client.List.Set(listID, commandList, false, -1);
            _Client.List.Execute(listID);

            int? doneListID;
            _Client.List.WaitForListDone(out doneListID, null);
        }

        /// <summary>
        /// Each configuration is read whole, changed and written back: first every field transform
        /// in the scanner config, then the process transformation, each replaced by a new
        /// Transform3D.
        /// </summary>
        private void btnResetTrafo_Click(object sender, RoutedEventArgs e)
        {
            //Reset head transformations:
            ScannerConfig scnCfg = _Client.Scanner.GetConfig();
            foreach(ScanHeadConfig headCfg in scnCfg.Heads)
                headCfg.FieldTransform = new Transform3D();

            _Client.Scanner.SetConfig(scnCfg);

            //Reset global transformation
            ProcessVariables procVar = _Client.Process.GetVariables();
            procVar.Transformation = new Transform3D();
            _Client.Process.SetVariables(procVar);
        }

        /// <summary>
        /// Checking starts a System.Threading.Timer that fires at once and then every second;
        /// unchecking disposes it. The callback runs on a thread-pool thread, so it uses
        /// Dispatcher.Invoke to read positions on the UI thread.
        /// </summary>
        private void cbAutoRefreshChanged(object sender, RoutedEventArgs e)
        { 
            if(cbAutoRefresh.IsChecked ?? false)
            {
                _RefreshTimer = new Timer((ev) =>
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        { 
                            getPositions();
                        }
                        catch(Exception ex)
                        {
                            // On a failed read the error goes to the console, the timer is
                            // disposed and the box is unchecked, so reading stops before the
                            // message box is shown.
                            System.Console.WriteLine(DateTime.Now.ToString() + ": " + ex.Message + "; " + ex.InnerException);

                            _RefreshTimer.Dispose();
                            cbAutoRefresh.IsChecked = false;

                            String text = "The following error has occurred:\n";

                            for(Exception tmp=ex; tmp!=null; tmp=tmp.InnerException)
                                text +=  "\n" + tmp.Message;

                            MessageBox.Show(text, "ERROR");

                        }
                    }));
                }, null,
                  TimeSpan.Zero, TimeSpan.FromSeconds(1));
            }
            else
                _RefreshTimer.Dispose();
        }

        /// <summary>
        /// Queues Pulses laser pulses followed by laser off under _laserOffId, so onListDone hides
        /// the label when the list ends.
        /// </summary>
        private void btnLaserPulsesOn_Click(object sender, RoutedEventArgs e)
        {
            int listID = _laserOffId;

            CommandList commandList = new CommandList();

            commandList.AppendLaserOn(Pulses, true);
            commandList.AppendLaserOff();

            _Client.List.Set(listID, commandList, false, -1);
            _Client.List.Execute(listID);

            lblLaserActive.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Continuous laser-on uses list 0, so its completion does not hide the label; that is left
        /// to Laser Off or Abort.
        /// </summary>
        private void btnLaserOn_Click(object sender, RoutedEventArgs e)
        {
            int listID = 0;

            CommandList commandList = new CommandList();

            commandList.AppendLaserOn();

            _Client.List.Set(listID, commandList, false, -1);
            _Client.List.Execute(listID);

            lblLaserActive.Visibility = Visibility.Visible;
        }

        private void btnLaserOff_Click(object sender, RoutedEventArgs e)
        {
            // Using _laserOffId lets onListDone hide the active label once this list is done.
            int listID = _laserOffId;

            CommandList commandList = new CommandList();

            commandList.AppendLaserOff();

            _Client.List.Set(listID, commandList, false, -1);
            _Client.List.Execute(listID);
        }

        private void btnAbort_Click(object sender, RoutedEventArgs e)
        {
            // The label is hidden directly here, without waiting for onListDone.
            lblLaserActive.Visibility = Visibility.Hidden;
            _Client.List.AbortExecution();
        }

        private void tgbArm_Click(object sender, RoutedEventArgs e)
        {
            // Arming and the pilot beam are kept opposite: arming switches the pilot off, and
            // disarming switches it on.
            bool arm = tgbArm.IsChecked ?? false;
            _Client.Laser.ArmLaser(arm);
            _Client.Laser.EnablePilot(!arm);
        }
    }
}
