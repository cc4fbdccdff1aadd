// Stand-in for the maker's utilities: 005 imports OBNELIN.SPICE3.Utils.FileHandling but uses
// nothing from it; this empty type only makes the namespace exist.
namespace OBNELIN.SPICE3.Utils.FileHandling;

internal static class Namespace
{
}
