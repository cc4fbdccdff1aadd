// Stand-in for the maker's library type: the laser's status bits as the card reports them.
using System;

namespace OBNELIN.SPICE3;

[Flags]
public enum LaserStatus
{
    PILOT_ON = 1 << 0,
    LASER_ARMED = 1 << 1,
    ALARM = 1 << 2,
    LASER_ON = 1 << 3,
    NO_STATUS = 0,
    ARMED = LASER_ARMED,
    PILOT = PILOT_ON,
}
