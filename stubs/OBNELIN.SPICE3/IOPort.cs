// Stand-in for the maker's library: the card's I/O ports. Callers name them in three schemes;
// names that mean one port share its value. The adapter boards sit on ports A, B, D and E; those
// on A and B (AdapterA, AdapterB) can configure themselves.
namespace OBNELIN.SPICE3;

public enum IOPort
{
    PortA,
    PortB,
    PortC,
    PortD,
    PortE,
    LaserIn,
    LaserOut,
    PORT_A = PortA,
    PORT_B = PortB,
    PORT_D = PortD,
    PORT_E = PortE,
    AdapterA = PortA,
    AdapterB = PortB,
}
