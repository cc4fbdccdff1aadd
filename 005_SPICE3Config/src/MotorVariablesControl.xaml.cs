#region NAMESPACE_REFERENCE .	NET	THE	
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Win32;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
#endregion

namespace SPICE3Config
    {
    #region PUBLIC INTERFACE - MotorVariablesControl
    /// <summary>
    /// This is an UI element that prepares and visualizes the motor variables of 
    /// a SP-ICE-3 control card.
    /// 
    /// Note that the target of this control is a SP-ICE-3 control card connected 
    /// to the XY200 scanner. Use it only in circumstances where a SP-ICE-3 card 
    /// has been installed in a XY200 scanner as catalyst and the motor 
    /// variables of this scanner shall be edited.
    /// </summary>
    /// <remarks>
    /// As data object of this control select an instance of type 
    /// <see cref="MotorVariables"/> and assign it to <see cref="DataContext"/>
    /// of this control.
    /// 
    /// As this data object is a DataContract it can be saved to an XML file and loaded
    /// again later on.
    /// 
    /// As this control uses advanced data binding, you may store multiple configurations
    /// to files, e.g. one per customer, quickly load these files and configure the attached
    /// scanners accordingly.
    /// 
    ///<para>
    /// If an instance of <see cref="ClientAPI"/> is referenced by 
    /// <see cref="Client"/> you may upload the data object to the SP-ICE-3 via 
    /// <see cref="UploadToCard"/>.
    ///</para>
    ///<para>
    /// As this data object is a DataContract it can be saved to an XML file and loaded again 
    /// later on.
    ///</para>
    /// </remarks>
    public partial class MotorVariablesControl : UserControl
        {
        #region DATA
        /// <summary>
        /// One dialog pair per control instance, so the last chosen file name persists between Load
        /// and Save for as long as the control lives.
        /// </summary>
        OpenFileDialog                  _LoadProcCtrlDlg = new OpenFileDialog();
        SaveFileDialog                  _SaveProcCtrlDlg = new SaveFileDialog();
        #endregion

        #region PUBLIC INTERFACE
        /// <summary>
        /// Sets up both file dialogs and fills the four homing-method combo boxes before any
        /// variables are bound.
        /// </summary>
        public MotorVariablesControl()
            {
            InitializeComponent();

            _LoadProcCtrlDlg.Title          = "Load Motor Variables";
            _LoadProcCtrlDlg.Filter         = "SP-ICE-3 Motor Variables|*.pr3|All Files|*.*";
            _LoadProcCtrlDlg.DefaultExt     = ".pr3";

            _SaveProcCtrlDlg.Title          = "Save Motor Variables";
            _SaveProcCtrlDlg.Filter         = "SP-ICE-3 Motor Variables|*.pr3|All Files|*.*";
            _SaveProcCtrlDlg.DefaultExt     = ".pr3";

            // Each combo box lists the HomingMethod enum member names as strings, so its binding
            // has to convert between the name and the enum value.
            cmbMotorHoming0.ItemsSource     = Enum.GetNames(typeof(OBNELIN.SPICE3.HomingMethod));
            cmbMotorHoming1.ItemsSource     = Enum.GetNames(typeof(OBNELIN.SPICE3.HomingMethod));
            cmbMotorHoming2.ItemsSource     = Enum.GetNames(typeof(OBNELIN.SPICE3.HomingMethod));
            cmbMotorHoming3.ItemsSource     = Enum.GetNames(typeof(OBNELIN.SPICE3.HomingMethod));

            refreshUI();
            }//MotorVariablesControl

        ///<inheritdoc cref="OBNELIN.SPICE3.ClientLib.ClientAPI"/>
        public ClientAPI Client
            {
            get { return _Client; }
            set 
                {
                // Assigning a client also replaces the bound variables: a null or disconnected
                // client clears them, and a connected one reads them from the card at once.
                _Client             = value;

                // A client that exists but is not connected gets no read, since GetVariables needs
                // a live link to the card.
                if(_Client == null || !_Client.Connected)
                    {
                    Variables       = null;
                    return;
                    }

                Variables           = _Client.Motor.GetVariables();
                }
            }
        /// <inheritdoc cref="MotorVariables"/>
        public MotorVariables Variables
            {
            get
                {
                // The variables are stored only as the DataContext, so a DataContext of another
                // type reads as null.
                return this.DataContext as MotorVariables;
                }
            set 
                {
                // Every assignment rebinds the whole panel and re-evaluates the upload button.
                this.DataContext    = value;

                refreshUI();
                }
            }
        /// <summary>
        /// Read the current motor variables from the SP-ICE-3 card. Only valid if 
        /// a valid <see cref="ClientAPI"/> object is referenced by 
        /// <see cref="Client"/>, and if the API is connected to the hardware.
        /// </summary>
        public void Refresh()
            {
            // Client must be non-null here; unlike UploadToCard, this method makes no connection
            // check before calling it.
            Variables                       = Client.Motor.GetVariables();
            }
        #endregion

        #region IMPLEMENTATION
        void refreshUI()
            {
            // The button only tracks whether a client is assigned; while the client is
            // disconnected, UploadToCard returns without doing anything.
            btnUploadToCard.IsEnabled       = _Client != null;
            }
        void usrRefresh_Clicked(object sender, EventArgs e)
            {
            if(_Client == null || !_Client.Connected)
                return;

            Variables                       = Client.Motor.GetVariables();
            }
        private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
            {
            UploadToCard();
            }
        /// <summary>
        /// Link to XY200 scanner and load this motor variables to the SP-ICE-3
        /// card. This is only valid for SP-ICE-3 card mounted in a XY200 scanner as
        /// catalyst.
        /// </summary>
        public void UploadToCard()
            {
            // Without a connected client the upload is skipped with no message to the user.
            if(_Client == null || !_Client.Connected)
                return;

            // SetVariables comes before StoreVariables so that what gets stored on the card is the
            // set just sent.
            _Client.Motor.SetVariables(Variables);
            _Client.Motor.StoreVariables();
            }
        private void btnSave_Click(object sender, RoutedEventArgs e)
            {
            if (!_SaveProcCtrlDlg.ShowDialog().GetValueOrDefault())
                return;

            string fileName                 = _SaveProcCtrlDlg.FileName;
            // The chosen file name is copied to the load dialog so the next Load opens on the file
            // just saved.
            _LoadProcCtrlDlg.FileName       = fileName;
            save(fileName);

            MessageBox.Show(string.Format("Motor configuration successfully saved to the following file:\n'{0}'", fileName), "INFO");
            }

        void save(string fileName)
            {
            System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(MotorVariables));
            System.Xml.XmlWriterSettings xmlWriterSettings                      = new System.Xml.XmlWriterSettings() { Indent = true };

            // XmlWriter.Create overwrites an existing file, and Indent keeps the XML readable for
            // hand editing.
            using(System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(fileName, xmlWriterSettings))
                {
                serializer.WriteObject(writer, Variables);
                }
            }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
            {
            if (!_LoadProcCtrlDlg.ShowDialog().GetValueOrDefault())
                return;

            string fileName             = _LoadProcCtrlDlg.FileName;
            // The save dialog is pointed at the loaded file so a later Save defaults to the same
            // file.
            _SaveProcCtrlDlg.FileName   = fileName;
            // A missing file, unreadable file, or malformed XML throws from here, and the success
            // message is then not shown.
            load(fileName);

            MessageBox.Show(string.Format("Motor configuration successfully loaded from file:\n'{0}'", fileName), "INFO");
            }

        void load(string path)
            {
            System.Runtime.Serialization.DataContractSerializer serializer   = new System.Runtime.Serialization.DataContractSerializer(typeof(MotorVariables));

            using(System.IO.FileStream fs        = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                // If the root element deserializes to an object that is not a MotorVariables, the
                // 'as' cast turns it into null and the panel is cleared.
                Variables                       = serializer.ReadObject(fs) as MotorVariables;
                }
            }

        private ClientAPI                                               _Client;
        #endregion
        }
    #endregion
    }
