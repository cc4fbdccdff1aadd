// Stand-in for the maker's library: the optics a power correction is built for.
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3;

/// <summary>The number of Z layers of a power correction.</summary>
public enum LAYERS
{
    NONE = 0,
    LAYERS6 = 6,
}

public class OpticalParameters
{
    public LAYERS ZLayers { get; set; }
    public Point3D FieldSize { get; set; }
}
