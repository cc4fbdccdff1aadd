// Stand-in for the maker's utilities: a point or size in three dimensions.
using System.Globalization;

namespace OBNELIN.SPICE3.Utils;

public struct Point3D
{
    public Point3D(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3D operator *(Point3D p, double factor) => new Point3D(p.X * factor, p.Y * factor, p.Z * factor);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}; {1}; {2}", X, Y, Z);
}
