// Stand-in for the maker's client library: a list of commands to load onto the card with
// List.Set. Each command is recorded as what it does to the stand-in card when the list runs.
using System;
using System.Collections.Generic;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.ClientLib;

public class CommandList
{
    internal readonly List<Action<StandInCard>> Commands = new();

    /// <summary>What the flag does is not known from the callers; it is not used (nor in AppendLaserOn).</summary>
    public void AppendMagnificationAbs(double magnification, bool flag) => Commands.Add(card => card.State<ScannerState>().Nominal.M = magnification);

    public void AppendJumpAbs(double x, double y, double z)
        => Commands.Add(card => card.State<ScannerState>().Nominal = new Point4D(x, y, z, card.State<ScannerState>().Nominal.M));

    public void AppendLaserOn() => Commands.Add(card => card.State<LaserState>().Switch(LaserStatus.LASER_ON, true));

    /// <summary>The laser is on for the pulses and off again after them.</summary>
    public void AppendLaserOn(int pulses, bool flag) => Commands.Add(card => card.State<LaserState>().PulsesFired += pulses);

    public void AppendLaserOff() => Commands.Add(card => card.State<LaserState>().Switch(LaserStatus.LASER_ON, false));
}
