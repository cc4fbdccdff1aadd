// Stand-in for the maker's utilities: a 3-D transformation. The callers only create new ones,
// which are the identity; none reads or sets its terms, so it has none here.
namespace OBNELIN.SPICE3.Utils;

public class Transform3D
{
}
