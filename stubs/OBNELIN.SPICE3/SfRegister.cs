// Stand-in for the maker's library: the special-function input registers of the card's I/O unit.
// Each register X has a flags enum XBits naming its bits. On the stand-in card they hold the
// limit switches of the four motor axes (_0 lower, _1 upper): their state, and their edges.
using System;

namespace OBNELIN.SPICE3;

public enum SfRegister
{
    LimitState,
    LimitEdge,
}

[Flags]
public enum LimitStateBits
{
    Limit0_0 = 1 << 0, Limit0_1 = 1 << 1, Limit1_0 = 1 << 2, Limit1_1 = 1 << 3,
    Limit2_0 = 1 << 4, Limit2_1 = 1 << 5, Limit3_0 = 1 << 6, Limit3_1 = 1 << 7,
}

[Flags]
public enum LimitEdgeBits
{
    Limit0_0Rise = 1 << 0, Limit0_0Fall = 1 << 1, Limit0_1Rise = 1 << 2, Limit0_1Fall = 1 << 3,
    Limit1_0Rise = 1 << 4, Limit1_0Fall = 1 << 5, Limit1_1Rise = 1 << 6, Limit1_1Fall = 1 << 7,
    Limit2_0Rise = 1 << 8, Limit2_0Fall = 1 << 9, Limit2_1Rise = 1 << 10, Limit2_1Fall = 1 << 11,
    Limit3_0Rise = 1 << 12, Limit3_0Fall = 1 << 13, Limit3_1Rise = 1 << 14, Limit3_1Fall = 1 << 15,
}
