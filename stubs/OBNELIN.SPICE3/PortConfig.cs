// Stand-in for the maker's library: how one I/O port is set up (IO level, direction per pin group,
// polarity and multiplexer function per pin), and what each port of the stand-in card offers.
// The stand-in card only does general purpose I/O: function 0 of a pin is its plain input or
// output, functions 1-3 are reserved.
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.SPICE3;

public enum IODirection
{
    Input = 0,
    Output = 1,
}

public enum IOVoltage
{
    Disable,
    Voltage3v3,
    Voltage5v0,
}

public enum PinAction
{
    /// <summary>The pins whose bit is set become active, the others inactive.</summary>
    Activate,
}

public class PortConfig
{
    public int[] Functions { get; set; } = new int[0];
    public Polarity[] Polarities { get; set; } = new Polarity[0];
    public IODirection[] Directions { get; set; } = new IODirection[0];
    public IOVoltage IOLevel { get; set; }

    static readonly IODirection[] InOut = { IODirection.Input, IODirection.Output };
    static readonly IOVoltage[] Levels = { IOVoltage.Disable, IOVoltage.Voltage3v3, IOVoltage.Voltage5v0 };

    /// <summary>Pin prefix, pin count, pins per group, directions and IO levels of each port.</summary>
    static readonly Dictionary<IOPort, (string Prefix, int Pins, int PinsPerGroup, IODirection[] Directions, IOVoltage[] Levels)> Layouts = new()
    {
        [IOPort.PortA] = ("A", 16, 4, InOut, Levels),
        [IOPort.PortB] = ("B", 16, 4, InOut, Levels),
        [IOPort.PortC] = ("C", 8, 4, InOut, new IOVoltage[0]),
        [IOPort.PortD] = ("D", 8, 4, InOut, Levels),
        [IOPort.PortE] = ("E", 8, 4, InOut, Levels),
        [IOPort.LaserIn] = ("LI", 8, 8, new[] { IODirection.Input }, new IOVoltage[0]),
        [IOPort.LaserOut] = ("LO", 8, 8, new[] { IODirection.Output }, new IOVoltage[0]),
    };

    public static readonly Dictionary<IOPort, string> PinPrefix = Layouts.ToDictionary(l => l.Key, l => l.Value.Prefix);

    public static int GetPinCount(IOPort port) => Layouts[port].Pins;
    public static int GetPinsPerGroup(IOPort port) => Layouts[port].PinsPerGroup;
    public static int GetGroupCount(IOPort port) => GetPinCount(port) / GetPinsPerGroup(port);
    public static IODirection[] GetSupportedDirections(IOPort port) => Layouts[port].Directions.ToArray();
    public static bool SupportsInOut(IOPort port) => Layouts[port].Directions.Length > 1;
    public static IEnumerable<IOVoltage> GetSupportedIOLevels(IOPort port) => Layouts[port].Levels;
    public static bool SupportsIOLevel(IOPort port) => Layouts[port].Levels.Length > 0;

    /// <summary>The name of each function of each pin, [pin][function], as input and as output.</summary>
    public static string[][] GetInputLabels(IOPort port) => Labels(port, "Input");
    public static string[][] GetOutputLabels(IOPort port) => Labels(port, "Output");

    static string[][] Labels(IOPort port, string io)
        => Enumerable.Range(0, GetPinCount(port)).Select(pin => new[] { $"{PinPrefix[port]}.{pin} {io}", "", "", "" }).ToArray();

    /// <summary>A port's setup as the card starts: each group on its first direction, each pin
    /// active high on function 0, the first IO level.</summary>
    internal static PortConfig Default(IOPort port) => new PortConfig
    {
        Directions = Enumerable.Repeat(GetSupportedDirections(port).First(), GetGroupCount(port)).ToArray(),
        Polarities = new Polarity[GetPinCount(port)],
        Functions = new int[GetPinCount(port)],
        IOLevel = GetSupportedIOLevels(port).FirstOrDefault(),
    };
}

/// <summary>Port setups by port.</summary>
public class PortConfigCollection
{
    public Dictionary<IOPort, PortConfig> Ports { get; set; } = new();
}

/// <summary>The GPIO setup of several ports, as a configuration set carries it.</summary>
public class GpioConfig : PortConfigCollection
{
}
