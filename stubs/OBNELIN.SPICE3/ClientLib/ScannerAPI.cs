// Stand-in for the maker's client library: the scanner configuration of the stand-in card.
namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    ScannerAPI _Scanner;
    public ScannerAPI Scanner => _Scanner ??= new ScannerAPI(this);
}

public class ScannerAPI
{
    readonly ClientAPI _Client;

    internal ScannerAPI(ClientAPI client)
    {
        _Client = client;
    }

    public ScannerConfig GetConfig() => _Client.GetSetting<ScannerConfig>();
    public void SetConfig(ScannerConfig config) => _Client.SetSetting(config);
}
