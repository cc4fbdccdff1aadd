// Stand-in for the maker's client library: the special-function I/O unit of the stand-in card,
// with its SPI modules. No switch is wired to the card, so its registers read 0.
namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    SfioAPI _Sfio;
    public SfioAPI Sfio => _Sfio ??= new SfioAPI(this);
}

public class SfioAPI
{
    readonly ClientAPI _Client;

    internal SfioAPI(ClientAPI client)
    {
        _Client = client;
        Spi = new SpiAPI(client);
    }

    public SpiAPI Spi { get; }

    public uint Read(SfRegister register) => _Client.Call(card => 0u);
}

public class SpiAPI
{
    readonly ClientAPI _Client;

    internal SpiAPI(ClientAPI client)
    {
        _Client = client;
    }

    public SpiConfig GetConfig() => _Client.GetSetting<SpiConfig>();
    public void SetConfig(SpiConfig config) => _Client.SetSetting(config);
    public void StoreConfig() => _Client.StoreSetting<SpiConfig>();
}
