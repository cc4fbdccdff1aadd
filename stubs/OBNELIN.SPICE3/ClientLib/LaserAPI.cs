// Stand-in for the maker's client library: the laser configuration, status and the power
// calibration tables of the stand-in card.
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    LaserAPI _Laser;
    public LaserAPI Laser => _Laser ??= new LaserAPI(this);
}

public class LaserAPI
{
    readonly ClientAPI _Client;

    internal LaserAPI(ClientAPI client)
    {
        _Client = client;
    }

    public LaserConfig GetConfig() => _Client.GetSetting<LaserConfig>();
    public void SetConfig(LaserConfig config) => _Client.SetSetting(config);
    public void StoreConfig() => _Client.StoreSetting<LaserConfig>();

    public uint[] GetPowerCalibration(PowerChannels channel)
        => _Client.Call(card => card.State<PowerCalibrations>().Active(channel).ToArray());

    public void SetPowerCalibration(uint[] values, PowerChannels channel)
        => _Client.Call(card => card.State<PowerCalibrations>().Tables[channel] = values.ToArray());

    public void StorePowerCalibration(PowerChannels channel)
        => _Client.Call(card => card.State<PowerCalibrations>().Stored[channel] = card.State<PowerCalibrations>().Active(channel));

    /// <summary>Puts the card's starting table back in place of the channel's table.</summary>
    public void CreatePowerCalibration(PowerChannels channel)
        => _Client.Call(card => card.State<PowerCalibrations>().Tables[channel] = PowerCalibrations.Linear());

    public void ArmLaser(bool arm) => _Client.Call(card => card.State<LaserState>().Switch(LaserStatus.LASER_ARMED, arm));
    public void EnablePilot(bool enable) => _Client.Call(card => card.State<LaserState>().Switch(LaserStatus.PILOT_ON, enable));
    public LaserStatus ReadLaserStatus() => _Client.Call(card => card.State<LaserState>().Status);
}

/// <summary>The laser's status bits, and the pulses it has fired.</summary>
internal class LaserState
{
    public LaserStatus Status;
    public long PulsesFired;

    public void Switch(LaserStatus bits, bool on) => Status = on ? Status | bits : Status & ~bits;
}

/// <summary>The power calibration table per channel, in use and stored.</summary>
internal class PowerCalibrations
{
    public readonly Dictionary<PowerChannels, uint[]> Tables = new(), Stored = new();

    public uint[] Active(PowerChannels channel) => Tables.TryGetValue(channel, out var t) ? t : Linear();

    /// <summary>The table a card starts with: 1025 values rising linearly from 0 to 65535.</summary>
    public static uint[] Linear() => Enumerable.Range(0, 1025).Select(i => (uint)(i * 65535L / 1024)).ToArray();
}
