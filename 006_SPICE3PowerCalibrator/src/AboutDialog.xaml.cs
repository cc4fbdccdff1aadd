using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace SPICE3PowerCalibrator
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public string DllName { get; set; }
        public string DllVersion { get; set; }
        public string Copyright { get; set; }

        public AboutDialog()
        {
            DllName = System.Windows.Forms.Application.ProductName;
            DllVersion = System.Windows.Forms.Application.ProductVersion;
            var attr = Assembly.GetEntryAssembly().GetCustomAttribute(typeof(AssemblyCopyrightAttribute));
            var dllCopyright = attr != null ? (attr as AssemblyCopyrightAttribute).Copyright : "Unknown";
            Copyright = dllCopyright ?? "";
            // The properties raise no change notifications, so they and DataContext must be set
            // before InitializeComponent creates the bindings.
            DataContext = this;
            Owner = Application.Current.MainWindow; //Set Main Window
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
