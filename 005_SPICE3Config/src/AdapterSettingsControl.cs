/*
 * A WPF panel that shows and edits the adapter-board configuration of one IOPort on a connected
 * card. Setting Client, AdapterConfig or calling Refresh rebuilds the whole grid through BuildUI,
 * which lays out a status row and an optional enable checkbox, then hands off to
 * BuildAdapterConfig for the name combo box and the numeric fields. Checkbox and name changes go
 * straight to the client and then rebuild. Text-field edits are parsed into _adapterConfig
 * whenever a box's keyboard focus changes. Port must be set before Client, and PortConfigControl
 * before any name change or connected Refresh, because those paths read them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer;

namespace SPICE3Config
{
    class AdapterSettingsControl : UserControl
    {
        IOPort _port;
        ClientAPI _client = null;
        /// <summary>
        /// Starts as an empty config rather than null, so the numeric fields show values even
        /// before a client is assigned.
        /// </summary>
        AdapterBoardConfig _adapterConfig = new AdapterBoardConfig();
        /// <summary>
        /// In factory mode, fields are never locked, the status colours are swapped and a vendor-ID
        /// button is added.
        /// </summary>
        internal bool factoryMode;

        internal PortConfigControl PortConfigControl { get; set; }

        bool IsConnected { get => (_client != null) && _client.Connected; }
        /// <summary>
        /// Reads the card's config only when connected and the port is valid. In that case the
        /// AdapterConfig setter already rebuilds the UI, so BuildUI runs twice.
        /// </summary>
        public ClientAPI Client { get => _client; set {
                _client = value;
                if (IsConnected) {
                    if (_client.AdapterBoard.Valid(Port)) {
                        AdapterConfig = _client.AdapterBoard.GetConfig(Port);
                    }
                }
                BuildUI();
            }
        }
        public IOPort Port { get => _port; set => _port = value; }
        public AdapterBoardConfig AdapterConfig { get => _adapterConfig; set { _adapterConfig = value; BuildUI(); } }
        
        /// <summary>
        /// An empty Grid is set here so that CleanupUI always finds a Grid to clear on the first
        /// build.
        /// </summary>
        public AdapterSettingsControl() {
            Content = new Grid();
        }
    
        void CleanupUI() {
            var g = Content as Grid;
            if (g != null) {
                g.Children.Clear();
            }
        }

        /// <summary>
        /// Builds a fresh Grid on every call instead of editing the old one. The finally block
        /// assigns it to Content even if a step throws, leaving a partly filled grid rather than
        /// the previous one.
        /// </summary>
        void BuildUI() {
            CleanupUI();
            Grid grid = new Grid();
            grid.BeginInit();
            try {
                grid.Children.Clear();
                int row = 0,
                    column = 0;
                // Fields are locked when the config's vendor ID matches the one AdapterProgrammer
                // reports and factory mode is off, or when the adapter is not enabled.
                bool isLockedAdapterConfig = false;
                Label label = new Label() {
                    Content = "Not connected to card.",
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Foreground = Brushes.Blue,
                    BorderThickness = new Thickness(1,1,1,1),
                    BorderBrush = Brushes.Black
                };
                // Eight rows: status, enable, config version, name, card ID, vendor ID, board
                // version and FPGA version. An auto-configuring adapter has no enable row, so it
                // gets seven.
                int defaultRows = 8;
                bool supportsAcS = false;
                if (IsConnected && _adapterConfig != null) {
                    supportsAcS = _client.AdapterBoard.SupportsAutoConfiguration(_port);
                    if (supportsAcS) {
                        defaultRows--;
                        label.Content = string.Format("Found an auto-configured adapter on {0}",_port);
                        label.Foreground = factoryMode ? Brushes.Green : Brushes.Red;
                        if (AdapterProgrammer.GetObnelinVendorID(_client) == _adapterConfig.VendorID) {
                            isLockedAdapterConfig = !factoryMode;
                        }
                    } else {
                        // This branch covers adapters without auto-configuration. Only an adapter
                        // that is both enabled and valid counts as user-selected. Otherwise the
                        // port is reported as having no adapter.
                        if (_client.AdapterBoard.Enabled(_port) && _client.AdapterBoard.Valid(_port)) {
                            label.Content = string.Format("Adapter selected by user. Adapter status on {0} is unknown.",_port);
                            label.Foreground = factoryMode ? Brushes.Green : Brushes.Red;
                            if (AdapterProgrammer.GetObnelinVendorID(_client) == _adapterConfig.VendorID) {
                                isLockedAdapterConfig = !factoryMode;
                            }
                        } else {
                            label.Content = string.Format("No adapter enabled on {0}",_port);
                            label.Foreground = factoryMode ? Brushes.Red : Brushes.Green;
                        }
                    }
                }
                for (int i=0 ; i < defaultRows; i++) {
                    grid.RowDefinitions.Add(new RowDefinition () { Height = GridLength.Auto });
                }
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width=GridLength.Auto, MinWidth=100 });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
                // The last column takes the remaining width as a star column.
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(100, GridUnitType.Star), MinWidth=100 });
                // Top row
                Grid.SetRow(label, row);
                Grid.SetColumn(label, column);
                // The status text spans the label, value and hint columns.
                Grid.SetColumnSpan(label, 3);
                grid.Children.Add(label);
                // The enable checkbox is offered only when the adapter cannot auto-configure.
                if (!supportsAcS) {
                    row++; column = 0;
                    label = new Label() { Content = "Enable" };
                    Grid.SetRow(label, row);
                    Grid.SetColumn(label, column);
                    grid.Children.Add(label);
                    column++;
                    bool enabled = IsConnected && _client.AdapterBoard.Enabled(_port);
                    var cb = new CheckBox() { IsChecked = enabled, Margin=new Thickness(0,5,0,0) };
                    cb.Checked += EnableAdapter_Checked;
                    cb.Unchecked += EnableAdapter_Checked;
                    Grid.SetRow(cb, row);
                    Grid.SetColumn(cb, column);
                    grid.Children.Add(cb);
                    
                    // A disabled adapter always locks the fields, whatever the vendor ID.
                    isLockedAdapterConfig = isLockedAdapterConfig || !enabled;
                }

                row++;
                BuildAdapterConfig(grid, row, isLockedAdapterConfig);
            }
            finally {
                grid.EndInit();
                Content = grid;
            }
        }

        /// <summary>
        /// Serves both Checked and Unchecked. When not connected, nothing is sent, and the rebuild
        /// shows the box unchecked again because `enabled` is then false.
        /// </summary>
        void EnableAdapter_Checked(object sender, RoutedEventArgs e) {
            CheckBox cb = sender as CheckBox;
            if (IsConnected) {
                _client.AdapterBoard.Enable(_port, cb.IsChecked.Value);
            }
            BuildUI();
        }

        /// <summary>
        /// Each row puts its caption in column 0 and its value in column 1. gridColumn is stepped
        /// forward and back so the next row starts again at column 0.
        /// </summary>
        void BuildAdapterConfig(Grid grid, int rowOffset, bool isLocked) {
            int gridColumn = 0;
            Label label = new Label() {
                Content = "Config Version"
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, gridColumn);
            grid.Children.Add(label);

            gridColumn++;
            label = new Label() {
                Content = string.Format("{0}",_adapterConfig?.ConfigVersion)
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, gridColumn);
            grid.Children.Add(label);
            gridColumn--;


            //Name
            rowOffset++;
            label = new Label() {
                Content = "Adapter Name"
            };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, gridColumn);
            grid.Children.Add(label);

            gridColumn++;
            // When not connected the list stays empty and the current name is an empty string, so
            // nothing is selected.
            List<string> names = new List<string>();
            string currentName = "";
            bool acS = false;
            bool enabled = false;
            if (IsConnected) {
                acS = _client.AdapterBoard.SupportsAutoConfiguration(_port);
                enabled = _client.AdapterBoard.Enabled(_port);
                names = _client.AdapterBoard.GetAvailableAdapterBoardNames(_port);
                currentName = _client.AdapterBoard.GetCurrentAdapterBoardName(_port);
                // The reported name may be "Unknown", which is not in the available list. Adding
                // it lets SelectedItem match.
                if (currentName == "Unknown") {
                    names.Add("Unknown");
                }
            }
            var cbNames = new ComboBox();
            cbNames.ItemsSource = names;
            cbNames.SelectedItem = currentName;
            // Editable only while connected, and then if unlocked, or if the adapter is enabled
            // without auto-configuration, or in factory mode. Example: not in factory mode,
            // auto-configured, vendor ID matching gives locked, acS true, so the box is disabled.
            cbNames.IsEnabled = ((!isLocked || (enabled&&!acS) || factoryMode) && IsConnected);
            // The handler is attached after SelectedItem is set, so the initial selection does not
            // trigger a write to the card.
            cbNames.SelectionChanged += CbAdapterNames_SelectionChanged;
            Grid.SetRow(cbNames, rowOffset);
            Grid.SetColumn(cbNames, gridColumn);
            grid.Children.Add(cbNames);
            
            gridColumn++;
            // An empty label still fills the hint cell when the combo box is disabled.
            if (cbNames.IsEnabled) {
                label = new Label() {
                    Content = "Select only a connected adapter!"
                };
            }
            else {
                label = new Label();
            }
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, gridColumn);
            grid.Children.Add(label);
            gridColumn--;

            // Card ID
            rowOffset++;
            AddAdapterConfigItem(grid, rowOffset, "Card ID", _adapterConfig?.CardID, isLocked, TbCardId_FocusChanged);

            // Vendor ID
            rowOffset++;
            AddAdapterConfigItem(grid, rowOffset, "Vendor ID", _adapterConfig?.VendorID, isLocked, TbVendorId_FocusChanged);
            // The factory-only button sits in column 2, next to the vendor-ID box.
            if (factoryMode) {
                var btnObnelin = new Button() {
                    Content = "OBNELIN",
                    IsEnabled = true,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                btnObnelin.Click += BtnObnelinID_Click;
                Grid.SetRow(btnObnelin, rowOffset);
                Grid.SetColumn(btnObnelin, 2);
                grid.Children.Add(btnObnelin);
            }

            // Board Version
            rowOffset++;
            AddAdapterConfigItem(grid, rowOffset, "Board Version", _adapterConfig?.BoardVersion, isLocked, TbBoardVersion_FocusChanged);

            // FPGA Version
            rowOffset++;
            AddAdapterConfigItem(grid, rowOffset, "FPGA Version", _adapterConfig?.FpgaVersion, isLocked, TbFpgaVersion_FocusChanged);

            rowOffset++;
        }

        /// <summary>
        /// In factory mode or without auto-configuration, the name is written through
        /// AdapterProgrammer; otherwise through the client's SetConfigByName. The config is then
        /// read back, which rebuilds the grid and discards this combo box.
        /// </summary>
        void CbAdapterNames_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            var cb = (ComboBox)sender;
            if (IsConnected) {
                var supportsAC = _client.AdapterBoard.SupportsAutoConfiguration(_port);
                if (factoryMode || !supportsAC) {
                    AdapterProgrammer.SetAdapterBoardConfigByName(_client, _port, (string)cb.SelectedItem);
                }
                else {
                    _client.AdapterBoard.SetConfigByName(_port, (String)cb.SelectedItem);
                }
                
                if (_client.AdapterBoard.Valid(_port)) {
                    AdapterConfig = _client.AdapterBoard.GetConfig(Port);
                }
                else {
                    // An invalid port gets a blank config tagged with the port, not the stale
                    // previous one.
                    var c = new AdapterBoardConfig();
                    c.Port = _port;
                    AdapterConfig = c;
                }

                // PortConfigControl is dereferenced unchecked, so it must be assigned before a
                // name is chosen.
                PortConfigControl.Refresh();
            }
        }

        /// <summary>
        /// Shows a value as four-digit hex, e.g. 10 becomes "0x000A". A box is read-only when
        /// locked or when there is no value, and its background then matches the grid. The handler
        /// is attached only when a value exists.
        /// </summary>
        void AddAdapterConfigItem(Grid grid, int row, string labelName, uint? value, bool isLocked, DependencyPropertyChangedEventHandler handler) {
            int column = 0;
            Label label = new Label() { Content = labelName };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);

            column++;
            TextBox tb = new TextBox() {
                Text = value.HasValue ? String.Format("0x{0:X04}", value) : ""
            };
            if (isLocked || !value.HasValue) {
                tb.IsReadOnly = true;
                tb.Background = grid.Background;
            }
            if (value.HasValue)
                tb.IsKeyboardFocusedChanged += handler;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, column);
            grid.Children.Add(tb);
        }

        void BtnObnelinID_Click(object sender, RoutedEventArgs e) {
            // Changes only the local config and rebuilds; nothing is sent to the card here. The
            // button exists only in factory mode, so the fields stay unlocked after the rebuild.
            _adapterConfig.VendorID = 0x524C;
            BuildUI();
        }

        void TbCardId_FocusChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Like the three handlers below, this stores the parsed value in _adapterConfig only.
            // The call also rewrites the box text in normalised hex.
            _adapterConfig.CardID = ParseDecOrHex(sender as TextBox);
        }

        void TbVendorId_FocusChanged(object sender, DependencyPropertyChangedEventArgs e) {
            _adapterConfig.VendorID = ParseDecOrHex(sender as TextBox);
        }

        void TbBoardVersion_FocusChanged(object sender, DependencyPropertyChangedEventArgs e) {
            _adapterConfig.BoardVersion = ParseDecOrHex(sender as TextBox);
        }

        void TbFpgaVersion_FocusChanged(object sender, DependencyPropertyChangedEventArgs e) {
            _adapterConfig.FpgaVersion = ParseDecOrHex(sender as TextBox);
        }

        /// <summary>
        /// A "0x" or "0X" prefix means hex, and anything else is read as decimal. The box is then
        /// rewritten in hex with at least four digits, so "10" becomes "0x000A" and "0x1f" becomes
        /// "0x001F". Empty or non-numeric text, or a value over uint.MaxValue, is reset to 0 and
        /// shown as "0x0000".
        /// </summary>
        uint ParseDecOrHex(TextBox textBox) {
            string sval = textBox.Text.Trim();
            uint value = 0;
            try {
                // The prefix test ignores case. The decimal branch uses Convert.ToUInt32 without a
                // format provider, so it follows the current culture. Any conversion exception
                // leaves value at 0.
                value = sval.StartsWith("0x", true, CultureInfo.InvariantCulture) ?
                    Convert.ToUInt32(sval.Substring(2), 16) : Convert.ToUInt32(sval);
            }
            catch (Exception) {
            }
            textBox.Text = String.Format("0x{0:X04}", value);
            return value;
        }

        /// <summary>
        /// When connected, reloads the config from the card (which rebuilds) and refreshes the port
        /// control, then rebuilds again. When disconnected, it only rebuilds, which shows the "Not
        /// connected" state with the existing config.
        /// </summary>
        public void Refresh() {
            if (IsConnected) {
                AdapterConfig = _client.AdapterBoard.GetConfig(Port);
                PortConfigControl.Refresh();
            }
            BuildUI();
        }
    }
}
