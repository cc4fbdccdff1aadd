/*
 * Gathers the port panels for ports A to E and the two laser ports into one view, with adapter
 * settings panels for A, B, D and E. Setting Client hands the client to every panel, links each
 * adapter settings panel with its port config panel, then calls RefreshUI, which enables the
 * upload button only while connected. GetConfig and SetConfig translate between a GpioConfig's
 * Ports and the panels, filtered by a ConfigPorts flag set. SetConfig and UploadToCard test ports
 * A, B, D and E with AdapterProgrammer: SetConfig throws when that test passes, while UploadToCard
 * skips the port. Refresh and upload go to each panel in turn.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer;


namespace SPICE3Config
{
	/// <summary>
	/// Interaction logic for GpioControl.xaml
	/// </summary>
	public partial class GpioControl : UserControl
	{
		public GpioControl()
		{
			InitializeComponent();
			Init();
		}

		/// <summary>
		/// A new label is made on every call because a WPF element can have only one parent, and
		/// each panel needs its own.
		/// </summary>
		private Label MakeConfigNotLoadedLabel()
		{
			return new Label
			{
				Content = "Config not loaded.",
				Foreground = System.Windows.Media.Brushes.Blue,
				HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
				BorderThickness = new Thickness(1, 1, 1, 1),
				BorderBrush = System.Windows.Media.Brushes.Black
			};
		}
		
		/// <summary>
		/// Called from the constructor; it is internal, so other code in the assembly can put every
		/// port config panel back to the placeholder.
		/// </summary>
		internal void Init()
		{
			this.portConfigA.Content = MakeConfigNotLoadedLabel();
			this.portConfigB.Content = MakeConfigNotLoadedLabel();
			this.portConfigC.Content = MakeConfigNotLoadedLabel();
			this.portConfigD.Content = MakeConfigNotLoadedLabel();
			this.portConfigE.Content = MakeConfigNotLoadedLabel();
			this.portConfigLin.Content = MakeConfigNotLoadedLabel();
			this.portConfigLout.Content = MakeConfigNotLoadedLabel();
		}

		private ClientAPI _client;
		public ClientAPI Client
		{
			get { return this._client; }
			// Only A, B, D and E have adapter settings panels, and each is linked both ways with
			// its port config panel. RefreshUI runs last so the upload button and the adapter
			// panels match the new client.
			set
			{
				this._client = value;
				this.adapterSettingsA.Client = value;
				this.adapterSettingsB.Client = value;
				this.adapterSettingsA.PortConfigControl = this.portConfigA;
				this.adapterSettingsB.PortConfigControl = this.portConfigB;
				this.portConfigA.AdapterSettingsControl = this.adapterSettingsA;
				this.portConfigB.AdapterSettingsControl = this.adapterSettingsB;

				this.portInputOutputA.Client = value;
				this.portConfigA.Client = value;
				this.portInputOutputB.Client = value;
				this.portConfigB.Client = value;
				this.portInputOutputC.Client = value;
				this.portConfigC.Client = value;
				this.portInputOutputLin.Client = value;
				this.portConfigLin.Client = value;
				this.portInputOutputLout.Client = value;
				this.portConfigLout.Client = value;

				//factory 
				this.adapterSettingsD.Client = value;
				this.adapterSettingsE.Client = value;
				this.adapterSettingsD.PortConfigControl = this.portConfigD;
				this.adapterSettingsE.PortConfigControl = this.portConfigE;
				this.portConfigD.AdapterSettingsControl = this.adapterSettingsD;
				this.portConfigE.AdapterSettingsControl = this.adapterSettingsE;

				this.portInputOutputD.Client = value;
				this.portConfigD.Client = value;
				this.portInputOutputE.Client = value;
				this.portConfigE.Client = value;

				this.RefreshUI();
			}
		}

		/// <summary>
		/// Adds the panel's current PortConfig for each flag set in ports, in the fixed order A, B,
		/// C, D, E, LaserIn, LaserOut. For example, PortA | LaserIn yields a config with exactly
		/// those two keys.
		/// </summary>
		public GpioConfig GetConfig(ConfigPorts ports)
		{
			GpioConfig cfg = new GpioConfig();

			//first add portconfigs as requested
			if (ports.HasFlag(ConfigPorts.PortA) == true)
			{
				cfg.Ports.Add(IOPort.PortA, this.portConfigA.PortConfig);
			}
			if (ports.HasFlag(ConfigPorts.PortB) == true)
			{
				cfg.Ports.Add(IOPort.PortB, this.portConfigB.PortConfig);
			}
			if (ports.HasFlag(ConfigPorts.PortC) == true)
			{
				cfg.Ports.Add(IOPort.PortC, this.portConfigC.PortConfig);
			}
			if (ports.HasFlag(ConfigPorts.PortD) == true)
			{
				cfg.Ports.Add(IOPort.PortD, this.portConfigD.PortConfig);
			}
			if(ports.HasFlag(ConfigPorts.PortE) == true)
			{
				cfg.Ports.Add(IOPort.PortE, this.portConfigE.PortConfig);
			}
			if (ports.HasFlag(ConfigPorts.LaserIn) == true)
			{
				cfg.Ports.Add(IOPort.LaserIn, this.portConfigLin.PortConfig);
			}
			if (ports.HasFlag(ConfigPorts.LaserOut) == true)
			{
				cfg.Ports.Add(IOPort.LaserOut, this.portConfigLout.PortConfig);
			}

			return cfg;
		}

		/// <summary>
		/// A port is applied only when its flag is set and gpioConfig holds that key, and its
		/// expander is then opened. For example, PortA | PortC with a config holding only PortC
		/// updates just C. For A, B, D and E, a connected client whose adapter passes the
		/// AdapterProgrammer check raises ArgumentException before that panel changes; ports
		/// handled earlier keep their new values, and later ones are not applied.
		/// </summary>
		public void SetConfig(GpioConfig gpioConfig, ConfigPorts ports)
		{
			if (ports.HasFlag(ConfigPorts.PortA) == true && gpioConfig.Ports.ContainsKey(IOPort.PortA) == true)
			{
				if(this._client != null && this._client.Connected == true)
				{
					//check if an adapterCard is connected.
					// - if so, is it a OBNELIN adapterCard? --> if so, skip, because it is read only
					if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortA))
					{
						throw new ArgumentException(String.Format("{0} has a OBNELIN AdapterCard connected and is read only.", IOPort.PortA));
					}
				}
			
				this.portConfigA.PortConfig = gpioConfig.Ports[IOPort.PortA];
				this.portAExpander.IsExpanded = true;
			}
			if (ports.HasFlag(ConfigPorts.PortB) == true && gpioConfig.Ports.ContainsKey(IOPort.PortB) == true)
			{
				if (this._client != null && this._client.Connected == true)
				{
					//check if an adapterCard is connected.
					// - if so, is it a OBNELIN adapterCard? --> if so, skip, because it is read only
					if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortB))
					{
						throw new ArgumentException(String.Format("{0} has a OBNELIN AdapterCard connected and is read only.", IOPort.PortB));
					}
				}

				this.portConfigB.PortConfig = gpioConfig.Ports[IOPort.PortB];
				this.portBExpander.IsExpanded = true;
			}
			// C, LaserIn and LaserOut have no adapter check and are applied whenever they are
			// requested and present.
			if (ports.HasFlag(ConfigPorts.PortC) == true && gpioConfig.Ports.ContainsKey(IOPort.PortC) == true)
			{
				this.portConfigC.PortConfig = gpioConfig.Ports[IOPort.PortC];
				this.portCExpander.IsExpanded = true;
			}
			if (ports.HasFlag(ConfigPorts.PortD) == true && gpioConfig.Ports.ContainsKey(IOPort.PortD) == true)
			{
				if (this._client != null && this._client.Connected == true)
				{
					//check if an adapterCard is connected.
					// - if so, is it a OBNELIN adapterCard? --> if so, skip, because it is read only
					if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortD))
					{
						throw new ArgumentException(String.Format("{0} has a OBNELIN AdapterCard connected and is read only.", IOPort.PortD));
					}
				}

				this.portConfigD.PortConfig = gpioConfig.Ports[IOPort.PortD];
				this.portDExpander.IsExpanded = true;
			}
			if (ports.HasFlag(ConfigPorts.PortE) == true && gpioConfig.Ports.ContainsKey(IOPort.PortE) == true)
			{
				if (this._client != null && this._client.Connected == true)
				{
					//check if an adapterCard is connected.
					// - if so, is it a OBNELIN adapterCard? --> if so, skip, because it is read only
					if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortE))
					{
						throw new ArgumentException(String.Format("{0} has a OBNELIN AdapterCard connected and is read only.", IOPort.PortE));
					}
				}

				this.portConfigE.PortConfig = gpioConfig.Ports[IOPort.PortE];
				this.portEExpander.IsExpanded = true;
			}
			if (ports.HasFlag(ConfigPorts.LaserIn) == true && gpioConfig.Ports.ContainsKey(IOPort.LaserIn) == true)
			{
				this.portConfigLin.PortConfig = gpioConfig.Ports[IOPort.LaserIn];
				this.portLinExpander.IsExpanded = true;
			}
			if (ports.HasFlag(ConfigPorts.LaserOut) == true && gpioConfig.Ports.ContainsKey(IOPort.LaserOut) == true)
			{
				this.portConfigLout.PortConfig = gpioConfig.Ports[IOPort.LaserOut];
				this.portLoutExpander.IsExpanded = true;
			}

			// Reached only when no port above threw.
			this.RefreshUI();
		}

		/// <summary>
		/// Only the upload button depends on the connection. The adapter settings panels depend
		/// just on a client being set, connected or not, and the input/output panels are always
		/// enabled.
		/// </summary>
		private void RefreshUI()
		{
			bool enabled = true;
			this.btnUploadToCard.IsEnabled = this._client != null && this._client.Connected == true;
			this.portInputOutputA.IsEnabled = enabled;
			this.portInputOutputB.IsEnabled = enabled;
			this.portInputOutputC.IsEnabled = enabled;
			this.portInputOutputD.IsEnabled = enabled;
			this.portInputOutputE.IsEnabled = enabled;
			this.portInputOutputLin.IsEnabled = enabled;
			this.portInputOutputLout.IsEnabled = enabled;
			this.adapterSettingsA.Visibility = (this._client == null) ? Visibility.Collapsed : Visibility.Visible;
			this.adapterSettingsB.Visibility = (this._client == null) ? Visibility.Collapsed : Visibility.Visible;
			this.adapterSettingsD.Visibility = (this._client == null) ? Visibility.Collapsed : Visibility.Visible;
			this.adapterSettingsE.Visibility = (this._client == null) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Unlike setting Client, this does not call RefreshUI, so the button and visibility states
		/// stay as they were last set.
		/// </summary>
		public void Refresh()
		{
			this.portInputOutputA.Refresh();
			this.portConfigA.Refresh();
			this.portInputOutputB.Refresh();
			this.portConfigB.Refresh();
			this.portInputOutputC.Refresh();
			this.portConfigC.Refresh();
			this.portInputOutputLin.Refresh();
			this.portConfigLin.Refresh();
			this.portInputOutputLout.Refresh();
			this.portConfigLout.Refresh();
			this.adapterSettingsA.Refresh();
			this.adapterSettingsB.Refresh();
			//factory
			this.adapterSettingsD.Refresh();
			this.adapterSettingsE.Refresh();
			this.portInputOutputD.Refresh();
			this.portConfigD.Refresh();
			this.portInputOutputE.Refresh();
			this.portConfigE.Refresh();
		}

		private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
		{
			this.UploadToCard();
		}
		/// <summary>
		/// Does nothing unless connected. Ports A, B, D and E are skipped rather than refused when
		/// their adapter passes the AdapterProgrammer check, while C and the laser ports are always
		/// sent. Ports go one after another, so an exception from one panel stops the ports after
		/// it.
		/// </summary>
		public void UploadToCard()
		{
			if (this._client == null || this._client.Connected == false)
				return;

			bool skip = false;
			if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortA))
			{
				skip = true;
			}
			if(!skip)
				this.portConfigA.UploadToCard(this.portConfigA.PortConfig);

			// skip is reset before each port so one port's result does not carry over to the next.
			skip = false;
			if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortB))
			{
				skip = true;
			}
			if(!skip)
				this.portConfigB.UploadToCard(this.portConfigB.PortConfig);

			this.portConfigC.UploadToCard(this.portConfigC.PortConfig);

			skip = false;
			if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortD))
			{
				skip = true;
			}
			if (!skip)
				this.portConfigD.UploadToCard(this.portConfigD.PortConfig);

			skip = false;
			if (AdapterProgrammer.IsObnelinAdapter(this._client, IOPort.PortE))
			{
				skip = true;
			}
			if (!skip)
				this.portConfigE.UploadToCard(this.portConfigE.PortConfig);

			this.portConfigLin.UploadToCard(this.portConfigLin.PortConfig);
			this.portConfigLout.UploadToCard(this.portConfigLout.PortConfig);
		}

	}
}
