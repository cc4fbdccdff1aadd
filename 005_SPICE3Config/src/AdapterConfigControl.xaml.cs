/*
 * Builds, in code, a grid that shows and edits the adapter board configuration of one I/O port and
 * writes edits back through the connected client. Setting Port, Client or AdapterConfig stores the
 * value, reloads the config from the client's adapter board when the client is connected and the
 * port is valid, and then rebuilds the whole grid through buildUI. buildUI lays out a status row
 * and, unless an auto-configured adapter is found, an Enable checkbox, then hands the next row to
 * buildAdapterConfig for the name selector and four hex fields. Handlers write changes either to
 * the client or into the shared _AdapterConfig object, and most of them end by rebuilding the
 * grid.
 */
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using AdapterProgrammer = OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer.AdapterProgrammer;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SPICE3Config
{
    /// <summary>
    /// No content comes from markup: the constructor puts an empty Grid in Content, and every
    /// rebuild replaces it with a new one.
    /// </summary>
    class AdapterConfigControl : UserControl
    {
        /// <summary>
        /// Stays null until a port is assigned. While it is null, buildUI draws an empty grid, even
        /// though the Port getter reports PORT_D.
        /// </summary>
        private IOPort? _Port;
        
        /// <summary>
        /// Cb_SelectionChanged and Refresh call Refresh on this control after a reload, so it must
        /// be set before either of them runs with a connected client.
        /// </summary>
        internal PortConfigControl PortConfig { get; set; }
        /// <summary>
        /// Falls back to PORT_D when no port is set, so the Port-based checks in the Client setter
        /// and in Refresh query PORT_D until a port is chosen.
        /// </summary>
        public IOPort Port
        {
            get
            {
                if (!_Port.HasValue)
                {
                    return IOPort.PORT_D;
                }
                return _Port.Value;
            }
            set
            {
                // The value is stored first so that the Port getter in the check below returns it.
                _Port = value;
                if ((_Client != null) && _Client.Connected && _Client.AdapterBoard.Valid(Port))
                {
                    AdapterConfig = _Client.AdapterBoard.GetConfig(Port);
                }
                buildUI();
            }
        }

        /// <summary>
        /// Set by the hosting control. In factory mode the status colours swap, a vendor-ID match
        /// no longer locks the fields, and the name selector writes through AdapterProgrammer.
        /// </summary>
        internal bool factoryMode = false;
        private ClientAPI _Client;
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                // The value is stored before the check so that both the check and buildUI see the
                // new client.
                _Client = value;
                if ((_Client != null) && _Client.Connected && _Client.AdapterBoard.Valid(Port))
                {
                    AdapterConfig = _Client.AdapterBoard.GetConfig(Port);
                }
                buildUI();
            }
        }

        private AdapterBoardConfig _AdapterConfig = new AdapterBoardConfig();
        public AdapterBoardConfig AdapterConfig
        {
            get { return _AdapterConfig; }
            set
            {
                // A null assignment is replaced by an empty config, so the rest of the class can
                // read _AdapterConfig fields without null checks.
                _AdapterConfig = value;
                if (_AdapterConfig == null)
                {
                    _AdapterConfig = new AdapterBoardConfig();
                }
                buildUI();
            }
        }


        public AdapterConfigControl()
        {
            Content = new Grid();
        }

        private void cleanupUI()
        {
            // The as-cast tolerates Content being something other than a Grid; in that case
            // nothing is cleared.
            Grid g = Content as Grid;
            if (g != null)
            {
                g.Children.Clear();
            }
        }

        private void buildUI()
        {
            cleanupUI();
            // The new grid is filled between BeginInit and EndInit and is assigned to Content only
            // in the finally block, so even if a client call throws, the control ends up showing
            // whatever part of the new grid was built.
            Grid grid = new Grid();
            grid.BeginInit();
            try
            {
                grid.Children.Clear();

                if (_Port.HasValue)
                {
                    int row = 0;
                    int col = 0;
                    // When true, the four hex boxes become read-only and the name selector is
                    // restricted. It becomes true on a vendor-ID match outside factory mode, or
                    // when the adapter is not enabled.
                    bool isLocked = false;

                    Label label = new Label { Content = "Not connected to card.", HorizontalContentAlignment = HorizontalAlignment.Left, Foreground = Brushes.Blue, BorderThickness = new Thickness(1, 1, 1, 1), BorderBrush = Brushes.Black };

                    // Eight auto-height rows: status, Enable, Config Version, Adapter Name, Card
                    // ID, Vendor ID, Board Version and FPGA Version. One row is dropped for an
                    // auto-configured adapter because the Enable row is then skipped.
                    int rowCount = 8;

                    bool hasAutoConfig = false;
                    // Three exclusive states: an auto-configured adapter, an adapter that is
                    // enabled and valid but was chosen by the user, or no enabled adapter. Without
                    // a connected client the label keeps its blue "Not connected" text.
                    if ((_Client != null) && _Client.Connected && _Port.HasValue)
                    {
                        hasAutoConfig = _Client.AdapterBoard.SupportsAutoConfiguration(_Port.Value);
                        if (hasAutoConfig)
                        {
                            rowCount--;
                            label.Content = String.Format("Found an auto-configured adapter on {0}", _Port.Value);
                            // Outside factory mode a present adapter is shown in red. The "No
                            // adapter" branch below inverts these colours.
                            label.Foreground = factoryMode ? Brushes.Green : Brushes.Red;
                            isLocked = AdapterProgrammer.GetObnelinVendorID(_Client) == _AdapterConfig.VendorID && !factoryMode;
                        }
                        else if (_Client.AdapterBoard.Enabled(_Port.Value) && _Client.AdapterBoard.Valid(_Port.Value))
                        {
                            label.Content = String.Format("Adapter selected by user. Adapter status on {0} is unknown.", _Port.Value);
                            label.Foreground = factoryMode ? Brushes.Green : Brushes.Red;
                            isLocked = AdapterProgrammer.GetObnelinVendorID(_Client) == _AdapterConfig.VendorID && !factoryMode;
                        }
                        else
                        {
                            label.Content = String.Format("No adapter enabled on {0}", _Port.Value);
                            label.Foreground = factoryMode ? Brushes.Red : Brushes.Green;
                        }
                    }


                    for (int i = 0; i < rowCount; i++)
                    {
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    }
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 100 });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Star), MinWidth = 100 });

                    Grid.SetRow(label, row);
                    Grid.SetColumn(label, col);
                    // The status label spans columns 0 to 2.
                    Grid.SetColumnSpan(label, 3);
                    grid.Children.Add(label);

                    if (!hasAutoConfig)
                    {
                        row++;
                        label = new Label { Content = "Enable" };
                        Grid.SetRow(label, row);
                        Grid.SetColumn(label, 0);
                        grid.Children.Add(label);

                        // Re-reads the board state for the checkbox; a disabled adapter also locks
                        // the fields below it.
                        bool isEnabled = (_Client != null) && _Client.Connected && _Port.HasValue && _Client.AdapterBoard.Enabled(_Port.Value);
                        CheckBox enableCb = new CheckBox { IsChecked = isEnabled, Margin = new Thickness(0, 5, 0, 0) };
                        // Both events share one handler, which reads IsChecked to tell them apart.
                        enableCb.Checked += EnableAdapter;
                        enableCb.Unchecked += EnableAdapter;
                        Grid.SetRow(enableCb, row);
                        Grid.SetColumn(enableCb, 1);
                        grid.Children.Add(enableCb);

                        isLocked = isLocked || !isEnabled;
                    }

                    row++;
                    // The config rows start at row 1 for an auto-configured adapter and at row 2
                    // otherwise.
                    buildAdapterConfig(grid, row, isLocked);
                }
            }
            finally
            {
                grid.EndInit();
                Content = grid;
            }
        }

        /// <summary>
        /// Pushes the checkbox state to the adapter board and rebuilds the grid, which re-reads
        /// Enabled and so re-derives the lock state. While disconnected, the rebuild just shows the
        /// box unchecked again.
        /// </summary>
        private void EnableAdapter(object sender, RoutedEventArgs e)
        {
            CheckBox cb = (sender as CheckBox);
            if ((_Client != null) && _Client.Connected && _Port.HasValue)
            {
                _Client.AdapterBoard.Enable(_Port.Value, cb.IsChecked.Value);
            }
            buildUI();
        }

        private void buildAdapterConfig(Grid grid, int rowOffset, bool isLocked)
        {
            // Each row puts a caption in column 0 and a value in column 1, so col toggles between
            // 0 and 1.
            int col = 0;

            Label label;
            label = new Label { Content = "Config Version" };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, col);
            grid.Children.Add(label);
            col++;
            label = new Label { Content = String.Format("{0}", _AdapterConfig.ConfigVersion) };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, col);
            grid.Children.Add(label);
            col--;
            rowOffset++;
            label = new Label { Content = "Adapter Name" };
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, col);
            grid.Children.Add(label);
            col++;

            List<String> nameList = new List<String>();
            String curName = "";
            bool isAutoConfig = false;
            bool isEnabled = false;
            if ((_Client != null) && _Client.Connected && _Port.HasValue)
            {
                isAutoConfig = _Client.AdapterBoard.SupportsAutoConfiguration(_Port.Value);
                isEnabled = _Client.AdapterBoard.Enabled(_Port.Value);
                nameList = _Client.AdapterBoard.GetAvailableAdapterBoardNames(_Port.Value);
                curName = _Client.AdapterBoard.GetCurrentAdapterBoardName(_Port.Value);
                // An "Unknown" current name is appended to the items so that SelectedItem can
                // match it. Any other name missing from the list leaves the selector with no
                // selection.
                if (curName == "Unknown")
                {
                    nameList.Add("Unknown");
                }
            }
            ComboBox cb = new ComboBox();
            cb.ItemsSource = nameList;
            // Set before SelectionChanged is hooked, so the initial selection does not run the
            // handler.
            cb.SelectedItem = curName;
            // Example: locked, enabled, not auto-configured and not in factory mode gives (false
            // || (true || false)) = true, so the selector stays editable. A locked auto-configured
            // adapter outside factory mode gives false. Every case also needs a connected client
            // and a set port.
            cb.IsEnabled = (!isLocked || ((isEnabled && !isAutoConfig) || factoryMode)) && (_Client != null) && _Client.Connected
                                        && _Port.HasValue;
            cb.SelectionChanged += Cb_SelectionChanged;
            Grid.SetRow(cb, rowOffset);
            Grid.SetColumn(cb, col);
            grid.Children.Add(cb);
            col++;
            // The warning appears only next to an editable selector; otherwise an empty label is
            // placed.
            if (cb.IsEnabled)
            {
                label = new Label { Content = "Select only a connected adapter!" };
            }
            else
            {
                label = new Label { };
            }
            Grid.SetRow(label, rowOffset);
            Grid.SetColumn(label, col);
            grid.Children.Add(label);
            col--;
            rowOffset++;

            addAdapterConfigItem(grid, rowOffset, "Card ID", _AdapterConfig.CardID, isLocked, TextBox_CardId);
            rowOffset++;
            addAdapterConfigItem(grid, rowOffset, "Vendor ID", _AdapterConfig.VendorID, isLocked, TextBox_VendorId);
            // In factory mode, a button in column 2 of the Vendor ID row sets the vendor ID to a
            // fixed value.
            if (factoryMode)
            {
                Button btnObnelin = new Button { Content = "OBNELIN", IsEnabled = true, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
                btnObnelin.Click += btnObnelinID_Click;
                Grid.SetRow(btnObnelin, rowOffset);
                Grid.SetColumn(btnObnelin, 2);
                grid.Children.Add(btnObnelin);
            }
            rowOffset++;
            addAdapterConfigItem(grid, rowOffset, "Board Version", _AdapterConfig.BoardVersion, isLocked, TextBox_BoardVersion);
            rowOffset++;
            addAdapterConfigItem(grid, rowOffset, "FPGA Version", _AdapterConfig.FpgaVersion, isLocked, TextBox_FpgaVersion);
            rowOffset++;
        }

        /// <summary>
        /// Applies the chosen name through AdapterProgrammer in factory mode or when the port has
        /// no auto configuration, and through the adapter board otherwise. It then reloads
        /// AdapterConfig, whose setter rebuilds the grid, and refreshes PortConfig. If the port is
        /// no longer valid, an empty config tagged with this port is used instead.
        /// </summary>
        private void Cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            if ((_Client != null) && _Client.Connected && _Port.HasValue)
            {
                bool autoConfig = _Client.AdapterBoard.SupportsAutoConfiguration(_Port.Value);
                if (factoryMode || !autoConfig)
                {
                    AdapterProgrammer.SetAdapterBoardConfigByName(_Client, _Port.Value, (string)cb.SelectedItem);
                }
                else
                {
                    _Client.AdapterBoard.SetConfigByName(_Port.Value, (string)cb.SelectedItem);
                }
                if (_Client.AdapterBoard.Valid(_Port.Value))
                {
                    AdapterConfig = _Client.AdapterBoard.GetConfig(Port);
                }
                else
                {
                    AdapterConfig = new AdapterBoardConfig { Port = _Port.Value };
                }
                PortConfig.Refresh();
            }
        }

        /// <summary>
        /// Shows the value as 0x followed by eight uppercase hex digits, e.g. 255 becomes
        /// 0x000000FF. The handler runs on IsKeyboardFocusedChanged, so the text is parsed when
        /// focus enters or leaves the box, not on each keystroke. The handler is attached even to
        /// locked boxes.
        /// </summary>
        private void addAdapterConfigItem(Grid grid, int row, String labelName, UInt32 value, bool isLocked, System.Windows.DependencyPropertyChangedEventHandler handle)
        {
            int col = 0;
            Label label = new Label { Content = labelName };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, col);
            grid.Children.Add(label);
            col++;
            TextBox tb;
            tb = new TextBox { Text = String.Format("0x{0:X8}", value) };
            if (isLocked)
            {
                tb.IsReadOnly = true;
                tb.Background = grid.Background;
            }
            tb.IsKeyboardFocusedChanged += handle;
            Grid.SetRow(tb, row);
            Grid.SetColumn(tb, col);
            grid.Children.Add(tb);
        }

        /// <summary>
        /// Changes only the in-memory config, without writing to the client; the rebuild shows the
        /// new value.
        /// </summary>
        private void btnObnelinID_Click(object sender, RoutedEventArgs e)
        {
            _AdapterConfig.VendorID = 0x524C;
            buildUI();
        }

        /// <summary>
        /// Writes only into _AdapterConfig and reformats the text, e.g. typing 42 shows 0x0000002A.
        /// It runs on both focus gain and focus loss.
        /// </summary>
        private void TextBox_CardId(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = (sender as TextBox);
            try
            {
                _AdapterConfig.CardID = convertText(tb.Text);
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.CardID);
            }
            catch (Exception)
            {
                // On bad text the field is reset to 0 and shown as 0x00000000.
                _AdapterConfig.CardID = 0;
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.CardID);
            }
        }

        /// <summary>
        /// Same parse-and-reformat as TextBox_CardId, applied to VendorID. The new vendor ID
        /// affects the lock check only at the next rebuild.
        /// </summary>
        private void TextBox_VendorId(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = (sender as TextBox);
            try
            {
                _AdapterConfig.VendorID = convertText(tb.Text);
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.VendorID);
            }
            catch (Exception)
            {
                _AdapterConfig.VendorID = 0;
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.VendorID);
            }
        }

        /// <summary>
        /// Same parse-and-reformat as TextBox_CardId, applied to BoardVersion.
        /// </summary>
        private void TextBox_BoardVersion(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = (sender as TextBox);
            try
            {
                _AdapterConfig.BoardVersion = convertText(tb.Text);
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.BoardVersion);
            }
            catch (Exception)
            {
                _AdapterConfig.BoardVersion = 0;
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.BoardVersion);
            }
        }

        /// <summary>
        /// Same parse-and-reformat as TextBox_CardId, applied to FpgaVersion.
        /// </summary>
        private void TextBox_FpgaVersion(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            TextBox tb = (sender as TextBox);
            try
            {
                _AdapterConfig.FpgaVersion = convertText(tb.Text);
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.FpgaVersion);
            }
            catch (Exception)
            {
                _AdapterConfig.FpgaVersion = 0;
                tb.Text = String.Format("0x{0:X8}", _AdapterConfig.FpgaVersion);
            }
        }

        /// <summary>
        /// Reads hex after a 0x or 0X prefix (e.g. " 0x1F " gives 31) and decimal otherwise (e.g.
        /// "31" gives 31). Convert throws on empty text, bad digits, a sign, or values above
        /// 4294967295, and the text-box handlers turn any such throw into 0.
        /// </summary>
        private UInt32 convertText(String s)
        {
            String trimmed = s.Trim();
            if (trimmed.StartsWith("0x", true, System.Globalization.CultureInfo.InvariantCulture))
            {
                return Convert.ToUInt32(trimmed.Substring(2), 16);
            }
            else
            {
                return Convert.ToUInt32(trimmed);
            }
        }

        /// <summary>
        /// Unlike the property setters, this also refreshes PortConfig after a reload. The grid is
        /// rebuilt in every case; after a reload the AdapterConfig setter has already rebuilt it
        /// once.
        /// </summary>
        public void Refresh()
        {
            if ((_Client != null) && _Client.Connected && _Client.AdapterBoard.Valid(Port))
            {
                AdapterConfig = _Client.AdapterBoard.GetConfig(Port);
                PortConfig.Refresh();
            }
            buildUI();
        }
    }
}
