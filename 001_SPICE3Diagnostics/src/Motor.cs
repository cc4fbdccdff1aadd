/*
 * A WPF control for manually driving four motor axes through the Motor interface of a ClientAPI.
 * It binds its properties to itself: absolute targets (AxisA*), relative offsets (AxisR*) and
 * positions read back (PAxis*). Their setters raise PropertyChanged so the view updates. Assigning
 * Client reads positions at once, and the click handlers send move, home, stop and alarm-clear
 * commands for one axis or for all four. An optional one-second timer re-reads positions on the UI
 * thread, and on the first failure it stops itself and shows the chain of error messages.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;

namespace SPICE3Diagnostics
{
  public partial class Motor : UserControl, INotifyPropertyChanged
  {
    /// <summary>
    /// Stays null until Client is assigned, and getPositions returns early while it is null.
    /// </summary>
    private ClientAPI _Client = null;
    /// <summary>
    /// Created each time auto-refresh is checked and disposed either on uncheck or after a failed
    /// refresh.
    /// </summary>
    private Timer _RefreshTimer = null;

    /// <summary>
    /// Absolute target per axis, sent by the btnSetA* handlers.
    /// </summary>
    private double _AxisA0;
    private double _AxisA1;
    private double _AxisA2;
    private double _AxisA3;
    /// <summary>
    /// Relative offset per axis, sent by the btnSetR* handlers.
    /// </summary>
    private double _AxisR0;
    private double _AxisR1;
    private double _AxisR2;
    private double _AxisR3;
    /// <summary>
    /// Last position read per axis, written only by getPositions.
    /// </summary>
    private double _PAxis0;
    private double _PAxis1;
    private double _PAxis2;
    private double _PAxis3;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Assigning a non-null client triggers an immediate position read. The setter itself raises no
    /// PropertyChanged.
    /// </summary>
    public ClientAPI Client
    {
      get { return _Client; }
      set 
      { 
        _Client = value;
        if (_Client != null)
        {
          getPositions();
        }
      }
    }

    /// <summary>
    /// Each numeric setter stores the value and then raises PropertyChanged, so bindings refresh
    /// even when the value is unchanged.
    /// </summary>
    public double AxisA0
    {
      get { return _AxisA0; }
      set
      {
        _AxisA0 = value;
        OnPropertyChanged();
      }
    }

    public double AxisA1
    {
      get { return _AxisA1; }
      set
      {
        _AxisA1 = value;
        OnPropertyChanged();
      }
    }

    public double AxisA2
    {
      get { return _AxisA2; }
      set
      {
        _AxisA2 = value;
        OnPropertyChanged();
      }
    }

    public double AxisA3
    {
      get { return _AxisA3; }
      set
      {
        _AxisA3 = value;
        OnPropertyChanged();
      }
    }

    public double AxisR0
    {
      get { return _AxisR0; }
      set 
      {
        _AxisR0 = value;
        OnPropertyChanged();
      }
    }

    public double AxisR1
    {
      get { return _AxisR1; }
      set 
      {
        _AxisR1 = value; 
        OnPropertyChanged();
      }
    }

    public double AxisR2
    {
      get { return _AxisR2; }
      set 
      {
        _AxisR2 = value; 
        OnPropertyChanged();
      }
    }

    public double AxisR3
    {
      get { return _AxisR3; }
      set 
      {
        _AxisR3 = value; 
        OnPropertyChanged();
      }
    }

    public double PAxis0
    {
      get { return _PAxis0; }
      set
      {
        _PAxis0 = value;
        OnPropertyChanged();
      }
    }

    public double PAxis1
    {
      get { return _PAxis1; }
      set
      {
        _PAxis1 = value;
        OnPropertyChanged();
      }
    }

    public double PAxis2
    {
      get { return _PAxis2; }
      set
      {
        _PAxis2 = value;
        OnPropertyChanged();
      }
    }

    public double PAxis3
    {
      get { return _PAxis3; }
      set
      {
        _PAxis3 = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Plain auto-properties with no change notification. They are read only when a home handler
    /// runs.
    /// </summary>
    public HomeInput HomeInput0 { get; set; }

    public HomeInput HomeInput1 { get; set; }

    public HomeInput HomeInput2 { get; set; }

    public HomeInput HomeInput3 { get; set; }

    public double MaxGalvoAngle { get; set; } = 22.5;

    public double MaxLensTravel { get; set; } = 11000;

    public Motor()
    {
      InitializeComponent();
      // Each combo box gets its own array of the HomeInput member names as strings.
      this.cmbHomeinput0.ItemsSource = Enum.GetNames(typeof(HomeInput));
      this.cmbHomeinput1.ItemsSource = Enum.GetNames(typeof(HomeInput));
      this.cmbHomeinput2.ItemsSource = Enum.GetNames(typeof(HomeInput));
      this.cmbHomeinput3.ItemsSource = Enum.GetNames(typeof(HomeInput));
      // Makes XAML bindings resolve against this control's own properties.
      this.DataContext = this;
    }

    private void btnGetPosition_Click(object sender, RoutedEventArgs e)
    {
      getPositions();
    }

    /// <summary>
    /// Reads axes 0 to 3 in order and assigns through the property setters, so each value raises
    /// its own change notification. Exceptions from ReadPosition are not caught here; the timer
    /// callback handles them, and a button click lets them reach the caller.
    /// </summary>
    private void getPositions()
    {
      if (_Client == null)
      {
        return;
      }

      this.PAxis0 = _Client.Motor.ReadPosition(MotorAxis.Axis_0);
      this.PAxis1 = _Client.Motor.ReadPosition(MotorAxis.Axis_1);
      this.PAxis2 = _Client.Motor.ReadPosition(MotorAxis.Axis_2);
      this.PAxis3 = _Client.Motor.ReadPosition(MotorAxis.Axis_3);
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, for example "PAxis2" when called from
    /// the PAxis2 setter. The null-conditional skips the call when there are no subscribers.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void btnSetA0_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveAbs(MotorAxis.Axis_0, this.AxisA0);
    }

    private void btnSetA1_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveAbs(MotorAxis.Axis_1, this.AxisA1);
    }

    private void btnSetA2_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveAbs(MotorAxis.Axis_2, this.AxisA2);
    }

    private void btnSetA3_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveAbs(MotorAxis.Axis_3, this.AxisA3);
    }

    /// <summary>
    /// Sends all four absolute targets in one call, packed in axis order 0 to 3.
    /// </summary>
    private void btnSetA_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveAbs(new Point4D(AxisA0, AxisA1, AxisA2, AxisA3));
    }

    private void btnSetR0_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveRel(MotorAxis.Axis_0, AxisR0);
    }

    private void btnSetR1_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveRel(MotorAxis.Axis_1, AxisR1);
    }

    private void btnSetR2_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveRel(MotorAxis.Axis_2, AxisR2);
    }

    /// <summary>
    /// Marked async so the wait for completion runs through Task.Run and does not block the UI
    /// thread.
    /// </summary>
    private async void btnSetR3_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveRel(MotorAxis.Axis_3, AxisR3);
      MotorAxis? doneAxis = null;
      // doneAxis is a local, so the lambda can capture it and pass it as the out argument.
      await Task.Run(() => _Client.Motor.WaitForMoveDone(out doneAxis, 30000));
    }

    /// <summary>
    /// Relative counterpart of btnSetA_Click, packing the offsets in axis order 0 to 3.
    /// </summary>
    private void btnSetR_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.MoveRel(new Point4D(AxisR0, AxisR1, AxisR2, AxisR3));
    }

    private void btnHome0_Click(object sender, RoutedEventArgs e)
    {
      // Uses the HomeInput chosen for this axis. The same fixed -1, true, true arguments go to
      // every axis.
      this.Client.Motor.Home(MotorAxis.Axis_0, HomeInput0, -1, true, true);
    }

    private void btnHome1_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.Home(MotorAxis.Axis_1, HomeInput1, -1, true, true);
    }

    private void btnHome2_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.Home(MotorAxis.Axis_2, HomeInput2, -1, true, true);
    }

    private void btnHome3_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.Home(MotorAxis.Axis_3, HomeInput3, -1, true, true);
    }

    private void btnStop0_Click(object sender, RoutedEventArgs e)
    {
      // Each stop handler targets only its own axis.
      this.Client.Motor.Stop(MotorAxis.Axis_0);
    }

    private void btnStop1_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.Stop(MotorAxis.Axis_1);
    }

    private void btnStop2_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.Stop(MotorAxis.Axis_2);
    }

    private void btnStop3_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.Stop(MotorAxis.Axis_3);
    }

    private void btnClear0_Click(object sender, RoutedEventArgs e)
    {
      // Each clear handler clears the alarm on its own axis only.
      this.Client.Motor.ClearAlarm(MotorAxis.Axis_0);
    }

    private void btnClear1_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.ClearAlarm(MotorAxis.Axis_1);
    }

    private void btnClear2_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.ClearAlarm(MotorAxis.Axis_2);
    }

    private void btnClear3_Click(object sender, RoutedEventArgs e)
    {
      this.Client.Motor.ClearAlarm(MotorAxis.Axis_3);
    }

    private void cbAutoRefreshChanged(object sender, RoutedEventArgs e)
    {
      // IsChecked is a nullable bool, so an indeterminate null takes the else branch just like
      // false.
      if (cbAutoRefresh.IsChecked == true)
      {
        // The first tick fires immediately (TimeSpan.Zero) and later ticks follow every second on
        // a thread-pool thread. Dispatcher.Invoke moves the work to the UI thread, because both
        // getPositions and the catch block touch bound properties and controls.
        _RefreshTimer = new Timer(ev =>
        {
          Dispatcher.Invoke(() =>
          {
            try
            {
              this.getPositions();
            }
            catch (Exception ex)
            {
              Console.WriteLine(DateTime.Now.ToString() + ": " + ex.Message + "; " + ex.InnerException);
              // Stopping the timer and unchecking the box keep one failure from showing a message
              // box every second.
              _RefreshTimer.Dispose();
              cbAutoRefresh.IsChecked = false;

              string errMsg = "The following error has occurred:\n";
              // Walks the InnerException chain outermost first, one message per line. For example,
              // outer "A" with inner "B" adds "\nA\nB" after the heading.
              while (ex != null)
              {
                errMsg += "\n" + ex.Message;
                ex = ex.InnerException;
              }
              MessageBox.Show(errMsg, "ERROR");
            }
          });
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
      }
      else
      {
        // Stops further position reads when auto-refresh is turned off.
        _RefreshTimer.Dispose();
      }
    }
  }
}
