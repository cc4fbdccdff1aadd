using System.Windows;
using System.Windows.Controls;
using OBNELIN.SPICE3.Utils;

namespace SPICE3Config
{
    /// <summary>
    /// Interaction logic for Point3DControl.xaml
    /// </summary>
    public partial class Point3DControl : UserControl
    {
        /// <summary>
        /// DependencyProperty for the Point property of the control.
        /// </summary>
        public static readonly DependencyProperty PointProperty =
            DependencyProperty.Register("Point", typeof(Point3D), typeof(Point3DControl));

        /// <summary>
        /// Gets or sets the point shown by the control.
        /// </summary>
        public Point3D Point
        {
            get { return (Point3D)this.GetValue(PointProperty); }
            set 
            {
                // Setting DataContext here lets the X, Y and Z text boxes bind to the point, but
                // WPF binding to Point calls SetValue directly and bypasses this setter.
                this.DataContext = value;
                this.SetValue(PointProperty, value); 
            }
        }
        /// <summary>
        /// Create a new instance of the Point3DControl class.
        /// </summary>
        public Point3DControl()
        {
            InitializeComponent();
        }
    }
}
