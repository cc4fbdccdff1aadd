/*
 * Modal dialog where the user picks which configuration sections and ports to load from or save to
 * a configuration file, and which file to use. The caller passes a Mode and starting flags, and
 * the flags are held in a ConfigSectionWPF set as DataContext, whose bool properties each switch
 * one flag bit. The chosen file name is kept in FileName, which the file picker updates and the
 * name box updates when it loses focus. OK validates the selection and the file before setting
 * DialogResult, and the caller then reads getSections, getPorts, FileName and, in Load mode,
 * UploadToCard.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SPICE3Config
{
  using System.IO;
  using OBNELIN.SPICE3.Utils.FileHandling;

  public partial class ConfigDialog : Window
  {
    /// <summary>
    /// Working copy of the section and port flags, and its two fields are what getSections and
    /// getPorts return. Each bool property maps one flag: the getter tests it with HasFlag, setting
    /// true ORs the bit in, and setting false ANDs with its complement, so other bits stay. For
    /// example, with Section holding only Laser, setting Scanner true gives Laser|Scanner, and
    /// setting Laser false then leaves only Scanner.
    /// </summary>
    internal class ConfigSectionWPF : DependencyObject
    {
      public ConfigPorts Port;
      public ConfigSections Section;

      public bool Scanner
      {
        get { return Section.HasFlag(ConfigSections.Scanner); }
        set { if (value) Section |= ConfigSections.Scanner; else Section &= ~ConfigSections.Scanner; }
      }

      public bool Laser
      {
        get { return Section.HasFlag(ConfigSections.Laser); }
        set { if (value) Section |= ConfigSections.Laser; else Section &= ~ConfigSections.Laser; }
      }

      public bool Process
      {
        get { return Section.HasFlag(ConfigSections.Process); }
        set { if (value) Section |= ConfigSections.Process; else Section &= ~ConfigSections.Process; }
      }

      public bool MotF
      {
        get { return Section.HasFlag(ConfigSections.MotF); }
        set { if (value) Section |= ConfigSections.MotF; else Section &= ~ConfigSections.MotF; }
      }

      public bool Ports
      {
        get { return Section.HasFlag(ConfigSections.Ports); }
        set { if (value) Section |= ConfigSections.Ports; else Section &= ~ConfigSections.Ports; }
      }

      /// <summary>
      /// Port properties change only the Port field and section properties only the Section field.
      /// </summary>
      public bool PortA
      {
        get { return Port.HasFlag(ConfigPorts.PortA); }
        set { if (value) Port |= ConfigPorts.PortA; else Port &= ~ConfigPorts.PortA; }
      }

      public bool PortB
      {
        get { return Port.HasFlag(ConfigPorts.PortB); }
        set { if (value) Port |= ConfigPorts.PortB; else Port &= ~ConfigPorts.PortB; }
      }

      public bool PortC
      {
        get { return Port.HasFlag(ConfigPorts.PortC); }
        set { if (value) Port |= ConfigPorts.PortC; else Port &= ~ConfigPorts.PortC; }
      }

      public bool PortD
      {
        get { return Port.HasFlag(ConfigPorts.PortD); }
        set { if (value) Port |= ConfigPorts.PortD; else Port &= ~ConfigPorts.PortD; }
      }

      public bool PortE
      {
        get { return Port.HasFlag(ConfigPorts.PortE); }
        set { if (value) Port |= ConfigPorts.PortE; else Port &= ~ConfigPorts.PortE; }
      }

      public bool LaserIn
      {
        get { return Port.HasFlag(ConfigPorts.LaserIn); }
        set { if (value) Port |= ConfigPorts.LaserIn; else Port &= ~ConfigPorts.LaserIn; }
      }

      public bool LaserOut
      {
        get { return Port.HasFlag(ConfigPorts.LaserOut); }
        set { if (value) Port |= ConfigPorts.LaserOut; else Port &= ~ConfigPorts.LaserOut; }
      }

      public bool Spi
      {
        get { return Section.HasFlag(ConfigSections.Spi); }
        set { if (value) Section |= ConfigSections.Spi; else Section &= ~ConfigSections.Spi; }
      }

      public bool QuadratureDecoder
      {
        get { return Section.HasFlag(ConfigSections.QuadratureDecoder); }
        set { if (value) Section |= ConfigSections.QuadratureDecoder; else Section &= ~ConfigSections.QuadratureDecoder; }
      }

      public bool System
      {
        get { return Section.HasFlag(ConfigSections.System); }
        set { if (value) Section |= ConfigSections.System; else Section &= ~ConfigSections.System; }
      }
    }

    #region controller's statics
    public string FileName { get; private set; }
    public bool UploadToCard { get; set; }
    #endregion controller's statics

    #region controller's privates
    /// <summary>
    /// Fixed for the dialog's life; it picks the file dialog, the OK checks and whether the upload
    /// box is shown.
    /// </summary>
    private Mode _mode;
    private OpenFileDialog _OpenFileDlg = new OpenFileDialog();
    private SaveFileDialog _SaveFileDlg = new SaveFileDialog();
    #endregion controller's privates

    #region c'tor
    public ConfigDialog(Window owner, Mode mode, ConfigSections sections, ConfigPorts ports, string filename = null)
    {
      _mode = mode;
      Owner = owner;
      InitializeComponent();

      _OpenFileDlg.Title = "Load Configuration Set";
      _OpenFileDlg.Filter = "SP-ICE-3 Configuration Set Files|*.cfg|All Files|*.*";
      _OpenFileDlg.DefaultExt = ".cfg";

      _SaveFileDlg.Title = "Save Configuration Set";
      _SaveFileDlg.Filter = "SP-ICE-3 Configuration Set Files|*.cfg|All Files|*.*";
      _SaveFileDlg.DefaultExt = ".cfg";
      // The built-in overwrite question is off because btnOK_Click asks it itself in Save mode,
      // which also covers names typed by hand.
      _SaveFileDlg.OverwritePrompt = false;

      ConfigSectionWPF csw = new ConfigSectionWPF();
      csw.Port = ports;
      csw.Section = sections;

      DataContext = csw;
      // With no file name, FileName stays null, so OK is refused until a name is picked or typed.
      if (filename != null)
      {
        FileName = filename;
        txtFileName.Text = filename;
        _OpenFileDlg.FileName = filename;
        _SaveFileDlg.FileName = filename;
      }

      switch (_mode)
      {
        case Mode.Load:
          {
            Title = "Load Configuration Set";
            // Upload to card is only offered when loading; the box is filled when the dialog
            // loads, so UploadToCard set after the constructor and before showing still counts.
            Loaded += (s, e) => chkUploadToCard.IsChecked = UploadToCard;
            chkUploadToCard.Visibility = Visibility.Visible;
            break;
          }
        case Mode.Save:
          {
            Title = "Save Configuration Set";
            chkUploadToCard.Visibility = Visibility.Collapsed;
            break;
          }
        // Any Mode other than Load or Save fails at construction.
        default:
          {
            throw new NotImplementedException("ConfigDialog: unexpected Mode");
          }
      }
    }

    /// <summary>
    /// Reads the flags from DataContext, so it returns the user's edits, not the values passed to
    /// the constructor.
    /// </summary>
    public ConfigPorts getPorts()
    {
      return (DataContext as ConfigSectionWPF).Port;
    }

    public ConfigSections getSections()
    {
      return (DataContext as ConfigSectionWPF).Section;
    }

    /// <summary>
    /// In WPF, resizing the window by hand turns SizeToContent off; setting it back to Height after
    /// each size change keeps the height fitted to the content while the width stays as resized.
    /// </summary>
    private void ConfigDialog_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
      (sender as Window).SizeToContent = SizeToContent.Height;
    }
    #endregion c'tor

    #region UI-Events
    private void btnSelectFile_Click(object sender, RoutedEventArgs e)
    {
      switch (_mode)
      {
        case Mode.Load:
          {
            // ShowDialog returns a nullable bool and only true counts, so cancel or a null result
            // leaves FileName and the text box as they were.
            if (true != _OpenFileDlg.ShowDialog())
              return;
            FileName = _OpenFileDlg.FileName;
            // The chosen name also becomes the other file dialog's starting name.
            _SaveFileDlg.FileName = FileName;
            txtFileName.Text = FileName;
            break;
          }
        case Mode.Save:
          {
            if (true != _SaveFileDlg.ShowDialog())
              return;
            FileName = _SaveFileDlg.FileName;
            _OpenFileDlg.FileName = FileName;
            txtFileName.Text = FileName;
            break;
          }
        default:
          {
            throw new NotImplementedException("ConfigDialog: unexpected Mode");
          }
      }
    }

    /// <summary>
    /// Checks the seven port boxes, A to E plus LaserIn and LaserOut; no Port bit is set here
    /// directly.
    /// </summary>
    private void btnSelectAllPorts_Click(object sender, RoutedEventArgs e)
    {
      chkPortA.IsChecked = true;
      chkPortB.IsChecked = true;
      chkPortC.IsChecked = true;
      chkPortD.IsChecked = true;
      chkPortE.IsChecked = true;
      chkLaserIn.IsChecked = true;
      chkLaserOut.IsChecked = true;
    }

    private void btnUnselectAllPorts_Click(object sender, RoutedEventArgs e)
    {
      chkPortA.IsChecked = false;
      chkPortB.IsChecked = false;
      chkPortC.IsChecked = false;
      chkPortD.IsChecked = false;
      chkPortE.IsChecked = false;
      chkLaserIn.IsChecked = false;
      chkLaserOut.IsChecked = false;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      // Checks run in this order and stop at the first failure, leaving the dialog open: no
      // section chosen, blank name, then an existing file in Save mode (Cancel keeps the dialog
      // open) or a missing file in Load mode. An empty port selection is not checked.
      if (ConfigSections.None == getSections())
      {
        MessageBox.Show("Provided selection is empty. Please select at least one section...", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }

      if (string.IsNullOrWhiteSpace(FileName))
      {
        MessageBox.Show("No file name provided. Please select a valid file name", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }

      if ((_mode == Mode.Save) && (File.Exists(FileName)))
      {
        if (false == (MessageBox.Show("File exists... overwrite ?", "Confirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK))
          return;
      }

      if ((_mode == Mode.Load) && (false == File.Exists(FileName)))
      {
        MessageBox.Show("File not found...", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // On a window shown with ShowDialog, this value is what ShowDialog returns.
      DialogResult = true;
      Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      // The caller's ShowDialog gets false.
      DialogResult = false;
      Close();
    }

    private void chkUploadToCard_Click(object sender, RoutedEventArgs e)
    {
      // The Click handler only fires on user clicks, so the checked state set on load does not
      // raise it.
      UploadToCard = chkUploadToCard.IsChecked.Value;
    }

    /// <summary>
    /// Typed names reach FileName only here, when focus leaves the box, and btnOK_Click checks
    /// FileName, not the box text.
    /// </summary>
    private void txtFileName_LostFocus(object sender, RoutedEventArgs e)
    {
      FileName = txtFileName.Text;
    }
    #endregion UI-Events
  }
}
