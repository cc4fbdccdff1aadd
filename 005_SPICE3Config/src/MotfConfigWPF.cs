/*
 * Lets WPF fields edit each X, Y and Z component of a MotfConfig's MainDirection,
 * CompensationDirection and Offset points as separate double properties. MotfControl wraps each
 * config it is given in a new instance of this class and makes it the DataContext for the editor's
 * bindings. Each getter reads one component from the current Config. Each setter builds a whole
 * new Point3D, with that component replaced and the other two copied, and assigns it back through
 * the config's property.
 */
using OBNELIN.SPICE3.Utils;
using OBNELIN.SPICE3;

namespace SPICE3Config
{
    // 'wrapper' class so a Point3D object can be dynamically bound between the WPF control and the MotfConfig object
    class MotfConfigWPF : System.Windows.DependencyObject
    {
        /// <summary>
        /// While this is null, every getter returns 0 and every setter drops its value.
        /// </summary>
        public MotfConfig Config { get; set; }

        public double MainDirectionX
        {
            get { return Config == null ? 0 : Config.MainDirection.X; }
            // The other two components are read at the time of the call, so edits to separate axes
            // add up: with MainDirection (1, 2, 3), setting X to 4 and then Y to 5 leaves (4, 5,
            // 3).
            set { if (Config != null) Config.MainDirection = new Point3D(value, Config.MainDirection.Y, Config.MainDirection.Z); }
        }
        public double MainDirectionY
        {
            get { return Config == null ? 0 : Config.MainDirection.Y; }
            set { if (Config != null) Config.MainDirection = new Point3D(Config.MainDirection.X, value, Config.MainDirection.Z); }
        }
        public double MainDirectionZ
        {
            get { return Config == null ? 0 : Config.MainDirection.Z; }
            set { if (Config != null) Config.MainDirection = new Point3D(Config.MainDirection.X, Config.MainDirection.Y, value); }
        }



        public double CompensationDirectionX
        {
            get { return Config == null ? 0 : Config.CompensationDirection.X; }
            set { if (Config != null) Config.CompensationDirection = new Point3D(value, Config.CompensationDirection.Y, Config.CompensationDirection.Z); }
        }
        public double CompensationDirectionY
        {
            get { return Config == null ? 0 : Config.CompensationDirection.Y; }
            set { if (Config != null) Config.CompensationDirection = new Point3D(Config.CompensationDirection.X, value, Config.CompensationDirection.Z); }
        }
        public double CompensationDirectionZ
        {
            get { return Config == null ? 0 : Config.CompensationDirection.Z; }
            set { if (Config != null) Config.CompensationDirection = new Point3D(Config.CompensationDirection.X, Config.CompensationDirection.Y, value); }
        }


        public double OffsetX
        {
            get { return Config == null ? 0 : Config.Offset.X; }
            set { if (Config != null) Config.Offset = new Point3D(value, Config.Offset.Y, Config.Offset.Z); }
        }
        public double OffsetY
        {
            get { return Config == null ? 0 : Config.Offset.Y; }
            set { if (Config != null) Config.Offset = new Point3D(Config.Offset.X, value, Config.Offset.Z); }
        }
        public double OffsetZ
        {
            get { return Config == null ? 0 : Config.Offset.Z; }
            set { if (Config != null) Config.Offset = new Point3D(Config.Offset.X, Config.Offset.Y, value); }
        }
    }
}
