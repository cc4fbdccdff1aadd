using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3;
using System;
using System.Windows;
using System.Windows.Controls;


namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for MotfDebugControl.xaml
    /// </summary>
    public partial class MotfDebugControl : UserControl
    {
        private ClientAPI _Client;
        /// <summary>
        /// Gets or sets the type of MOTF source of the module being controlled.
        /// </summary>
        public MotfSourceType SourceType { get; set; }

        /// <summary>
        /// Gets or sets the id of the Quadrature Decoder module being controlled.
        /// </summary>
        public int ModuleID { get; set; }
           
        /// <summary>
        /// Gets or sets the type of encoder controlled.
        /// </summary>
        public EncoderType EncoderType { get; set; }

        /// <summary>
        /// Create a new instance of the MotfDebugControl class.
        /// </summary>
        public MotfDebugControl()
        {
            InitializeComponent();
            this.EncoderType = EncoderType.Main;
            RefreshUI();
        }

        /// <summary>
        /// Gets or sets the client used by the control to communicate with the SP-ICE-3 card.
        /// </summary>
        public ClientAPI Client
        {
            get { return _Client; }
            set
            {
                _Client = value;
                RefreshUI();
            }
        }

        private int getModuleID(EncoderType encoderType)
        {
            switch (encoderType)
            {
                case (EncoderType.Main):
                    // Each call fetches the whole config from the card, so these reads reflect the
                    // card's values rather than the unsaved edits or the ModuleID and SourceType
                    // properties.
                    return Client.Motf.GetConfig().MainSource.ModuleID;
                case (EncoderType.Compensation):
                    return Client.Motf.GetConfig().CompensationSource.ModuleID;
                default:
                    throw new NotImplementedException("Unrecognized EncoderType value.");
            }
        }

        private MotfSourceType getSource(EncoderType encoderType)
        {
            switch (encoderType)
            {
                case (EncoderType.Main):
                    return Client.Motf.GetConfig().MainSource.SourceType;
                case (EncoderType.Compensation):
                    return Client.Motf.GetConfig().CompensationSource.SourceType;
                default:
                    throw new NotImplementedException("Unrecognized EncoderType value.");
            }
        }

        /// <summary>
        /// Updates the UI to the latest state on the card.
        /// </summary>
        public void RefreshUI()
        {
            // Clearing DataContext drops any inherited binding context before the control's own
            // fields are filled in.
            this.DataContext = null;

            // The panel follows the SourceType and ModuleID selected in the config editor.
            if ( _Client == null || !_Client.Connected || SourceType == MotfSourceType.Engine)
            {
                txtEncoderPosition.Clear();
                this.IsEnabled = false;
                return;
            }
            else
            {
                int moduleID = ModuleID;
                // Reading the position requires a connected client; the click handlers below
                // assume the same, since the control is disabled otherwise.
                txtEncoderPosition.Text = _Client.Motf.QuadratureDecoder.ReadEncoderPosition(moduleID).ToString();
                this.IsEnabled = true;
            }


        }

        private void btnGetEncoderPosition_Click(object sender, RoutedEventArgs e)
        {
            int moduleID = ModuleID;
            txtEncoderPosition.Text = _Client.Motf.QuadratureDecoder.ReadEncoderPosition(moduleID).ToString();
        }

        private void btnResetEncoderPosition_Click(object sender, RoutedEventArgs e)
        {
            int moduleID = ModuleID;
            // The reset is followed by a read-back, so the box shows what the card reports rather
            // than an assumed zero.
            _Client.Motf.QuadratureDecoder.ResetEncoderPosition(moduleID);
            txtEncoderPosition.Text = _Client.Motf.QuadratureDecoder.ReadEncoderPosition(moduleID).ToString();
        }
    }
}
