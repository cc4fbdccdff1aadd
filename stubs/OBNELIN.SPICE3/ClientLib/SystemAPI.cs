// Stand-in for the maker's client library: the card's identity, versions, operating state and
// system configuration, as the stand-in card holds them; a reset to defaults drops its state.
namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    SystemAPI _System;
    public SystemAPI System => _System ??= new SystemAPI(this);
}

public class SystemAPI
{
    readonly ClientAPI _Client;

    internal SystemAPI(ClientAPI client)
    {
        _Client = client;
    }

    public string GetCardSerialNumber() => _Client.Call(card => card.SerialNumber);
    public string GetFirmwareVersion() => _Client.Call(card => card.FirmwareVersion);
    public string GetFirmwareProductVersion() => _Client.Call(card => card.FirmwareProductVersion);
    public string GetFpgaVersion() => _Client.Call(card => card.FpgaVersion);
    public string GetOSVersion() => _Client.Call(card => card.OSVersion);
    public OperatingState GetOperatingState() => _Client.Call(card => card.OperatingState);

    public SystemConfig GetConfig() => _Client.GetSetting<SystemConfig>();

    /// <summary>The stand-in card takes any number of connections (-1).</summary>
    public int GetConnectionLimit() => _Client.Call(card => -1);
    public void ResetOperatingState() => _Client.Call(card => card.OperatingState = OperatingState.Ready);

    /// <summary>Every setting, stored or not, goes back to the card's default.</summary>
    public void ResetToDefaults() => _Client.Call(card => card.ResetState());
}
