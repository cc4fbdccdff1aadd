/*
 * A WPF control that shows one GPIO port of the card reached through the client as a grid, with a
 * header row of the port name and pin numbers, then two rows per supported direction holding hex
 * digits and one cell per bit. Setting Client or Port rebuilds the whole grid through buildUI,
 * which asks PortConfig for the pin count and the directions and reads the current values through
 * the client's Gpio. Clicking an output bit flips it in _OutputValue, redraws, writes the whole
 * value back and rereads the inputs. A refresh button and a one-second timer reread both values,
 * and the refresh methods rely on the control lists having bit 0 at index 0.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Imaging;

namespace SPICE3Config
{
    public class PortControl : UserControl
    {
        #region MEMBERS
        /// <summary>
        /// May be null, so each hardware access first checks for null and for Connected.
        /// </summary>
        protected ClientAPI _Client;
        /// <summary>
        /// Stays empty until Port is set, and buildUI returns at once while it is empty.
        /// </summary>
        protected IOPort? _Port;
        /// <summary>
        /// These four lists are filled left to right and then reversed, so index 0 holds the least
        /// significant hex digit or pin 0; clearUI empties them before each rebuild.
        /// </summary>
        private List<Label> _OutputHexControls = new List<Label>();
        private List<Button> _OutputBitControls = new List<Button>();
        private List<Label> _InputHexControls = new List<Label>();
        private List<Label> _InputBitControls = new List<Label>();
        /// <summary>
        /// Set only by a connected build, and used both as the number of pin columns and as the
        /// loop bound when redrawing bits.
        /// </summary>
        private int _PinCount;
        private bool _SupportsOutput;
        private bool _SupportsInput;
        /// <summary>
        /// Fires every second on the UI thread, so its handler can update the labels directly; it
        /// starts disabled and only the checkbox turns it on.
        /// </summary>
        private DispatcherTimer _AutoRefreshTimer = new DispatcherTimer()
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        /// <summary>
        /// Bit n holds the state of output pin n, as last read from the card or as toggled locally
        /// before being written.
        /// </summary>
        protected uint _OutputValue;
        private uint _InputValue;
        #endregion

        #region CONSTRUCTORS
        /// <summary>
        /// The Tick handler is attached once here and stays attached; the timer's IsEnabled decides
        /// whether it runs.
        /// </summary>
        public PortControl() : base()
        {
            _AutoRefreshTimer.Tick += _AutoRefreshTimer_Tick;
        }
        #endregion

        #region PROPERTIES
        public ClientAPI Client
        {
            get { return _Client; }
            // The timer is stopped before the client is swapped, so auto-refresh never keeps
            // polling a replaced client and must be switched on again.
            set
            {
                _AutoRefreshTimer.IsEnabled = false;
                _Client = value;
                buildUI();
            }
        }

        public virtual IOPort Port
        {
            // Returns the default IOPort while no port has been set, so callers cannot tell that
            // case apart from a real default port.
            get { return _Port.HasValue ? _Port.Value : default(IOPort); }
            set
            {
                // Unlike the Client setter this leaves the timer running, and the rebuilt checkbox
                // shows that state.
                _Port = value;
                buildUI();
            }
        }
        #endregion

        #region UI STUFF
        /// <summary>
        /// Places the refresh button and the auto-refresh checkbox in the two columns after the pin
        /// columns, spanning the value rows; when exactly one direction is supported that is 2
        /// rows, otherwise 4.
        /// </summary>
        private void buildRefreshButtons(Grid grid, int rowOffset)
        {
            //Need 2 rows if either output or input is supported, otherwise need 4
            int rowSpan = (_SupportsOutput ^ _SupportsInput) ? 2 : 4;
            //build and show refresh button
            Image img = new Image();
            // Setting UriSource and the decode size between BeginInit and EndInit makes the image
            // decode once at 16 by 16 pixels.
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/SPICE3Config;component/Resources/Refresh.png");
            bi.DecodePixelWidth = 16;
            bi.DecodePixelHeight = 16;
            bi.EndInit();
            img.Source = bi;
            Button newButton = new Button()
            {
                Content = img,
                ToolTip = "Refresh",
                Padding = new System.Windows.Thickness(5),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            newButton.Click += btnRefresh_Click;
            Grid.SetRow(newButton, rowOffset);
            Grid.SetRowSpan(newButton, rowSpan);
            // Column _PinCount + 1 is the first column after the pin columns, which buildUI gives
            // a minimum width of 52.
            Grid.SetColumn(newButton, _PinCount + 1);
            grid.Children.Add(newButton);
            //build and show auto-refresh toggle
            CheckBox chkAutoRefresh = new CheckBox()
            {
                Content = "Auto-refresh",
                IsChecked = _AutoRefreshTimer.IsEnabled,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            chkAutoRefresh.Click += chkAutoRefresh_Click;
            Grid.SetRow(chkAutoRefresh, rowOffset);
            Grid.SetRowSpan(chkAutoRefresh, rowSpan);
            Grid.SetColumn(chkAutoRefresh, _PinCount + 2);
            grid.Children.Add(chkAutoRefresh);
        }

        /// <summary>
        /// Adds the "Outputs" caption over two rows, one row of hex digit labels and one row of
        /// toggle buttons, one button per pin.
        /// </summary>
        private void buildOutputs(Grid grid, int rowOffset)
        {
            Label newLabel;
            //Add "Outputs" label
            newLabel = new Label()
            {
                Content = "Outputs",
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                BorderThickness = new System.Windows.Thickness(1, 0, 1, 1),
                BorderBrush = System.Windows.Media.Brushes.Black
            };
            Grid.SetRow(newLabel, rowOffset);
            Grid.SetRowSpan(newLabel, 2);
            grid.Children.Add(newLabel);
            //Add hex labels
            int hexLabelCount = (_PinCount + 3) / 4;
            // The leftmost hex label covers only the leftover pins and the rest cover four each;
            // with 10 pins there are 3 labels, spanning columns 1-2, 3-6 and 7-10.
            int colSpan = ((_PinCount - 1) & 3) + 1;
            int col = 1;
            for (int i = 0; i < hexLabelCount; i++)
            {
                newLabel = new Label()
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    BorderThickness = new System.Windows.Thickness(0, 0, 1, 0),
                    BorderBrush = System.Windows.Media.Brushes.Black
                };
                Grid.SetColumn(newLabel, col);
                Grid.SetColumnSpan(newLabel, colSpan);
                Grid.SetRow(newLabel, rowOffset);
                grid.Children.Add(newLabel);
                _OutputHexControls.Add(newLabel);
                col += colSpan;
                colSpan = 4;
            }
            // After the reverse, index 0 is the rightmost, least significant digit, which matches
            // refreshOutputs starting its shift at 0.
            _OutputHexControls.Reverse();
            //prepare for bit controls
            rowOffset++;
            //Add bit buttons
            col = 1;
            for (; col <= _PinCount; col++)
            {
                // The leftmost column is the highest pin: with 8 pins column 1 gets tag 7 and
                // column 8 gets tag 0, and btnToggleBit_Click uses the tag as the bit number.
                Button newButton = new Button()
                {
                    Tag = _PinCount - col,
                    Margin = new System.Windows.Thickness(0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    BorderBrush = System.Windows.Media.Brushes.Black
                };
                newButton.Click += btnToggleBit_Click;
                Grid.SetColumn(newButton, col);
                Grid.SetRow(newButton, rowOffset);
                grid.Children.Add(newButton);
                _OutputBitControls.Add(newButton);
            }
            // Reversing makes _OutputBitControls[n] the button for pin n, matching the tags.
            _OutputBitControls.Reverse();
        }

        /// <summary>
        /// Same layout as buildOutputs, but the bits are read-only labels, and the hex labels carry
        /// a bottom border because this block is drawn last.
        /// </summary>
        private void buildInputs(Grid grid, int rowOffset)
        {
            Label newLabel;
            //Add "Inputs" label
            newLabel = new Label()
            {
                Content = "Inputs",
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                BorderThickness = new System.Windows.Thickness(1, 0, 1, 1),
                BorderBrush = System.Windows.Media.Brushes.Black
            };
            Grid.SetRow(newLabel, rowOffset);
            Grid.SetRowSpan(newLabel, 2);
            grid.Children.Add(newLabel);
            //Add hex labels
            int hexLabelCount = (_PinCount + 3) / 4;
            int colSpan = ((_PinCount - 1) & 3) + 1;
            int col = 1;
            for (int i = 0; i < hexLabelCount; i++)
            {
                newLabel = new Label()
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
                    BorderBrush = System.Windows.Media.Brushes.Black
                };
                Grid.SetColumn(newLabel, col);
                Grid.SetColumnSpan(newLabel, colSpan);
                Grid.SetRow(newLabel, rowOffset);
                grid.Children.Add(newLabel);
                _InputHexControls.Add(newLabel);
                col += colSpan;
                colSpan = 4;
            }
            _InputHexControls.Reverse();
            //prepare for bit controls
            rowOffset++;
            //Add bit labels
            col = 1;
            for (; col <= _PinCount; col++)
            {
                newLabel = new Label()
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
                    BorderBrush = System.Windows.Media.Brushes.Black
                };
                Grid.SetColumn(newLabel, col);
                Grid.SetRow(newLabel, rowOffset);
                grid.Children.Add(newLabel);
                _InputBitControls.Add(newLabel);
            }
            _InputBitControls.Reverse();
        }
        #endregion

        #region UI EVENT HANDLERS
        /// <summary>
        /// The timer is enabled only if a connected client exists and the box is checked; writing
        /// the result back unchecks the box when there is no connection.
        /// </summary>
        private void chkAutoRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CheckBox chk = sender as CheckBox;
            _AutoRefreshTimer.IsEnabled = _Client != null && _Client.Connected && chk.IsChecked == true;
            chk.IsChecked = _AutoRefreshTimer.IsEnabled;
        }

        /// <summary>
        /// Works only when Content is already a Grid; it detaches the two button click handlers
        /// from the old buttons before dropping the children, and empties the control lists so
        /// rebuilt controls are not appended to stale ones.
        /// </summary>
        private void clearUI()
        {
            Grid holder = Content as Grid;
            if (holder != null)
            {
                foreach (Button button in holder.Children.OfType<Button>())
                {
                    button.Click -= btnToggleBit_Click;
                    button.Click -= btnRefresh_Click;
                }
                holder.Children.Clear();
                _OutputHexControls.Clear();
                _OutputBitControls.Clear();
                _InputHexControls.Clear();
                _InputBitControls.Clear();
            }
        }
        protected void buildUI()
        {
            //do nothing until port given
            if (!_Port.HasValue) return;
            //clear grid
            clearUI();
            // BeginInit and EndInit batch the layout setup, and the finally block makes EndInit
            // run even when a card query throws, in which case Content is never replaced.
            Grid grid = new Grid();
            grid.BeginInit();
            try
            {
                //prepare UI when client connection is lost
                if (_Client == null || !_Client.Connected)
                {
                    grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    grid.Children.Add(new Label() 
                    {
                        Content="Not connected to card.",
                        Foreground = System.Windows.Media.Brushes.Blue,
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                        BorderThickness = new System.Windows.Thickness(1, 1,1,1),
                        BorderBrush = System.Windows.Media.Brushes.Black
                    });
                } //==> don't do anything until we can query pin count from port
                else
                {
                    // Pin count and directions are queried on each connected rebuild, so changing
                    // Port changes the layout.
                    IOPort port = _Port.Value;
                    _PinCount = PortConfig.GetPinCount(port);
                    IODirection[] directions = PortConfig.GetSupportedDirections(port);
                    _SupportsOutput = directions.Contains(IODirection.Output);
                    _SupportsInput = directions.Contains(IODirection.Input);
                    //Add row and column definitions
                    int numRows = 2 /*Header*/ + ((_SupportsOutput ? 2 : 0) + (_SupportsInput ? 2 : 0));
                    // Two header rows plus two rows for each supported direction; a port with both
                    // directions gets 6 rows.
                    for (int i = 0; i < numRows; i++) grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    // Column 0 holds the captions, then one 30-unit column per pin, then the
                    // refresh button column and the checkbox column.
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    for (int i = 0; i < _PinCount; i++) grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(30) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { MinWidth = 52, Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                    Label newLabel;
                    //add port label in first row
                    newLabel = new Label()
                    {
                        Content = _Port.ToString(),
                        VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                        BorderThickness = new System.Windows.Thickness(1, 1, 1, 1),
                        BorderBrush = System.Windows.Media.Brushes.Black
                    };
                    Grid.SetRowSpan(newLabel, 2);
                    grid.Children.Add(newLabel);
                    newLabel = new Label()
                    {
                        Content = String.Format("{0}.n", PortConfig.PinPrefix[_Port.Value]),
                        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                        BorderThickness = new System.Windows.Thickness(0, 1, 1, 1),
                        BorderBrush = System.Windows.Media.Brushes.Black
                    };
                    Grid.SetColumn(newLabel, 1);
                    Grid.SetColumnSpan(newLabel, _PinCount);
                    grid.Children.Add(newLabel);
                    //add pin numbers in second row
                    int pinNumber = _PinCount - 1;
                    for (int col = 1; col <= _PinCount; col++, pinNumber--)
                    {
                        newLabel = new Label()
                        {
                            Content = String.Format("{0}", pinNumber),
                            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                            BorderThickness = new System.Windows.Thickness(0, 0, 1, 1),
                            BorderBrush = System.Windows.Media.Brushes.Black
                        };
                        Grid.SetColumn(newLabel, col);
                        Grid.SetRow(newLabel, 1);
                        grid.Children.Add(newLabel);
                    }
                    int row = 2;
                    // The refresh controls always start at row 2, the first value row, whichever
                    // directions are supported.
                    buildRefreshButtons(grid, row);
                    if (_SupportsOutput)
                    {
                        buildOutputs(grid, row);
                        if (_Client != null && _Client.Connected)
                        {
                            // Reads the current output state so the buttons start out showing what
                            // the card has.
                            _OutputValue = _Client.Gpio.GetOutput(Port);
                            refreshOutputs();
                        }
                        // Moves the inputs below the output rows; with no outputs the inputs take
                        // row 2 directly.
                        row += 2;
                    }
                    if (_SupportsInput)
                    {
                        buildInputs(grid, row);
                        readAndRefreshInputs();
                    }
                }
            }
            finally
            {
                grid.EndInit();
            }
            // The new grid replaces the old one only after initialization has finished.
            Content = grid;
        }

        /// <summary>
        /// Redraws outputs from _OutputValue with no card access. For example, 0x2A5 on 10 pins
        /// gives hex labels at index 0, 1 and 2 of "5", "A" and "2", shown left to right as 2 A 5.
        /// </summary>
        protected void refreshOutputs()
        {
            uint mask = 1;
            for (int bit = 0; bit < _PinCount; bit++)
            {
                _OutputBitControls[bit].Content = (_OutputValue & mask) != 0 ? "1" : "0";
                mask <<= 1;
            }
            mask = 0xf;
            int shift = 0;
            for (int hexDigit = 0; hexDigit < _OutputHexControls.Count; hexDigit++)
            {
                // Masking and then shifting right gives one 4-bit digit from 0 to F, printed as
                // uppercase hex.
                _OutputHexControls[hexDigit].Content = ((_OutputValue & mask) >> shift).ToString("X");
                mask <<= 4;
                shift += 4;
            }
        }

        /// <summary>
        /// Does nothing without a connected client, leaving the old display in place.
        /// </summary>
        protected void readAndRefreshOutputs()
        {
            if (_Client != null && _Client.Connected)
            {
                _OutputValue = _Client.Gpio.GetOutput(Port);
                refreshOutputs();
            }
        }
        /// <summary>
        /// Writes the whole output word with PinAction.Activate, then rereads the inputs, since
        /// they can change when the outputs do.
        /// </summary>
        protected void writeOutputs()
        {
            if (_Client != null && _Client.Connected)
            {
                _Client.Gpio.Write(Port, PinAction.Activate, _OutputValue);
                if (_SupportsInput) readAndRefreshInputs(); //inputs might have changed
            }
        }

        private void btnToggleBit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The tag was boxed as an int in buildOutputs, so it unboxes here as the bit number.
            int bit = (int) (sender as Button).Tag;
            // XOR flips just that pin; with tag 3 and value 0x05 the new value is 0x0D.
            _OutputValue ^= 1u << bit;
            // The display is updated before the write, so the new value shows even if the write
            // does not reach the card.
            refreshOutputs();
            writeOutputs();
        }

        /// <summary>
        /// Uses the same bit and digit mapping as refreshOutputs, applied to _InputValue and the
        /// input labels.
        /// </summary>
        private void refreshInputs()
        {
            uint mask = 1;
            for (int bit = 0; bit < _PinCount; bit++)
            {
                _InputBitControls[bit].Content = (_InputValue & mask) != 0 ? "1" : "0";
                mask <<= 1;
            }
            mask = 0xf;
            int shift = 0;
            for (int hexDigit = 0; hexDigit < _InputHexControls.Count; hexDigit++)
            {
                _InputHexControls[hexDigit].Content = ((_InputValue & mask) >> shift).ToString("X");
                mask <<= 4;
                shift += 4;
            }
        }
        /// <summary>
        /// Reads the port's input word into _InputValue and redraws it, only when a connected
        /// client is present.
        /// </summary>
        protected void readAndRefreshInputs()
        {
            if (_Client != null && _Client.Connected)
            {
                _InputValue = _Client.Gpio.Read(Port);
                refreshInputs();
            }
        }
        /// <summary>
        /// Rereads whichever directions the port supports, inputs first, then outputs.
        /// </summary>
        private void btnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_SupportsInput) readAndRefreshInputs();
            if (_SupportsOutput) readAndRefreshOutputs();
        }
        
        /// <summary>
        /// Does the same work as the refresh button; it only runs while the checkbox has enabled
        /// the timer.
        /// </summary>
        private void _AutoRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (_SupportsInput) readAndRefreshInputs();
            if (_SupportsOutput) readAndRefreshOutputs();
        }
        #endregion

        /// <summary>
        /// Public way to redraw without resetting Client or Port; it still does nothing until a
        /// port has been set.
        /// </summary>
        public void Refresh()
        {
            // Rebuilding queries the card again for the pin count, the directions and the values,
            // and the auto-refresh checkbox is recreated showing whether the timer runs.
            buildUI();
        }
    }
}
