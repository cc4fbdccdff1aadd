/*
 * Edits the adapter board configuration of the adapter port chosen in cmbAdapterPort. Refresh
 * reads that port's config from the connected client into adapterSettingsControl, rebuilds
 * cmbConfigPort from the config's port keys and points portConfigControl at the selected port's
 * PortConfig. The AdapterConfig held by adapterSettingsControl is the shared state: the add and
 * delete handlers change its Ports in place, upload and save read it, and load replaces it.
 * Setting Client wires both child controls to the client and to each other before the first
 * Refresh, so nothing is read from the board until a connected client is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using Microsoft.Win32;
using OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer;

namespace SPICE3Config
{
	/// <summary>
	/// Interaction logic for AdapterBoardConfigControl.xaml
	/// </summary>
	public partial class AdapterBoardConfigControl : UserControl
	{
		private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// The same dialog instances are reused; Load and Save reset Title, Filter, DefaultExt and
		/// FileName before each use.
		/// </summary>
		private readonly OpenFileDialog _loadAdapterBoardCtrlDlg = new OpenFileDialog();
		private readonly SaveFileDialog _saveAdapterBoardCtrlDlg = new SaveFileDialog();

		public AdapterBoardConfigControl()
		{
			InitializeComponent();
			// Selecting the first port reads nothing yet, because Refresh returns early until a
			// connected Client is set.
			this.cmbAdapterPort.ItemsSource = Enum.GetValues(typeof(IOPort));
			this.cmbAdapterPort.SelectedIndex = 0;
			this.portConfigControl.FactoryMode = true;
			this.adapterSettingsControl.factoryMode = true;
		}

		/// <summary>
		/// With no selection (index -1, as after the combo's source is cleared), the port panel is
		/// disabled and keeps its old values. The lookup finds an entry because the combo's items
		/// come from the keys of this same Ports collection.
		/// </summary>
		private void RefreshPortConfig()
		{
			int idx = this.cmbConfigPort.SelectedIndex;
			this.portConfigControl.IsEnabled = idx >= 0;
			if (idx < 0)
				return;

			var port = (IOPort)this.cmbConfigPort.SelectedItem;
			this.portConfigControl.Port = port;
			this.portConfigControl.PortConfig = this.adapterSettingsControl.AdapterConfig.PortConfigCollection.Ports[port];
		}

		/// <summary>
		/// Clearing ItemsSource first drops the old selection, and a null config leaves the combo
		/// empty. ToArray takes a snapshot, so later Add or Remove on Ports shows only after this
		/// runs again. The first port is selected, or none when the config has no ports.
		/// </summary>
		private void RefreshConfigPortCombo()
		{
			this.cmbConfigPort.ItemsSource = null;

			var cfg = this.adapterSettingsControl.AdapterConfig;
			if (cfg == null)
				return;

			this.cmbConfigPort.ItemsSource = cfg.PortConfigCollection.Ports.Keys.ToArray();
			this.cmbConfigPort.SelectedIndex = this.cmbConfigPort.Items.Count == 0 ? -1 : 0;
		}

		/// <summary>
		/// Same rebuild, but it selects preferredIOPort instead of the first key; if that port is
		/// not among the keys, nothing is selected.
		/// </summary>
		private void RefreshConfigPortCombo(IOPort preferredIOPort)
		{
			this.cmbConfigPort.ItemsSource = null;

			var cfg = this.adapterSettingsControl.AdapterConfig;
			if (cfg == null)
				return;

			this.cmbConfigPort.ItemsSource = cfg.PortConfigCollection.Ports.Keys.ToArray();
			this.cmbConfigPort.SelectedItem = preferredIOPort;
		}

		/// <summary>
		/// The order matters: the combo and the port panel are built from
		/// adapterSettingsControl.AdapterConfig, so it must be set before RefreshConfigPortCombo
		/// and RefreshPortConfig run.
		/// </summary>
		public void Refresh()
		{
			this.adapterSettingsControl.AdapterConfig = null;
			this.cmbConfigPort.ItemsSource = null;

			if (IsConnected == false)
				return;

			AdapterBoardConfig config = this.Client.AdapterBoard.GetConfig((IOPort)this.cmbAdapterPort.SelectedValue);
			this.adapterSettingsControl.Port = (IOPort)this.cmbAdapterPort.SelectedValue;
			this.adapterSettingsControl.AdapterConfig = config;
			// Calling .Refresh on the adapterSettingsControl results in the IOLevels being set
			this.adapterSettingsControl.Refresh();
			RefreshConfigPortCombo();

			RefreshPortConfig();
		}

		private bool IsConnected
		{
			get { return this._client !=null && this._client.Connected; }
		}

		private ClientAPI _client;
		public ClientAPI Client
		{
			get { return this._client; }
			// The children get the client and their cross-links before Refresh, so they are wired
			// when the first config arrives.
			set
			{
				this._client = value;
				this.adapterSettingsControl.Client = value;
				this.adapterSettingsControl.PortConfigControl = this.portConfigControl;
				this.portConfigControl.Client = value;
				this.portConfigControl.AdapterSettingsControl = this.adapterSettingsControl;
				this.Refresh();
			}
		}

		private void CmbAdapterPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Refresh();
		}

		private void CmbConfigPort_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			RefreshPortConfig();
		}

		/// <summary>
		/// Adds a default PortConfig for a port picked in a dialog. Every group gets the port's
		/// first supported direction, and every pin gets ActiveHigh polarity and function 0; for
		/// example, a port with 2 groups and 8 pins gets 2 directions and 8 polarities and
		/// functions. FirstOrDefault yields the type's default when nothing is listed as supported.
		/// A cancelled dialog (null or false) adds nothing, and a port that is already present
		/// raises ArgumentException.
		/// </summary>
		private void BtnAddPort_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new IOPortDialog();
			var result = dlg.ShowDialog();
			if (result.HasValue == false || result.Value == false)
				return;

			IOPort ioPort = dlg.SelectedIOPort;
			AdapterBoardConfig adapter = this.adapterSettingsControl.AdapterConfig;

			if (adapter.PortConfigCollection.Ports.ContainsKey(ioPort) == true)
				throw new ArgumentException(String.Format("The adapter board configuration already contains a port config for port {0}", ioPort));

			var portConfig = new PortConfig();

			int groups = PortConfig.GetGroupCount(ioPort);
			portConfig.Directions = Enumerable.Repeat(PortConfig.GetSupportedDirections(ioPort).FirstOrDefault(), groups).ToArray();

			int pins = PortConfig.GetPinCount(ioPort);
			portConfig.Polarities = Enumerable.Repeat(Polarity.ActiveHigh, pins).ToArray();
			portConfig.Functions = Enumerable.Repeat(0, pins).ToArray();

			portConfig.IOLevel = PortConfig.GetSupportedIOLevels(ioPort).FirstOrDefault();

			adapter.PortConfigCollection.Ports.Add(ioPort, portConfig);

			// Reselecting the new port makes the port panel show it at once.
			RefreshConfigPortCombo(ioPort);
		}

		/// <summary>
		/// After the removal, the combo is rebuilt and lands on the first remaining port, or on
		/// none.
		/// </summary>
		private void BtnDeletePort_Click(object sender, RoutedEventArgs e)
		{
			int idx = this.cmbConfigPort.SelectedIndex;
			if (idx < 0)
				return;

			AdapterBoardConfig adapter = this.adapterSettingsControl.AdapterConfig;

			var ioPort = (IOPort)this.cmbConfigPort.SelectedItem;

			adapter.PortConfigCollection.Ports.Remove(ioPort);

			RefreshConfigPortCombo();
		}

		/// <summary>
		/// Wraps from the first port to the last; with 3 ports, index 0 becomes 2. Nothing happens
		/// when no port is selected.
		/// </summary>
		private void BtnPreviousPort_Click(object sender, RoutedEventArgs e)
		{
			int idx = this.cmbConfigPort.SelectedIndex;
			if (idx < 0)
				return;

			if (--idx < 0)
				idx = this.cmbConfigPort.Items.Count - 1;

			this.cmbConfigPort.SelectedIndex = idx;
		}

		/// <summary>
		/// Wraps from the last port to the first; with 3 ports, index 2 becomes 0.
		/// </summary>
		private void BtnNextPort_Click(object sender, RoutedEventArgs e)
		{
			int idx = this.cmbConfigPort.SelectedIndex;
			if (idx < 0)
				return;

			if (++idx >= this.cmbConfigPort.Items.Count)
				idx = 0;

			this.cmbConfigPort.SelectedIndex = idx;
		}

		/// <summary>
		/// Writes the edited config to the adapter on the selected adapter port. It goes through
		/// AdapterProgrammer when that adapter passes its IsObnelinAdapter check, and through the
		/// client's AdapterBoard.SetConfig otherwise.
		/// </summary>
		private void BtnUploadToCard_Click(object sender, RoutedEventArgs e)
		{
			var ioPortAdapter = (IOPort)this.cmbAdapterPort.SelectedItem;
			AdapterBoardConfig cfg = this.adapterSettingsControl.AdapterConfig;
			// If this is a OBNELIN adapter it must be programmed differently
			if (AdapterProgrammer.IsObnelinAdapter(this._client, ioPortAdapter))
			{
				AdapterProgrammer.SetAdapterBoardConfig(this._client, ioPortAdapter, cfg);
				return;
			}
			_client.AdapterBoard.SetConfig(ioPortAdapter, cfg);

		}

		/// <summary>
		/// Returns null when the dialog is cancelled or loading fails. A file without a PortConfig
		/// for the given port is rejected by throwing into the same catch, so the error is logged
		/// and shown, and null comes back.
		/// </summary>
		private AdapterBoardConfig Load(IOPort port)
		{
			AdapterBoardConfig cfg = null;

			_loadAdapterBoardCtrlDlg.Title = "Load Adapter Board Configuration";
			_loadAdapterBoardCtrlDlg.Filter = "SP-ICE-3 Adapter Board Configuration Files|*.ab3|All Files|*.*";
			_loadAdapterBoardCtrlDlg.DefaultExt = ".ab3";
			_loadAdapterBoardCtrlDlg.FileName = "";
			bool? result = _loadAdapterBoardCtrlDlg.ShowDialog();
			if (result == true)
			{
				var filename = _loadAdapterBoardCtrlDlg.FileName;
				try
				{
					//load
					cfg = AdapterBoardConfig.Load(filename);

					//if it doesn't contain any port config information at all, it's not really useful for the port type currently being configured...
					if (!cfg.PortConfigCollection.Ports.ContainsKey(port))
						throw new Exception(String.Format("Adapter Board Configuration in file '{0}' does not contain any port configurations for {1}", filename, port));

					MessageBox.Show("Adapter Board Configuration successfully loaded from file:\n'" + filename + "'", "INFO");
				}
				catch (Exception ex)
				{
					_log.Error(ex, "Error loading Adapter Board Configuration from file: '" + filename + "'");
					MessageBox.Show(ex.ToString(), "ERROR");
					cfg = null;
				}
			}

			return cfg;
		}

		/// <summary>
		/// A cancelled dialog (null or false) returns without writing. Failures are logged and
		/// shown rather than thrown.
		/// </summary>
		private void Save(AdapterBoardConfig config)
		{
			_saveAdapterBoardCtrlDlg.Title = "Save Adapter Board Configuration";
			_saveAdapterBoardCtrlDlg.Filter = "SP-ICE-3 Adapter Board Configuration Files|*.ab3|All Files|*.*";
			_saveAdapterBoardCtrlDlg.DefaultExt = ".ab3";
			_saveAdapterBoardCtrlDlg.FileName = "";

			bool? result = _saveAdapterBoardCtrlDlg.ShowDialog();
			if (result != true)
				return;

			var filename = _saveAdapterBoardCtrlDlg.FileName;
			try
			{
				//save
				config.Save(filename);

				MessageBox.Show("Adapter Board Configuration successfully saved to the following file:\n'" + filename + "'", "INFO");
			}
			catch (Exception ex)
			{
				_log.Error(ex, "Error saving Adapter Board Configuration to file: '" + filename +"'");
				MessageBox.Show(ex.ToString(), "ERROR");
			}
		}
		/// <summary>
		/// Passing the current adapter port means only files holding a config for that port are
		/// accepted; a null result leaves the shown config unchanged.
		/// </summary>
		private void BtnLoadAdapter_Click(object sender, RoutedEventArgs e)
		{
			AdapterBoardConfig cfg = Load((IOPort)this.cmbAdapterPort.SelectedValue);
			if (cfg != null)
			{
				// The port combo is rebuilt from the loaded config's ports and lands on its own
				// port, so the port panel shows the loaded config's own Config.
				this.adapterSettingsControl.AdapterConfig = cfg;
				RefreshConfigPortCombo(cfg.Port);
				this.portConfigControl.PortConfig = this.adapterSettingsControl.AdapterConfig.Config;
			}
		}

		private void BtnSaveAdapter_Click(object sender, RoutedEventArgs e)
		{
			Save(this.adapterSettingsControl.AdapterConfig);
		}

	}
}
