// Stand-in for the maker's client library: the I/O ports of the stand-in card. Their setup starts
// as PortConfig.Default and is kept per port; StoreConfig keeps all of it. Nothing is wired to
// the pins, so a pin reads what the card drives on it: its output while its group is an output,
// else inactive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    GpioAPI _Gpio;
    public GpioAPI Gpio => _Gpio ??= new GpioAPI(this);
}

public class GpioAPI
{
    readonly ClientAPI _Client;

    internal GpioAPI(ClientAPI client)
    {
        _Client = client;
    }

    T Get<T>(IOPort port, Func<PortConfig, T> field) => _Client.Call(card => field(Port(card, port)));
    void Set(IOPort port, Action<PortConfig> change) => _Client.Call(card => change(Port(card, port)));

    static PortConfig Port(StandInCard card, IOPort port)
    {
        var ports = card.State<Setting<GpioConfig>>().Active.Ports;
        if (!ports.TryGetValue(port, out var config))
            ports[port] = config = PortConfig.Default(port);
        return config;
    }

    public int[] GetFunctions(IOPort port) => Get(port, c => c.Functions.ToArray());
    public Polarity[] GetPolarities(IOPort port) => Get(port, c => c.Polarities.ToArray());
    public IODirection[] GetDirections(IOPort port) => Get(port, c => c.Directions.ToArray());
    public IOVoltage GetIOLevel(IOPort port) => Get(port, c => c.IOLevel);

    public void SetFunctions(IOPort port, int[] functions) => Set(port, c => c.Functions = functions.ToArray());
    public void SetPolarities(IOPort port, Polarity[] polarities) => Set(port, c => c.Polarities = polarities.ToArray());
    public void SetDirections(IOPort port, IODirection[] directions) => Set(port, c => c.Directions = directions.ToArray());
    public void SetIOLevel(IOPort port, IOVoltage level) => Set(port, c => c.IOLevel = level);

    public void StoreConfig() => _Client.StoreSetting<GpioConfig>();

    static uint Output(StandInCard card, IOPort port) => card.State<Dictionary<IOPort, uint>>().TryGetValue(port, out var v) ? v : 0;

    public uint GetOutput(IOPort port) => _Client.Call(card => Output(card, port));

    public void Write(IOPort port, PinAction action, uint value) => _Client.Call(card => card.State<Dictionary<IOPort, uint>>()[port] = value);

    /// <summary>The bits of the pins in output groups carry the output, the others read 0.</summary>
    public uint Read(IOPort port) => _Client.Call(card =>
    {
        var config = Port(card, port);
        uint outputs = 0;
        for (int pin = 0; pin < PortConfig.GetPinCount(port); pin++)
            if (config.Directions.ElementAtOrDefault(pin / PortConfig.GetPinsPerGroup(port)) == IODirection.Output)
                outputs |= 1u << pin;
        return Output(card, port) & outputs;
    });
}
