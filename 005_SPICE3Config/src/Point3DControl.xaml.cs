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
        /// DependencyProperty for the Point property of the control. Its callback hands each new
        /// point to the text boxes' panel, also when binding, a style or XAML sets it; the panel,
        /// not the control, gets it, so a binding of Point keeps the control's own DataContext.
        /// </summary>
        public static readonly DependencyProperty PointProperty =
            DependencyProperty.Register("Point", typeof(Point3D), typeof(Point3DControl),
                new PropertyMetadata((d, e) => ((FrameworkElement)((Point3DControl)d).Content).DataContext = e.NewValue));

        /// <summary>
        /// Gets or sets the point shown by the control.
        /// </summary>
        public Point3D Point
        {
            get { return (Point3D)this.GetValue(PointProperty); }
            set 
            {
                // Setting DataContext here lets the X, Y and Z text boxes bind to the point; WPF
                // binding to Point calls SetValue directly and reaches them through the callback.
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
