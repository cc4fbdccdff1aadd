using System.Windows;
using OBNELIN.SPICE3;
using System.Linq;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for IOPortDialog.xaml
    /// </summary>
    public partial class IOPortDialog : Window
    {
        /// <summary>
        /// Gets or sets the selected IOPort.
        /// </summary>
        public IOPort SelectedIOPort
        {
            get { return (IOPort)cmbIOPort.SelectedItem; }
            set { cmbIOPort.SelectedItem = value; }
        }

        /// <summary>
        /// Creates a new instance of the IOPortDialog class.
        /// </summary>
        public IOPortDialog()
        {
            InitializeComponent();
            // The list always holds every IOPort enum value, so selecting index 0 leaves
            // SelectedIOPort non-null whenever the enum has at least one member.
            cmbIOPort.ItemsSource = System.Enum.GetValues(typeof(IOPort)).Cast<IOPort>().ToArray();
            cmbIOPort.SelectedIndex = 0;
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog already closes it, so the
            // Close call that follows adds nothing further.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
