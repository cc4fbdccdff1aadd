// Stand-in for the maker's library: the process variables a card holds.
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3;

public class ProcessVariables
{
    /// <summary>The global transformation applied to every list.</summary>
    public Transform3D Transformation { get; set; } = new Transform3D();
}
