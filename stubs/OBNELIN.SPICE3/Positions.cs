// Stand-in for the maker's library: the scanner positions a card reports.
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3;

public class Positions
{
    /// <summary>Where the lists put the beam, before any transformation.</summary>
    public Point4D NominalBeforeTransformation { get; set; }

    /// <summary>The position per head after the transformations.</summary>
    public Point4D[] Actual { get; set; }

    /// <summary>The outputs per head channel, as fractions of full scale (1 = half the field width).</summary>
    public Point3D[] Head { get; set; }
}
