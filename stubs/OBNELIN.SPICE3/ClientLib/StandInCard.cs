// Stand-in for the SP-ICE-3 card, a device that is not here: one card held in memory, reached
// only through loopback. Its serial number comes from SPICE3_STANDIN_SERIAL (default SP300042).
// Each sub-API keeps its part of the card's state in this object.
using System;
using System.Collections.Generic;

namespace OBNELIN.SPICE3.ClientLib;

internal class StandInCard
{
    public static readonly StandInCard Instance = new StandInCard();

    public string SerialNumber { get; } = Environment.GetEnvironmentVariable("SPICE3_STANDIN_SERIAL") is { Length: > 0 } s ? s : "SP300042";

    /// <summary>The number after the "SP3" prefix, as discovery by pinging ranges over it.</summary>
    public int SerialRangeNumber => int.TryParse(SerialNumber.Substring(Math.Min(3, SerialNumber.Length)), out var n) ? n : -1;

    /// <summary>State of the sub-APIs, created on first use and kept for the card's life.</summary>
    readonly Dictionary<Type, object> _State = new();

    public T State<T>() where T : new()
    {
        lock (_State)
        {
            if (!_State.TryGetValue(typeof(T), out var s))
                _State[typeof(T)] = s = new T();
            return (T)s;
        }
    }
}
