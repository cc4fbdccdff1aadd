// Stand-in for the maker's client library: the card's identity, versions, operating state and
// system configuration, as the stand-in card holds them.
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
}
