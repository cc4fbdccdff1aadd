using System.Windows;

namespace BitmapMarker
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly JobSetup _JobSetup = new JobSetup();
        private readonly SpiLaserInfo _LaserInfo = new SpiLaserInfo();

        public MainWindow()
        {
            this.InitializeComponent();

            // The laser status is the window's data source; the job grid edits the job setup.
            DataContext = _LaserInfo;
            gJob.DataContext = _JobSetup;
        }
    }
}
