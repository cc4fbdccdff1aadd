// Stand-in for the maker's Utils library type: a point in the plane. A struct, as its callers
// read fields of this type that they never assign.
namespace OBNELIN.SPICE3.Utils;

public struct Point2D
{
    public double X { get; set; }
    public double Y { get; set; }
}
