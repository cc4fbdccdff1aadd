// Stand-in for the maker's library: the axes of a scan head. An Axis value n is bit 1 << n of Axes.
// The first head's extension axes X, Y and Z run on the second head's X, Y and Z channels, which
// are also called zoom Z (Z2), auxiliary and sensor Z (Ext).
using System;

namespace OBNELIN.SPICE3;

[Flags]
public enum Axes
{
    NoAxis = 0,
    NONE = NoAxis,
    X = 1 << 0,
    Y = 1 << 1,
    Z1 = 1 << 2,
    ExtentionX = 1 << 3,
    ExtentionY = 1 << 4,
    ExtentionZ = 1 << 5,
    Both = X | Y,
}

public enum Axis
{
    X = 0,
    Y = 1,
    AXIS2 = 2,
    AXIS3 = 3,
    AXIS4 = 4,
    AXIS5 = 5,
    ZoomZ = AXIS3,
    SensorZ = AXIS5,
}
