// Stand-in for the maker's Utils library type: a point of whole numbers in space. A struct, as
// its callers read fields of this type that they never assign.
namespace OBNELIN.SPICE3.Utils;

public struct Point3DInt
{
    public Point3DInt(int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }

    public override string ToString() => $"{X}; {Y}; {Z}";
}
