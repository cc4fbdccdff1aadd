// Stand-in for the maker's client library: 002 imports OBNELIN.SPICE3.ClientLib.Data but uses
// nothing from it; this empty type only makes the namespace exist.
namespace OBNELIN.SPICE3.ClientLib.Data;

internal static class Namespace
{
}
