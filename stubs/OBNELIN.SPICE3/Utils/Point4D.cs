// Stand-in for the maker's utilities: a point in three dimensions with a magnification M, or the
// values of four motor axes.
using System.Globalization;

namespace OBNELIN.SPICE3.Utils;

public struct Point4D
{
    public Point4D(double x, double y, double z, double m)
    {
        X = x;
        Y = y;
        Z = z;
        M = m;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double M { get; set; }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}; {1}; {2}; {3}", X, Y, Z, M);
}
