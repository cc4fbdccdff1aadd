// Stand-in for the SP-ICE-3 card, a device that is not here: one card held in memory, reached
// only through loopback. Its serial number comes from SPICE3_STANDIN_SERIAL (default SP300042).
// Each sub-API keeps its part of the card's state in this object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3.ClientLib;

internal class StandInCard
{
    public static readonly StandInCard Instance = new StandInCard();

    public string SerialNumber { get; } = Environment.GetEnvironmentVariable("SPICE3_STANDIN_SERIAL") is { Length: > 0 } s ? s : "SP300042";

    /// <summary>The number after the "SP3" prefix, as discovery by pinging ranges over it.</summary>
    public int SerialRangeNumber => int.TryParse(SerialNumber.Substring(Math.Min(3, SerialNumber.Length)), out var n) ? n : -1;

    /// <summary>The card's firmware is this stand-in, so it reports this assembly's version and
    /// always speaks the client's API version.</summary>
    public string FirmwareVersion => typeof(StandInCard).Assembly.GetName().Version.ToString();

    public string FirmwareProductVersion
        => typeof(StandInCard).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? FirmwareVersion;

    /// <summary>The stand-in has no FPGA.</summary>
    public string FpgaVersion => "none";

    /// <summary>The stand-in runs on this machine's operating system.</summary>
    public string OSVersion => Environment.OSVersion.ToString();

    public OperatingState OperatingState { get; set; } = OperatingState.Ready;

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

    public void ResetState()
    {
        lock (_State)
            _State.Clear();
    }

    /// <summary>What goes to or comes from the card is a copy, as it would be over the wire.</summary>
    public static T Copy<T>(T value)
    {
        var serializer = new DataContractSerializer(typeof(T));
        using var stream = new MemoryStream();
        serializer.WriteObject(stream, value);
        stream.Position = 0;
        return (T)serializer.ReadObject(stream);
    }
}

/// <summary>A setting of the card: the value in use, and the one its Store* call keeps.</summary>
internal class Setting<T> where T : new()
{
    public T Active = new T();
    public T Stored = new T();

    public void Store() => Stored = StandInCard.Copy(Active);
}
