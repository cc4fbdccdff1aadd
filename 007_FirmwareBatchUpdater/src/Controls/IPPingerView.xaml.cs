using System.Windows;
using System.Windows.Controls;

namespace FirmwareBatchUpdater.Controls
{
    /// <summary>
    /// Interaction logic for IPPingerView.xaml
    /// </summary>
    public partial class IPPingerView : UserControl
    {
        public IPPingerView()
        {
            // Loads the visual tree declared in the XAML; named elements exist only after this
            // runs.
            InitializeComponent();
        }
    }
}
