/*
 * Builds a 12-row grid in code that lists the 32 bits of one special-function register, using
 * names taken from a matching enum. It shows the current input level of each bit under its name
 * and can re-read those levels on demand or once a second. Setting Client or SfRegister, or
 * calling Refresh, rebuilds the whole grid through buildUI, which runs only with a connected
 * client. buildUI lays out the name rows, buildInputs then adds the value cells and the controls,
 * and the port is read last. _InputBitControls links the value labels to bit positions for
 * refreshInputs.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SPICE3Config
{
    public class SpecialFunctionControl : UserControl
    {
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                // The timer is stopped before the client changes, and the rebuilt checkbox reads
                // the timer state, so auto-refresh starts unchecked for the new client.
                _ReadPortTimer.IsEnabled = false;
                this._Client = value;
                buildUI();
            }
        }
        public SfRegister SfRegister
        {
            // Before SfRegister is set this returns the enum's default value, so a grid built
            // earlier shows that register.
            get { return _SfRegister.GetValueOrDefault(); }
            set
            {
                _SfRegister = value;
                buildUI();
            }
        }

        #region Implementation

        private ClientAPI _Client;
        private SfRegister? _SfRegister;
        /// <summary>
        /// Holds the value labels; after buildInputs reverses the list, index i shows bit i of
        /// _InputValue.
        /// </summary>
        private List<Label> _InputBitControls = new List<Label>();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so the tick handler can update labels
        /// directly; it starts disabled and is enabled only through the auto-refresh checkbox.
        /// </summary>
        private DispatcherTimer _ReadPortTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        private const int BitsPerRow = 8;
        /// <summary>
        /// Set to 32 by buildUI; it sizes the grid, the bit numbering and the refreshInputs loop.
        /// </summary>
        private int _PinCount;
        private uint _InputValue;

        public SpecialFunctionControl()
        {
            var grid = new Grid();
            // The constructor only creates the grid empty; buildUI finds it again through Content
            // and fills it.
            this.AddChild(grid);

            _ReadPortTimer.Tick += _ReadPortTimer_Tick;
        }

        private void buildInputs(Grid grid)
        {
            int rowCount = grid.RowDefinitions.Count;
            int pinCount = _PinCount;
            // With 12 rows the value rows are 2, 5, 8 and 11, each directly under a name row built
            // by buildUI.
            for (int row = 2; row < rowCount; row += 3)
            {
                // The header spans the name row and the value row. Because pinCount drops by 8 in
                // the inner loop, the first header reads Inputs 31-24 and the next 23-16.
                var label = new Label
                {
                    Content = $"Inputs\n{pinCount - 1}-{pinCount - 8}",
                    VerticalContentAlignment = VerticalAlignment.Center,
                    BorderThickness = new Thickness(1),
                    BorderBrush = System.Windows.Media.Brushes.Black,
                };
                Grid.SetRow(label, row - 1);
                Grid.SetRowSpan(label, 2);
                grid.Children.Add(label);
                for (int col = 1; col <= BitsPerRow; col++)
                {
                    pinCount--;
                    label = new Label
                    {
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        BorderThickness = new Thickness(1),
                        BorderBrush = System.Windows.Media.Brushes.Black,
                    };
                    Grid.SetColumn(label, col);
                    Grid.SetRow(label, row);
                    grid.Children.Add(label);

                    _InputBitControls.Add(label);
                }
            }
            // Cells were added from bit 31 down to bit 0; reversing puts bit 0 at index 0, which
            // refreshInputs relies on as it walks the mask upward.
            _InputBitControls.Reverse();

            // Rows 3, 6 and 9 are the 12-pixel spacer rows; each gets an empty bordered label
            // across the header column and the eight bit columns.
            for (int row = 3; row < rowCount; row += 3)
            {
                var label = new Label
                {
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    BorderThickness = new Thickness(1),
                    BorderBrush = System.Windows.Media.Brushes.Black,
                };
                Grid.SetColumnSpan(label, BitsPerRow + 1);
                Grid.SetRow(label, row);
                grid.Children.Add(label);
            }

            var img = new Image();
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri("pack://application:,,,/SPICE3Config;component/Resources/Refresh.png");
            bmp.DecodePixelWidth = 16;
            bmp.DecodePixelHeight = 16;
            bmp.EndInit();
            img.Source = bmp;
            var btnReadPort = new Button
            {
                Content = img,
                ToolTip = "Refresh",
                Padding = new Thickness(5),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            btnReadPort.Click += btnReadPort_Click;
            Grid.SetRow(btnReadPort, 0);
            // The button and the checkbox span every row in the two extra columns, so they sit
            // vertically centred beside the whole table.
            Grid.SetRowSpan(btnReadPort, rowCount);
            Grid.SetColumn(btnReadPort, BitsPerRow + 1);
            grid.Children.Add(btnReadPort);

            // The initial check state mirrors the timer, so a rebuild shows auto-refresh
            // correctly.
            var chkAutoRead = new CheckBox
            {
                Content = "Auto-refresh",
                IsChecked = _ReadPortTimer.IsEnabled,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            chkAutoRead.Click += chkAutoRead_Click;
            Grid.SetRow(chkAutoRead, 0);
            Grid.SetRowSpan(chkAutoRead, rowCount);
            Grid.SetColumn(chkAutoRead, BitsPerRow + 2);
            grid.Children.Add(chkAutoRead);
        }

        private void chkAutoRead_Click(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // Auto-refresh switches on only with a connected client; writing the result back
            // unchecks the box when that condition fails.
            _ReadPortTimer.IsEnabled = _Client != null && _Client.Connected && (cb.IsChecked ?? false);
            cb.IsChecked = _ReadPortTimer.IsEnabled;
        }

        private void buildUI()
        {
            // Without a connected client the existing grid is left as it was.
            if (_Client == null || !_Client.Connected) return;
            var grid = this.Content as Grid;
            // BeginInit and EndInit bracket the rebuild; EndInit sits in finally so the pair stays
            // balanced if building or the port read throws.
            grid.BeginInit();
            try
            {
                // The refresh button's handler is detached before its button is discarded.
                foreach (Button button in grid.Children.OfType<Button>())
                    button.Click -= btnReadPort_Click;
                grid.Children.Clear();
                grid.RowDefinitions.Clear();
                grid.ColumnDefinitions.Clear();
                _InputBitControls.Clear();

                _PinCount = 32;
                // Each 8-bit group takes three rows (names, values, spacer). Adding the header row
                // and dropping the spacer after the last group gives 1 + 32*3/8 - 1 = 12.
                var rowCount = 1 + _PinCount * 3 / BitsPerRow - 1;

                for (int row = 0; row < rowCount; row++)
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                // Rows 3, 6 and 9 become fixed 12-pixel gaps between groups.
                for (int row = 3; row < rowCount; row += 3)
                {
                    grid.RowDefinitions[row].Height = new GridLength(12);
                }

                // Column 0 holds the row headers, columns 1-8 the bits, column 9 the refresh
                // button and column 10 the checkbox.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                for (int col = 0; col < BitsPerRow; col++)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                }
                grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 52, Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new Label
                {
                    Content = "Special\nFunctions",
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                grid.Children.Add(label);
                label = new Label
                {
                    Content = "Bit",
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    BorderThickness = new Thickness(1),
                    BorderBrush = System.Windows.Media.Brushes.Black,
                };
                Grid.SetColumn(label, 1);
                Grid.SetColumnSpan(label, BitsPerRow);
                grid.Children.Add(label);

                // bit counts down from 32, so row 1 holds bits 31-24 from left to right, row 4
                // bits 23-16, and so on.
                int bit = _PinCount;
                for (int row = 1; row < rowCount; row += 3)
                {
                    for (int col = 1; col <= BitsPerRow; col++)
                    {
                        bit--;

                        // Bit names come from the OBNELIN.SPICE3 enum named after the register
                        // plus "Bits". A bit with no member gives null and shows "N/A".
                        var n = Enum.GetName(Type.GetType($"OBNELIN.SPICE3.{SfRegister}Bits, OBNELIN.SPICE3"), 1 << bit);
                        int maxLength = 0;
                        if (n != null && n.Length > 5)
                        {
                            // In names longer than five characters, Rise becomes Asserted and Fall
                            // becomes Deasserted. A name such as Limit0_1Rise becomes
                            // Limit0_1Asserted, and the regex below turns that into
                            // UpperLimit0Asserted (_0 would give Lower).
                            n = n.Replace("Rise", "Asserted").Replace("Fall", "Deasserted");
                            if (n.Contains("Limit"))
                            {
                                n = System.Text.RegularExpressions.Regex.Replace(n, @"(Limit\d)_0(.*)", "Lower$1$2");
                                n = System.Text.RegularExpressions.Regex.Replace(n, @"(Limit\d)_1(.*)", "Upper$1$2");
                            }
                        }
                        // Names without an edge word get State appended; a null name stays null
                        // because n?.Contains(...) == false is then false.
                        if (n?.Contains("sserted") == false) n += "State";
                        if (n != null && n.Length > 5)
                        {
                            // Splits before each capital that starts a lowercase run and drops the
                            // empty piece in front. UpperLimit0Asserted becomes Upper, Limit0 and
                            // Asserted, one per line, with maxLength 8.
                            List<string> names = new List<string>(System.Text.RegularExpressions.Regex.Split(n, @"(?=[A-Z](?=[a-z]))"));
                            names.RemoveAll(string.IsNullOrWhiteSpace);
                            maxLength = names.Max(w => w.Length);
                            n = string.Join("\n", names.ToArray());
                        }
                        var sBit = bit.ToString();
                        // Left-padding moves the bit number toward the middle of the widest word.
                        // Bit 12 under that name gives (8 + 2 + 1) / 2 = 5, so "   12"; unnamed
                        // bits keep maxLength 0 and get no padding.
                        var padding = (maxLength + sBit.Length + 1) / 2;
                        label = new Label
                        {
                            Content = $"{sBit.PadLeft(padding)}\n{(n ?? "N/A")}",
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            BorderThickness = new Thickness(1),
                            BorderBrush = System.Windows.Media.Brushes.Black,
                        };
                        Grid.SetColumn(label, col);
                        Grid.SetRow(label, row);
                        grid.Children.Add(label);
                    }
                }

                buildInputs(grid);
                // The port is read straight away so the new value cells are not left blank.
                readAndRefreshInputs();
            }
            finally
            {
                grid.EndInit();
            }
        }

        private void refreshInputs()
        {
            uint bit = 1;
            for (int i = 0; i < _PinCount; i++)
            {
                // Each label shows 1 or 0 for its bit; this needs buildInputs to have created
                // _PinCount labels.
                _InputBitControls[i].Content = (_InputValue & bit) != default ? "1" : "0";
                bit <<= 1;
            }
        }

        private void readAndRefreshInputs()
        {
            // Reads the selected register through the client and then redraws every value label.
            _InputValue = _Client.Sfio.Read(SfRegister);
            refreshInputs();
        }

        private void btnReadPort_Click(object sender, RoutedEventArgs e)
        {
            readAndRefreshInputs();
        }

        private void _ReadPortTimer_Tick(object sender, EventArgs e)
        {
            // Ticks are skipped while the client is disconnected.
            if (!_Client.Connected) return;
            readAndRefreshInputs();
        }

        public void Refresh()
        {
            buildUI();
        }

        #endregion
    }
}
