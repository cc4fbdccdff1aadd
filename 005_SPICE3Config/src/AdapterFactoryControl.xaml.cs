/*
 * Hosts four pairs of controls, one port configuration control and one adapter control for each of
 * ports A, B, D and E, all in factory mode, and gives every pair one shared client. The Client
 * setter links each adapter control and port control to each other and passes the client to both.
 * GetConfig and SetConfig move per-port settings between the port controls and a GpioConfig,
 * limited to the ports flagged in a ConfigPorts mask. The per-port Save and Load buttons go
 * through save and load, which use file dialogs and report the outcome in message boxes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for AdapterFactoryControl.xaml
    /// </summary>
    public partial class AdapterFactoryControl : UserControl
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both dialogs are reused across calls; save and load reset the title, filter, default
        /// extension and file name each time.
        /// </summary>
        private Microsoft.Win32.OpenFileDialog _LoadAdapterBoardCtrlDlg = new Microsoft.Win32.OpenFileDialog();
        private Microsoft.Win32.SaveFileDialog _SaveAdapterBoardCtrlDlg = new Microsoft.Win32.SaveFileDialog();

        private ClientAPI _Client;

        /// <summary>
        /// Factory mode is switched on for all eight controls once, right after the markup is
        /// loaded.
        /// </summary>
        public AdapterFactoryControl()
        {
            InitializeComponent();

            portConfigA.FactoryMode = true;
            portAAdapter.factoryMode = true;

            portConfigB.FactoryMode = true;
            portBAdapter.factoryMode = true;

            portConfigD.FactoryMode = true;
            portDAdapter.factoryMode = true;

            portConfigE.FactoryMode = true;
            portEAdapter.factoryMode = true;
        }

        public ClientAPI Client
        {
            get
            {
                return _Client;
            }
            // For each port, the adapter control gets the client first, then the two controls are
            // linked to each other, and the port control gets the client last.
            set
            {
                _Client = value;
                portAAdapter.Client = value;
                portAAdapter.PortConfigControl = portConfigA;
                portConfigA.AdapterSettingsControl = portAAdapter;
                portConfigA.Client = value;

                portBAdapter.Client = value;
                portBAdapter.PortConfigControl = portConfigB;
                portConfigB.AdapterSettingsControl = portBAdapter;
                portConfigB.Client = value;

                portDAdapter.Client = value;
                portDAdapter.PortConfigControl = portConfigD;
                portConfigD.AdapterSettingsControl = portDAdapter;
                portConfigD.Client = value;

                portEAdapter.Client = value;
                portEAdapter.PortConfigControl = portConfigE;
                portConfigE.AdapterSettingsControl = portEAdapter;
                portConfigE.Client = value;
            }
        }

        /// <summary>
        /// Ports missing from the mask are left out of the result, e.g. PortA|PortD yields two
        /// entries. Each entry is whatever that control's PortConfig getter returns.
        /// </summary>
        public GpioConfig GetConfig(ConfigPorts ports)
        {
            GpioConfig c = new GpioConfig();
            if (ports.HasFlag(ConfigPorts.PortA))
            {
                c.Ports.Add(IOPort.PORT_A, portConfigA.PortConfig);
            }
            if (ports.HasFlag(ConfigPorts.PortB))
            {
                c.Ports.Add(IOPort.PORT_B, portConfigB.PortConfig);
            }
            if (ports.HasFlag(ConfigPorts.PortD))
            {
                c.Ports.Add(IOPort.PORT_D, portConfigD.PortConfig);
            }
            if (ports.HasFlag(ConfigPorts.PortE))
            {
                c.Ports.Add(IOPort.PORT_E, portConfigE.PortConfig);
            }
            return c;
        }

        /// <summary>
        /// A port is applied only when it is both in the mask and present in gpioConfig, so ports
        /// absent from the config leave their controls unchanged instead of causing a lookup error.
        /// </summary>
        public void SetConfig(GpioConfig gpioConfig, ConfigPorts ports)
        {
            if (ports.HasFlag(ConfigPorts.PortA) && gpioConfig.Ports.ContainsKey(IOPort.PORT_A))
            {
                portConfigA.PortConfig = gpioConfig.Ports[IOPort.PORT_A];
            }
            if (ports.HasFlag(ConfigPorts.PortB) && gpioConfig.Ports.ContainsKey(IOPort.PORT_B))
            {
                portConfigB.PortConfig = gpioConfig.Ports[IOPort.PORT_B];
            }
            if (ports.HasFlag(ConfigPorts.PortD) && gpioConfig.Ports.ContainsKey(IOPort.PORT_D))
            {
                portConfigD.PortConfig = gpioConfig.Ports[IOPort.PORT_D];
            }
            if (ports.HasFlag(ConfigPorts.PortE) && gpioConfig.Ports.ContainsKey(IOPort.PORT_E))
            {
                portConfigE.PortConfig = gpioConfig.Ports[IOPort.PORT_E];
            }
        }



        public void Refresh()
        {
        }

        private void btnPortASave_Click(object sender, RoutedEventArgs e)
        {
            save(portAAdapter.AdapterConfig);
        }

        /// <summary>
        /// load returns null on cancel, on error or on a port mismatch, and then nothing changes.
        /// Otherwise the adapter control takes the loaded config and the port control is given its
        /// Config.
        /// </summary>
        private void btnPortALoad_Click(object sender, RoutedEventArgs e)
        {
            AdapterBoardConfig c = load(IOPort.PORT_A);
            if (c != null)
            {
                portAAdapter.AdapterConfig = c;
                portConfigA.PortConfig = portAAdapter.AdapterConfig.Config;
            }
        }

        private void btnPortBSave_Click(object sender, RoutedEventArgs e)
        {
            save(portBAdapter.AdapterConfig);
        }

        /// <summary>
        /// Same flow as the port A handler, for port B.
        /// </summary>
        private void btnPortBLoad_Click(object sender, RoutedEventArgs e)
        {
            AdapterBoardConfig c = load(IOPort.PORT_B);
            if (c != null)
            {
                portBAdapter.AdapterConfig = c;
                portConfigB.PortConfig = portBAdapter.AdapterConfig.Config;
            }
        }

        private void btnPortDSave_Click(object sender, RoutedEventArgs e)
        {
            save(portDAdapter.AdapterConfig);
        }

        /// <summary>
        /// Same flow as the port A handler, for port D.
        /// </summary>
        private void btnPortDLoad_Click(object sender, RoutedEventArgs e)
        {
            AdapterBoardConfig c = load(IOPort.PORT_D);
            if (c != null)
            {
                portDAdapter.AdapterConfig = c;
                portConfigD.PortConfig = portDAdapter.AdapterConfig.Config;
            }
        }

        private void btnPortESave_Click(object sender, RoutedEventArgs e)
        {
            save(portEAdapter.AdapterConfig);
        }

        /// <summary>
        /// Same flow as the port A handler, for port E.
        /// </summary>
        private void btnPortELoad_Click(object sender, RoutedEventArgs e)
        {
            AdapterBoardConfig c = load(IOPort.PORT_E);
            if (c != null)
            {
                portEAdapter.AdapterConfig = c;
                portConfigE.PortConfig = portEAdapter.AdapterConfig.Config;
            }
        }

        /// <summary>
        /// Writes the given adapter config to the chosen file. Cancelling the dialog does nothing.
        /// Any exception from Save is logged and shown with its full text instead of being passed
        /// to the caller.
        /// </summary>
        private void save(AdapterBoardConfig config)
        {
            _SaveAdapterBoardCtrlDlg.Title = "Save Adapter Board Configuration";
            _SaveAdapterBoardCtrlDlg.Filter = "SP-ICE-3 Adapter Board Configuration Files|*.ab3|All Files|*.*";
            _SaveAdapterBoardCtrlDlg.DefaultExt = ".ab3";
            _SaveAdapterBoardCtrlDlg.FileName = "";

            if (_SaveAdapterBoardCtrlDlg.ShowDialog() == true)
            {
                String fileName = _SaveAdapterBoardCtrlDlg.FileName;
                try
                {
                    config.Save(fileName);
                    MessageBox.Show(
                        String.Format("Adapter Board Configuration successfully saved to the following file:\n'{0}'", fileName),
                        "INFO");
                }
                catch (Exception ex)
                {
                    log.Error(ex, "There was an error saving the Adapter Board Configuration to the following file: " + fileName);
                    MessageBox.Show(ex.ToString(), "ERROR");
                }
            }
        }

        /// <summary>
        /// The Port stored in the file must equal the port of the button that was pressed. A
        /// mismatch is thrown into the same catch as read errors, so c is reset to null and the
        /// caller gets the same result as for a cancelled dialog.
        /// </summary>
        private AdapterBoardConfig load(IOPort port)
        {
            AdapterBoardConfig c = null;
            _LoadAdapterBoardCtrlDlg.Title = "Load Adapter Board Configuration";
            _LoadAdapterBoardCtrlDlg.Filter = "SP-ICE-3 Adapter Board Configuration Files|*.ab3|All Files|*.*";
            _LoadAdapterBoardCtrlDlg.DefaultExt = ".ab3";
            _LoadAdapterBoardCtrlDlg.FileName = "";

            if (_LoadAdapterBoardCtrlDlg.ShowDialog() == true)
            {
                String fileName = _LoadAdapterBoardCtrlDlg.FileName;
                try
                {
                    c = AdapterBoardConfig.Load(fileName);
                    if (c.Port != port)
                    {
                        throw new Exception(string.Format("Adapter Board Configuration in file {0} is for {1}, not {2}!", fileName, c.Port, port));
                    }

                    MessageBox.Show(
                        String.Format("Adapter Board Configuration successfully loaded from file:\n'{0}'", fileName),
                        "INFO");
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Failed to load file.");
                    MessageBox.Show(ex.ToString(), "ERROR");
                    c = null;
                }
            }

            return c;
        }
    }
}
