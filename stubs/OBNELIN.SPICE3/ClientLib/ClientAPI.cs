// Stand-in for the maker's client library: connects to the in-memory stand-in card
// (StandInCard) instead of a real one. Only loopback hosts on the card's port are answered.
using System;
using System.Linq;
using System.Net;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    public const int DefaultPort = 49374;

    internal StandInCard Card { get; private set; }

    public bool Connected => Card != null;

    /// <summary>How long a call may wait for the card's answer (ms); the stand-in card answers at once.</summary>
    public int Timeout { get; set; } = 5000;

    public void Connect(string host, int port)
    {
        var addresses = IPAddress.TryParse(host, out var ip) ? new[] { ip } : Dns.GetHostAddresses(host);
        if (port != DefaultPort || !addresses.Any(IPAddress.IsLoopback))
            throw new TimeoutException($"No SP-ICE-3 card answered at {host}:{port}.");
        Card = StandInCard.Instance;
    }

    public void Disconnect() => Card = null;

    internal StandInCard ConnectedCard => Card ?? throw new InvalidOperationException("Not connected to an SP-ICE-3 card.");

    /// <summary>Runs a request on the connected card; what fails there comes back as a remote error.</summary>
    internal T Call<T>(Func<StandInCard, T> request)
    {
        var card = ConnectedCard;
        try
        {
            return request(card);
        }
        catch (Exception ex)
        {
            throw new RpcRemoteException(ex);
        }
    }

    internal void Call(Action<StandInCard> request) => Call<object>(card => { request(card); return null; });

    /// <summary>A copy of the card's setting of this type; setting or storing it also goes by copy.</summary>
    internal T GetSetting<T>() where T : new() => Call(card => StandInCard.Copy(card.State<Setting<T>>().Active));
    internal void SetSetting<T>(T value) where T : new() => Call(card => card.State<Setting<T>>().Active = StandInCard.Copy(value));
    internal void StoreSetting<T>() where T : new() => Call(card => card.State<Setting<T>>().Store());

    public static CardInfo[] Discover()
        => new[] { new CardInfo(IPAddress.Loopback, StandInCard.Instance.SerialNumber) };

    public static CardInfo[] DiscoverByPinging(int from, int to, int retries = 2, int timeout = 1000, int interval = 1000)
    {
        int n = StandInCard.Instance.SerialRangeNumber;
        return n >= from && n <= to ? Discover() : new CardInfo[0];
    }
}
