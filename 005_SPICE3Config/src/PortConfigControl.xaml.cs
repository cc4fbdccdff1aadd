/*
 * Builds a WPF grid editor for one SPICE3 I/O port, with optional I/O-level selection, per-group
 * direction, per-pin polarity and a four-way function mapping per pin, plus a button that writes
 * the result to the card. Setting Client, PortConfig or AdapterSettingsControl rebuilds the whole
 * UI. Client and Refresh first read the current settings from the card. Click handlers write
 * straight into the shared _portConfig, decoding pin and column from each control's Tag. Upload
 * goes either to an enabled adapter board or to the card's GPIO settings, which are then stored.
 * Port should be set before Client, because every read and layout step depends on it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer;

namespace SPICE3Config
{
    /// <summary>
    ///     Configures an I/O port of SPICE3.
    /// </summary>
    public class PortConfigControl : UserControl
    {
        /// <summary>
        ///     If <c>true</c>, the configuration stays editable and adapter boards are programmed in factory mode.
        /// </summary>
        internal bool FactoryMode;

        /// <summary>
        ///     Radio buttons for selecting the I/O level.
        /// </summary>
        private readonly List<RadioButton> _levelControls = new List<RadioButton>();

        /// <summary>
        ///     Radio buttons for selecting the polarity of each pin.
        /// </summary>
        private readonly List<RadioButton> _polarityControls = new List<RadioButton>();

        /// <summary>
        ///     Radio buttons for selecting the direction of each pin group.
        /// </summary>
        private readonly List<RadioButton> _directionControls = new List<RadioButton>();

        /// <summary>
        ///     Toggle buttons for selecting the function of each pin.
        /// </summary>
        private readonly List<ToggleButton> _functionControls = new List<ToggleButton>();

        /// <summary>
        ///     Button for uploading the configuration to the card.
        /// </summary>
        private readonly Button _btnUploadToCard = new Button();

        /// <summary>
        ///     Handle to the SPICE3-API client library.
        /// </summary>
        private ClientAPI _client;

        /// <summary>
        ///     The edited port configuration.
        /// </summary>
        private PortConfig _portConfig;

        /// <summary>
        ///     Configures the behaviour of each pin of an I/O group.
        /// </summary>
        private AdapterSettingsControl _adapterSettingsControl;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PortConfigControl" />.
        /// </summary>
        public PortConfigControl()
        {
            // Default settings
            Content = new StackPanel();
            // Content starts as a StackPanel so that CleanupUI finds a panel on the first rebuild.
            // The empty PortConfig lets the UI be built before any card data is read.
            _portConfig = new PortConfig();
        }

        /// <summary>
        ///     Checks if the connection to the SPICE3 is alive.
        /// </summary>
        private bool IsConnected => _client != null && _client.Connected;

        /// <summary>
        ///     Gets or sets the SPICE3-API client library.
        /// </summary>
        public ClientAPI Client
        {
            // The setter loads functions, polarities, directions and, where supported, the I/O
            // level from the card for the current Port. It then rebuilds, so Port must already be
            // set. When there is no connection, the existing PortConfig is kept and only redrawn.
            get => _client;
            set
            {
                _client = value;
                if (IsConnected)
                {
                    PortConfig.Functions = _client.Gpio.GetFunctions(Port);
                    PortConfig.Polarities = _client.Gpio.GetPolarities(Port);
                    PortConfig.Directions = _client.Gpio.GetDirections(Port);
                    // The I/O level is read only for ports that support it. Other ports keep
                    // whatever IOLevel the config already holds.
                    if (PortConfig.SupportsIOLevel(Port)) PortConfig.IOLevel = _client.Gpio.GetIOLevel(Port);
                }

                BuildUI();
            }
        }

        /// <summary>
        ///     Configures the behaviour of each pin of an I/O group.
        /// </summary>
        internal AdapterSettingsControl AdapterSettingsControl
        {
            get => _adapterSettingsControl;
            set
            {
                // A rebuild is needed because the read-only decision in BuildUI compares this
                // control's adapter VendorID with the one read from the card.
                _adapterSettingsControl = value;
                BuildUI();
            }
        }

        /// <summary>
        ///     Gets or sets the configured I/O port.
        /// </summary>
        public IOPort Port { get; set; }

        /// <summary>
        ///     Gets or sets the port configuration.
        /// </summary>
        public PortConfig PortConfig
        {
            get => _portConfig;
            set
            {
                // The new object becomes the target of every click handler after the rebuild.
                // Edits are made in place on it rather than on a copy.
                _portConfig = value;
                BuildUI();
            }
        }

        /// <summary>
        /// Only the visibility of the shared upload button changes. The same button object is
        /// reused by every rebuild, so the setting survives BuildUI.
        /// </summary>
        public bool ShowUploadToCard
        {
            get => _btnUploadToCard.Visibility == Visibility.Visible;
            set => _btnUploadToCard.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        ///     Cleans up the existing UI.
        /// </summary>
        private void CleanupUI()
        {
            // Handlers are detached before the lists are cleared, so the old controls stop writing
            // into _portConfig. Each rebuild creates fresh controls and attaches new handlers.
            foreach (var control in _levelControls) control.Click -= RadIOLevel_Click;
            _levelControls.Clear();

            foreach (var control in _directionControls)
                control.Click -= RadDirection_Click;
            _directionControls.Clear();

            foreach (var control in _polarityControls) control.Click -= RadPolarity_Click;
            _polarityControls.Clear();

            foreach (var control in _functionControls) control.Click -= BtnMux_Click;
            _functionControls.Clear();

            // Clearing the old panel also detaches the reused _btnUploadToCard from its parent,
            // which WPF requires before the button can be added to the new panel. Removing its
            // Click handler here keeps BuildUploadToCard, which adds the handler on every build,
            // from stacking duplicates.
            if (Content is StackPanel panel)
            {
                foreach (var buttonBase in panel.Children.OfType<ButtonBase>())
                    buttonBase.Click -= btnUploadToCard_Click;
                panel.Children.Clear();
            }
        }

        /// <summary>
        ///     Creates a new UI for the port matrix.
        /// </summary>
        private void BuildUI()
        {
            // Old controls are unhooked first. The new panel is assigned to Content in the finally
            // block, so even a failed build replaces the old content.
            CleanupUI();
            var parent = new StackPanel();
            parent.BeginInit();
            try
            {
                // check if an adapter board is connected
                var isReadOnly = false;
                // The UI becomes read-only only when a connected adapter is valid, the vendor ID
                // read from it equals a non-null VendorID from the adapter settings, and factory
                // mode is off.
                if (IsConnected && _client.AdapterBoard.Valid(Port))
                {
                    var readVendorID = AdapterProgrammer.GetObnelinVendorID(_client);
                    var configVendorID = _adapterSettingsControl?.AdapterConfig?.VendorID;
                    isReadOnly = readVendorID == configVendorID && configVendorID != null && !FactoryMode;
                }

                var grid = new Grid();
                grid.BeginInit();
                // Example: a port with an I/O level and 8 pins gives 2 + 2 + 8 = 12 rows. Row 0
                // holds the level selection, row 1 stays empty, rows 2–3 hold the headers and rows
                // 4–11 hold the pins.
                var rowCount = (PortConfig.SupportsIOLevel(Port) ? 2 : 0)
                               + 2                       // Label + Direction row
                               + PortConfig.GetPinCount(Port); // number of pins

                for (var i = 0; i < rowCount; i++)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Row 1 holds nothing, so without a minimum height the auto-sized spacer under the
                // level selection would collapse.
                if (PortConfig.SupportsIOLevel(Port))
                    grid.RowDefinitions[1].MinHeight = 16; // Set default height for empty row
                // Gives the second-to-last row a 16-unit minimum height.
                grid.RowDefinitions[rowCount - 2].MinHeight = 16; // Set default height for empty row

                // Example: a port with in/out support gets 2 + 2 + 4 + 1 = 9 columns. Without it,
                // it gets 7 and polarity starts at column 0.
                var columnCount = (PortConfig.SupportsInOut(Port) ? 2 : 0)
                                  + 2 // Port polarity
                                  + 4 // Multiplexing
                                  + 1; // Pin column

                // The counter runs from columnCount-1 down to 0, so only the last column added,
                // the pin-number column, gets MinWidth 25. The others get 50.
                for (var i = columnCount; --i >= 0;)
                    grid.ColumnDefinitions.Add(
                        new ColumnDefinition { Width = GridLength.Auto, MinWidth = i > 0 ? 50 : 25 });

                // The flag gives a left border only to the leftmost block: the level selection,
                // then directions or, when directions are absent, polarity. It is cleared once a
                // block has used it.
                var border = true;
                var row = 0;
                if (PortConfig.SupportsIOLevel(Port))
                {
                    // The level selection takes row 0. The following row is left empty as a
                    // spacer, which is why the row offset advances by 2.
                    BuildLevelSelection(grid, row, isReadOnly, border);
                    row += 2;
                }

                var col = 0;
                if (PortConfig.SupportsInOut(Port))
                {
                    BuildDirections(grid, row, col, isReadOnly, border);
                    col += 2;
                    border = false;
                }

                BuildPolarity(grid, row, col, isReadOnly, border);
                border = false;
                col += 2;
                // The mapping block starts after the two polarity columns and spans four function
                // columns. The pin-number column comes last.
                BuildMux(grid, row, col, isReadOnly, border);
                col += 4;
                BuildPin(grid, row, col, border);

                grid.EndInit();

                parent.Children.Add(grid);
                // Only the grid is built inside BeginInit/EndInit. The upload button is added to
                // the parent after it.
                BuildUploadToCard(parent, isReadOnly);
            }
            finally
            {
                parent.EndInit();
                Content = parent;
            }
        }

        /// <summary>
        ///     Builds the UI for selecting the port level.
        /// </summary>
        private void BuildLevelSelection(Grid grid, int rowOffset, bool isReadOnly, bool first = false)
        {
            const int Top = 1;
            const int Bottom = 1;
            // Left is variable because only the label, the leftmost cell, may draw a left border.
            // It is zeroed before the radio panel's border is built.
            var Left = first ? 1 : 0;
            const int Right = 1;

            // label for the level selection
            var label = new Label
            {
                Content = "IO Port Level",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, Top, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Left = 0;
            Grid.SetRow(label, rowOffset);
            // The label spans columns 0–1 and the radio panel spans columns 2–5, no matter whether
            // the directions block exists.
            Grid.SetColumnSpan(label, 2);
            grid.Children.Add(label);

            // radio buttons for the levels
            var levelPanel = new StackPanel { Orientation = Orientation.Horizontal };
            // One radio button is created for each level the port supports. A level that IOLevel
            // doesn't match leaves all buttons unchecked.
            foreach (IOVoltage level in PortConfig.GetSupportedIOLevels(Port))
            {
                // GroupName includes Port and FactoryMode, so radio buttons of controls for other
                // ports, or in the other mode, in the same window don't join this group.
                var radIO = new RadioButton
                {
                    Content = ToLevelString(level),
                    GroupName = $"{Port}-level{FactoryMode}",
                    Tag = level,
                    IsChecked = _portConfig.IOLevel == level,
                    Margin = new Thickness(5, 0, 5, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                radIO.Click += RadIOLevel_Click;
                // Read-only buttons are disabled and take the grid's background, but they keep
                // their click handler.
                if (isReadOnly)
                {
                    radIO.Background = grid.Background;
                    radIO.IsEnabled = false;
                }
                else
                {
                    radIO.IsEnabled = true;
                }

                _levelControls.Add(radIO);
                levelPanel.Children.Add(radIO);
            }

            var border = new Border
                { Child = levelPanel, BorderThickness = new Thickness(Left, Top, Right, Bottom), BorderBrush = Brushes.Black };
            Grid.SetRow(border, rowOffset);
            Grid.SetColumn(border, 2);
            Grid.SetColumnSpan(border, 4);
            grid.Children.Add(border);
        }

        private void RadIOLevel_Click(object sender, RoutedEventArgs e)
        {
            var radio = (RadioButton)sender;
            // Tag holds the IOVoltage value itself, so no decoding is needed.
            _portConfig.IOLevel = (IOVoltage)radio.Tag;
        }

        private string ToLevelString(IOVoltage level)
        {
            // Levels without a fixed text fall back to the enum value's own name.
            switch (level)
            {
                case IOVoltage.Disable:
                    return "Disable";
                
                case IOVoltage.Voltage3v3:
                    return "3.3V";

                case IOVoltage.Voltage5v0:
                    return "5.0V";
                
                default:
                    return $"{level}";
            }
        }

        /// <summary>
        ///     Builds the UI for selecting the direction of each pin.
        /// </summary>
        private void BuildDirections(Grid grid, int rowOffset, int columnOffset, bool isReadOnly, bool first = false)
        {
            var Top = 1;
            const int Bottom = 1;
            var Left = first ? 1 : 0;
            const int Right = 1;

            // label to for the group description
            var label = new Label
            {
                Content = "Directions",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, Top, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset);
            Grid.SetColumnSpan(label, 2);
            grid.Children.Add(label);

            // Rows are taken in this order: group title, then the Input/Output header row, then
            // the direction cells.
            rowOffset++;
            Top = 0;

            label = new Label
            {
                Content = "Input",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, 0, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset);
            grid.Children.Add(label);

            label = new Label
            {
                Content = "Output",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0, 0, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset + 1);
            grid.Children.Add(label);

            rowOffset++;

            // radio buttons for the directions
            for (var i = 0; i < _portConfig.Directions.Length; i++)
            for (var j = 0; j < 2; j++)
            {
                // In the leftmost block only the Input column draws a left border.
                if (first) Left = j == 0 ? 1 : 0;
                // Tag packs column and group as 256*j + i. Example: Output (j=1) for group 2 gives
                // 258, which the handler splits into 258>>8 = 1 and 258&0xff = 2. An index stays
                // recoverable only while it is below 256.
                var radDir = new RadioButton
                {
                    GroupName = $"{Port}-Dir{i}{FactoryMode}",
                    Tag = 256 * j + i,
                    IsChecked = j == 0
                        ? _portConfig.Directions[i] == IODirection.Input
                        : _portConfig.Directions[i] == IODirection.Output,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                radDir.Click += RadDirection_Click;
                if (isReadOnly)
                {
                    radDir.Background = grid.Background;
                    radDir.IsEnabled = false;
                }
                else
                {
                    radDir.IsEnabled = true;
                }

                _directionControls.Add(radDir);
                var border = new Border
                    { Child = radDir, BorderThickness = new Thickness(Left, Top, Right, Bottom), BorderBrush = Brushes.Black };
                // Each direction cell spans all rows of its group. Example: with 4 pins per group,
                // group 1 starts 4 rows below the first pin row and covers 4 rows.
                Grid.SetRow(border, rowOffset + i * PortConfig.GetPinsPerGroup(Port));
                Grid.SetRowSpan(border, PortConfig.GetPinsPerGroup(Port));
                Grid.SetColumn(border, columnOffset + j);
                grid.Children.Add(border);
            }
        }

        private void RadDirection_Click(object sender, RoutedEventArgs e)
        {
            var value = (int)((RadioButton)sender).Tag;
            // The column number 0 or 1 from the Tag is cast directly to IODirection. Column 0 was
            // built as the Input column.
            var dir = (IODirection)((value >> 8) == 0 ? 0 : 1);
            var id = value & 0xff;

            _portConfig.Directions[id] = dir;
            // The mapping labels depend on each group's direction, so they are refreshed right
            // after the change. The selection stays as it is.
            RefreshMuxLabel();
        }

        /// <summary>
        ///     Builds the column with the pin numbers.
        /// </summary>
        private void BuildPin(Grid grid, int rowOffset, int columnOffset, bool first = false)
        {
            var Top = 1;
            const int Bottom = 1;
            var Left = first ? 1 : 0;
            const int Right = 1;

            // The top cell of the pin column draws only a bottom line, closing the header area
            // above the pin numbers.
            var border = new Border { BorderThickness = new Thickness(0, 0, 0, Bottom), BorderBrush = Brushes.Black };
            Grid.SetRow(border, rowOffset);
            Grid.SetColumn(border, columnOffset);
            grid.Children.Add(border);

            rowOffset++;
            Top = 0;

            // label to for the group description
            var label = new Label
            {
                Content = $"{PortConfig.PinPrefix[Port]}.n",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, Top, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset);
            grid.Children.Add(label);

            rowOffset++;

            // pin numbers
            if (_portConfig.Polarities != null)
                for (var i = 0; i < PortConfig.GetPinCount(Port); i++)
                {
                    label = new Label
                    {
                        Content = $"{i}",
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    border = new Border
                        { Child = label, BorderThickness = new Thickness(Left, Top, Right, Bottom), BorderBrush = Brushes.Black };
                    Grid.SetRow(border, rowOffset + i);
                    Grid.SetColumn(border, columnOffset);
                    grid.Children.Add(border);
                }
        }

        /// <summary>
        ///     Builds the UI for selecting the polarity of each pin.
        /// </summary>
        private void BuildPolarity(Grid grid, int rowOffset, int columnOffset, bool isReadOnly, bool first = false)
        {
            const int Top = 1;
            const int Bottom = 1;
            var Left = first ? 1 : 0;
            const int Right = 1;
            Label label;

            // label for the group description
            label = new Label
            {
                Content = "Polarity",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, Top, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset);
            Grid.SetColumnSpan(label, 2);
            grid.Children.Add(label);

            rowOffset++;

            // Polarity headers
            label = new Label
            {
                Content = "High-Active",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, 0, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset);
            grid.Children.Add(label);

            label = new Label
            {
                Content = "Low-Active",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(Left, 0, Right, Bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset + 1);
            grid.Children.Add(label);

            rowOffset++;

            // With null Polarities no polarity rows are built. Otherwise one row is built per
            // entry, starting two rows below the title.
            if (_portConfig.Polarities != null)
                for (var i = 0; i < _portConfig.Polarities.Length; i++)
                for (var j = 0; j < 2; j++)
                {
                    var radPol = new RadioButton
                    {
                        GroupName = $"{Port}-Pol{i}{FactoryMode}",
                        Tag = 256 * j + i,
                        IsChecked = j == 0
                            ? _portConfig.Polarities[i] == Polarity.ActiveHigh
                            : _portConfig.Polarities[i] == Polarity.ActiveLow,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    radPol.Click += RadPolarity_Click;
                    if (isReadOnly)
                    {
                        radPol.Background = grid.Background;
                        radPol.IsEnabled = false;
                    }
                    else
                    {
                        radPol.IsEnabled = true;
                    }

                    _polarityControls.Add(radPol);
                    var border = new Border
                        { Child = radPol, BorderThickness = new Thickness(Left, 0, Right, Bottom), BorderBrush = Brushes.Black };
                    Grid.SetRow(border, rowOffset + i);
                    Grid.SetColumn(border, columnOffset + j);
                    grid.Children.Add(border);
                }
        }

        private void RadPolarity_Click(object sender, RoutedEventArgs e)
        {
            var value = (int)((RadioButton)sender).Tag;
            // Any non-zero column, here only the Low-Active column, yields 1. Column 0 yields 0.
            // That number is cast to Polarity.
            var active = (value >> 8) != 0;
            var id = value & 0xff;

            _portConfig.Polarities[id] = (Polarity)(active ? 1 : 0);
        }

        /// <summary>
        ///     Builds the multiplexer-configuration UI.
        /// </summary>
        private void BuildMux(Grid grid, int rowOffset, int columnOffset, bool isReadOnly, bool first = false,
            bool last = false)
        {
            const int top = 1;
            var bottom = 1;
            var left = first ? 1 : 0;
            var right = 1;
            Label label;
            Border border;

            // label for the group description
            label = new Label
            {
                Content = "Mapping",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(left, top, right, bottom),
                BorderBrush = Brushes.Black
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, columnOffset);
            Grid.SetColumnSpan(label, 4);
            grid.Children.Add(label);

            // Function headers
            for (var i = 0; i < 4; i++)
            {
                label = new Label
                {
                    Content = i.ToString(),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    BorderThickness = new Thickness(left, 0, right, bottom),
                    BorderBrush = Brushes.Black
                };

                Grid.SetRow(label, rowOffset + 1);
                Grid.SetColumn(label, columnOffset + i);
                grid.Children.Add(label);
            }

            var pins = PortConfig.GetPinCount(Port);

            for (var i = 0; i < pins; i++)
            {
                // Only the last pin row draws a bottom border. Inside the block, cells draw only
                // bottom and right edges.
                bottom = i == pins - 1 ? 1 : 0;
                for (var j = 0; j < 4; j++)
                {
                    // Only the fourth function column draws a right edge, so the block is outlined
                    // without double lines.
                    right = j == 3 ? 1 : 0;
                    var btnFun = new ToggleButton
                    {
                        Content = "?",
                        Tag = 256 * j + i,
                        IsChecked = false,
                        Width = 94,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        Margin = new Thickness(0)
                    };
                    btnFun.Click += BtnMux_Click;
                    // Read-only buttons stop taking mouse input but stay enabled. Their checked
                    // state then stays visible, and RefreshMuxSelection sets their text color
                    // instead.
                    if (isReadOnly)
                        btnFun.IsHitTestVisible = false;
                    else
                        btnFun.IsHitTestVisible = true;
                    _functionControls.Add(btnFun);
                    border = new Border
                    {
                        Child = btnFun,
                        BorderThickness = new Thickness(0, 0, right, bottom),
                        BorderBrush = Brushes.Black
                    };
                    Grid.SetRow(border, rowOffset + i + 2);
                    Grid.SetColumn(border, columnOffset + j);
                    grid.Children.Add(border);
                }
            }

            // Labels and checked states are applied only after all toggle buttons exist, because
            // both refresh methods walk _functionControls.
            RefreshMuxLabel();
            RefreshMuxSelection();
        }

        private void RefreshMuxLabel()
        {
            foreach (var btnFun in _functionControls)
            {
                var value = (int)btnFun.Tag;
                var fun = value >> 8;
                var id = value & 0xff;
                // A pin's group is its index divided by pins per group. Example: with 4 pins per
                // group, pin 6 belongs to group 1.
                var group = id / PortConfig.GetPinsPerGroup(Port);
                var inLabels = PortConfig.GetInputLabels(Port);
                var outLabels = PortConfig.GetOutputLabels(Port);
                // An Output group takes its text from the output label table and any other
                // direction from the input table. A group without a direction entry shows "?".
                var label = _portConfig.Directions.Length > group
                    ? _portConfig.Directions[group] == IODirection.Output ? outLabels[id][fun] : inLabels[id][fun]
                    : "?";
                // An empty or whitespace label is shown as "Reserved".
                if (string.IsNullOrWhiteSpace(label)) label = "Reserved";
                btnFun.Content = label;
            }
        }

        private void RefreshMuxSelection()
        {
            foreach (var btnFun in _functionControls)
            {
                var value = (int)btnFun.Tag;
                var fun = value >> 8;
                var id = value & 0xff;
                // For each pin, only the button whose column equals that pin's function index is
                // checked. A pin beyond the Functions array gets no checked button.
                var isChecked = _portConfig.Functions.Length > id && _portConfig.Functions[id] == fun;
                btnFun.IsChecked = isChecked;
                // Read-only buttons show their state by text color: dark for the selected function
                // and light for the others.
                if (!btnFun.IsHitTestVisible)
                    btnFun.Foreground = isChecked ? Brushes.DarkSlateGray : Brushes.LightSlateGray;
            }
        }

        private void BtnMux_Click(object sender, RoutedEventArgs e)
        {
            var value = (int)((ToggleButton)sender).Tag;
            var fun = value >> 8;
            var id = value & 0xff;

            // The function index is stored first. Refreshing then rechecks all buttons, so the
            // four toggle buttons of a pin behave as one exclusive choice, and clicking an already
            // selected button leaves it checked.
            _portConfig.Functions[id] = fun;
            RefreshMuxSelection();
        }

        private void BuildUploadToCard(StackPanel stackPanel, bool isReadOnly)
        {
            _btnUploadToCard.Content = "Upload to card";
            _btnUploadToCard.Click += btnUploadToCard_Click;
            _btnUploadToCard.Margin = new Thickness(0, 10, 0, 0);
            _btnUploadToCard.HorizontalAlignment = HorizontalAlignment.Left;
            stackPanel.Children.Add(_btnUploadToCard);

            // The button starts disabled and is enabled only when the panel is editable and a card
            // is connected. On auto-configuring adapter ports it is enabled only in factory mode
            // or for adapters that are not from Obnelin.
            _btnUploadToCard.IsEnabled = false;
            if (!isReadOnly && IsConnected)
            {
                if (Port == IOPort.AdapterA || Port == IOPort.AdapterB)
                {
                    if (_client.AdapterBoard.SupportsAutoConfiguration(Port))
                    {
                        _btnUploadToCard.IsEnabled = FactoryMode ||
                                                     !AdapterProgrammer.IsObnelinAdapter(_client, Port);
                        return;
                    }
                }

                // non-readonly state is used for the factory GPIO configuration
                _btnUploadToCard.IsEnabled = true;
            }
        }

        private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
        {
            // Always uploads the control's current PortConfig, the same object the click handlers
            // edit.
            UploadToCard(PortConfig);
        }

        /// <summary>
        /// Uses _client without a connection check. On the button path it is only reachable while
        /// connected, because the button is enabled only then.
        /// </summary>
        public void UploadToCard(PortConfig portConfig)
        {
            var adapter = _client.AdapterBoard.Enabled(Port);

            if (adapter)
            {
                // Without an adapter settings control, a default AdapterBoardConfig is used, and
                // only its Port and Config are filled below.
                var adapterConfig = AdapterSettingsControl == null
                    ? new AdapterBoardConfig()
                    : AdapterSettingsControl.AdapterConfig;
                // Outside factory mode, a Obnelin adapter is never written here; the call returns
                // without action.
                if (FactoryMode || !AdapterProgrammer.IsObnelinAdapter(_client, Port))
                {
                    // A new PortConfig receives the direction, function, polarity and level
                    // values, and it is sent as the adapter config's Config.
                    var config = new PortConfig();
                    config.Directions = portConfig.Directions;
                    config.Functions = portConfig.Functions;
                    config.Polarities = portConfig.Polarities;
                    config.IOLevel = portConfig.IOLevel;
                    adapterConfig.Port = Port;
                    adapterConfig.Config = config;
                    // Factory mode writes through the adapter programmer. Otherwise the client's
                    // adapter-board API is used.
                    if (FactoryMode)
                        AdapterProgrammer.SetAdapterBoardConfig(_client, Port, adapterConfig);
                    else
                        _client.AdapterBoard.SetConfig(Port, adapterConfig);
                }
            }
            else
            {
                // Level and directions are written only for ports that support them. Polarities
                // and functions are always written, and StoreConfig runs last, after all values
                // are set.
                if (PortConfig.SupportsIOLevel(Port)) _client.Gpio.SetIOLevel(Port, portConfig.IOLevel);
                if (PortConfig.SupportsInOut(Port)) _client.Gpio.SetDirections(Port, portConfig.Directions);
                _client.Gpio.SetPolarities(Port, portConfig.Polarities);
                _client.Gpio.SetFunctions(Port, portConfig.Functions);
                _client.Gpio.StoreConfig();
            }
        }


        /// <summary>
        /// reloads the port configuration from the card and rebuilds the UI
        /// </summary>
        public void Refresh()
        {
            // Reads the same values, in the same order, as the Client setter. Without a connection
            // it only rebuilds from the existing config, which drops any controls created for the
            // old state.
            if (IsConnected)
            {
                PortConfig.Functions = _client.Gpio.GetFunctions(Port);
                PortConfig.Polarities = _client.Gpio.GetPolarities(Port);
                PortConfig.Directions = _client.Gpio.GetDirections(Port);
                if (PortConfig.SupportsIOLevel(Port)) PortConfig.IOLevel = _client.Gpio.GetIOLevel(Port);
            }

            BuildUI();
        }
    }
}
