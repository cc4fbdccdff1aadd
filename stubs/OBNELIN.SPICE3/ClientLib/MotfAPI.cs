// Stand-in for the maker's client library: mark-on-the-fly and the quadrature decoders of the
// stand-in card. No encoder is wired to it and no list marks on the fly, so the encoder
// positions and the pending parts stay where they were last reset.
namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    MotfAPI _Motf;
    public MotfAPI Motf => _Motf ??= new MotfAPI(this);
}

public class MotfAPI
{
    readonly ClientAPI _Client;

    internal MotfAPI(ClientAPI client)
    {
        _Client = client;
        QuadratureDecoder = new QuadratureDecoderAPI(client);
    }

    public QuadratureDecoderAPI QuadratureDecoder { get; }

    public MotfConfig GetConfig() => _Client.GetSetting<MotfConfig>();
    public void SetConfig(MotfConfig config) => _Client.SetSetting(config);
    public void StoreConfig() => _Client.StoreSetting<MotfConfig>();

    /// <summary>The parts seen by the sensor and not marked yet.</summary>
    public int GetPendingParts() => _Client.Call(card => card.State<MotfState>().PendingParts);
    public void ResetState() => _Client.Call(card => card.State<MotfState>().PendingParts = 0);
}

public class QuadratureDecoderAPI
{
    readonly ClientAPI _Client;

    internal QuadratureDecoderAPI(ClientAPI client)
    {
        _Client = client;
    }

    public QuadratureDecoderConfig GetConfig() => _Client.GetSetting<QuadratureDecoderConfig>();
    public void SetConfig(QuadratureDecoderConfig config) => _Client.SetSetting(config);
    public void StoreConfig() => _Client.StoreSetting<QuadratureDecoderConfig>();

    public int ReadEncoderPosition(int module) => _Client.Call(card => card.State<MotfState>().EncoderPositions[module]);
    public void ResetEncoderPosition(int module) => _Client.Call(card => card.State<MotfState>().EncoderPositions[module] = 0);
}

internal class MotfState
{
    public int PendingParts;
    public readonly int[] EncoderPositions = new int[QuadratureDecoderConfig.ModuleCount];
}
