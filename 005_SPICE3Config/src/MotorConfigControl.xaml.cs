#region NAMESPACE_REFERENCE .	NET	THE	
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Collections.Generic;
using Microsoft.Win32;
#endregion

namespace SPICE3Config
    {
    #region PUBLIC INTERFACE - MotorConfigControl
    /// <summary>
    /// This is an UI element that visualizes and edit the motor configuration of 
    /// a SP-ICE-3 control card.
    /// 
    /// Note that the target of this control is a SP-ICE-3 control card connected 
    /// to the XY200 scanner. Use it only in circumstances where a SP-ICE-3 card 
    /// has been installed in a XY200 scanner as catalyst and the motor 
    /// variables of this scanner shall be edited.
    /// </summary>
    /// <remarks>
    /// As data object of this control select an instance of type 
    /// <see cref="MotorConfig"/> and assign it to <see cref="Control.DataContext"/>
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
    /// If an instance of <see cref="OBNELIN.SPICE3.ClientLib.ClientAPI"/> is referenced by 
    /// <see cref="Client"/> you may upload the data object to the SP-ICE-3 via 
    /// <see cref="UploadToCard"/>.
    ///</para>
    ///<para>
    /// As this data object is a DataContract it can be saved to an XML file and loaded
    /// again later on.
    ///</para>
    /// </remarks>
    public partial class MotorConfigControl : UserControl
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
        /// Sets up both file dialogs and fills the four soft-limit combo boxes before any
        /// configuration is bound.
        /// </summary>
        public MotorConfigControl()
            {
            InitializeComponent();

            _LoadProcCtrlDlg.Title      = "Load Motor Config";
            _LoadProcCtrlDlg.Filter     = "SP-ICE-3 Motor Config|*.pr3|All Files|*.*";
            _LoadProcCtrlDlg.DefaultExt = ".pr3";

            _SaveProcCtrlDlg.Title      = "Save Motor Config";
            _SaveProcCtrlDlg.Filter     = "SP-ICE-3 Motor Config|*.pr3|All Files|*.*";
            _SaveProcCtrlDlg.DefaultExt = ".pr3";

            // Each combo box lists the Limit enum member names as strings, so its binding has to
            // convert between the name and the enum value.
            cmbEnableSoftLimit0.ItemsSource = Enum.GetNames(typeof(OBNELIN.SPICE3.Limit));
            cmbEnableSoftLimit1.ItemsSource = Enum.GetNames(typeof(OBNELIN.SPICE3.Limit));
            cmbEnableSoftLimit2.ItemsSource = Enum.GetNames(typeof(OBNELIN.SPICE3.Limit));
            cmbEnableSoftLimit3.ItemsSource = Enum.GetNames(typeof(OBNELIN.SPICE3.Limit));

            // With no client assigned yet, this leaves the upload button disabled.
            refreshUI();
            }//MotorConfigControl

        ///<inheritdoc cref="OBNELIN.SPICE3.ClientLib.ClientAPI"/>
        public OBNELIN.SPICE3.ClientLib.ClientAPI Client
            {
            get { return _Client; }
            // Assigning a client also replaces the bound configuration: a null or disconnected
            // client clears it, and a connected one reads it from the card at once.
            set 
                {
                _Client         = value;

                // A client that exists but is not connected gets no read, since GetConfig needs a
                // live link to the card.
                if(_Client == null || !_Client.Connected)
                    {
                    Config      = null;
                    return;
                    }

                Config          = _Client.Motor.GetConfig();
                }
            }
        /// <inheritdoc cref="MotorConfig"/>
        public OBNELIN.SPICE3.MotorConfig Config
            {
            // The configuration is stored only as the DataContext, so anything else that sets
            // DataContext changes what this property returns; a DataContext of another type reads
            // as null.
            get { return this.DataContext as OBNELIN.SPICE3.MotorConfig; }
            set 
                {
                // Every assignment rebinds the whole panel and re-evaluates the upload button.
                this.DataContext = value; 
                refreshUI();
                }
            }
        /// <summary>
        /// Read the current motor configuration from the SP-ICE-3 card. Only valid if 
        /// a valid <see cref="OBNELIN.SPICE3.ClientLib.ClientAPI"/> object is 
        /// referenced by <see cref="Client"/>, and if the API is connected to 
        /// the hardware.
        /// </summary>
        public void Refresh()
            {
            // Client must be non-null here; unlike UploadToCard, this method makes no connection
            // check before calling it.
            Config                      = Client.Motor.GetConfig();
            }
        #endregion

        #region IMPLEMENTATION
        void refreshUI()
            {
            // The button only tracks whether a client is assigned, so it can be enabled while the
            // client is disconnected; UploadToCard then returns without doing anything.
            btnUploadToCard.IsEnabled   = _Client != null;
            }
        void usrRefresh_Clicked(object sender, EventArgs e)
            {
            if(_Client == null || !_Client.Connected)
                return;

            Config                      = Client.Motor.GetConfig();
            }
        private void btnUploadToCard_Click(object sender, RoutedEventArgs e)
            {
            UploadToCard();
            }
        /// <summary>
        /// Link to XY200 scanner and load this motor configuration to the SP-ICE-3
        /// card. This is only valid for SP-ICE-3 card mounted in a XY200 scanner as
        /// catalyst.
        /// </summary>
        public void UploadToCard()
            {
            // Without a connected client the upload is skipped with no message to the user.
            if(_Client == null || !_Client.Connected)
                return;

            // SetConfig comes before StoreConfig so that what gets stored on the card is the
            // configuration just sent.
            _Client.Motor.SetConfig(Config);
            _Client.Motor.StoreConfig();
            }
        private void btnSave_Click(object sender, RoutedEventArgs e)
            {
            if(!_SaveProcCtrlDlg.ShowDialog().GetValueOrDefault())
                return;

            string fileName             = _SaveProcCtrlDlg.FileName;
            // The chosen file name is copied to the load dialog so the next Load opens on the file
            // just saved.
            _LoadProcCtrlDlg.FileName   = fileName;
            save(fileName);

            MessageBox.Show(string.Format("Motor configuration successfully saved to the following file:\n'{0}'", fileName), "INFO");
            }

        void save(string fileName)
            {
            System.Runtime.Serialization.DataContractSerializer serializer  = new System.Runtime.Serialization.DataContractSerializer(typeof(OBNELIN.SPICE3.MotorConfig));
            System.Xml.XmlWriterSettings xmlWriterSettings                  = new System.Xml.XmlWriterSettings() { Indent = true };

            // XmlWriter.Create overwrites an existing file, and Indent keeps the XML readable for
            // hand editing. If Config is null, an element carrying no configuration is written.
            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(fileName, xmlWriterSettings))
                {
                serializer.WriteObject(writer, Config);
                }
            }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
            {
            if(!_LoadProcCtrlDlg.ShowDialog().GetValueOrDefault())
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
            System.Runtime.Serialization.DataContractSerializer serializer  = new System.Runtime.Serialization.DataContractSerializer(typeof(OBNELIN.SPICE3.MotorConfig));

            using(System.IO.FileStream fs      = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                // If the root element deserializes to an object that is not a MotorConfig, the
                // 'as' cast turns it into null and the panel is cleared.
                Config                      = serializer.ReadObject(fs) as OBNELIN.SPICE3.MotorConfig;
                }
            }

        private OBNELIN.SPICE3.ClientLib.ClientAPI                                  _Client;
        #endregion
        }
    #endregion
    }
