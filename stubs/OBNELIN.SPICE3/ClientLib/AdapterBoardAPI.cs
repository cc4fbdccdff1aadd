// Stand-in for the maker's client library: the adapter boards on the stand-in card's ports A, B,
// D and E. A board is there once a config has been set for its port; the boards on A and B
// configure themselves, so they are enabled while there, the others once the user enables them.
// The card knows every board it has been given under a name made of its identity, and can put a
// known board on another port by that name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    AdapterBoardAPI _AdapterBoard;
    public AdapterBoardAPI AdapterBoard => _AdapterBoard ??= new AdapterBoardAPI(this);
}

public class AdapterBoardAPI
{
    readonly ClientAPI _Client;

    internal AdapterBoardAPI(ClientAPI client)
    {
        _Client = client;
    }

    T Call<T>(Func<AdapterBoards, T> request) => _Client.Call(card => request(card.State<AdapterBoards>()));

    /// <summary>A copy of the board's config, null while the port has none.</summary>
    public AdapterBoardConfig GetConfig(IOPort port)
        => Call(boards => boards.Configs.TryGetValue(port, out var c) ? StandInCard.Copy(c) : null);

    public void SetConfig(IOPort port, AdapterBoardConfig config) => Call(boards => boards.Set(port, config));
    public void SetConfigByName(IOPort port, string name) => Call(boards => boards.Set(port, boards.Known[name]));
    public bool Valid(IOPort port) => Call(boards => boards.Configs.ContainsKey(port));
    public bool Enabled(IOPort port) => Call(boards => boards.Enabled.Contains(port) || AdapterBoards.AutoConfigures(port) && boards.Configs.ContainsKey(port));
    public void Enable(IOPort port, bool enable) => Call(boards => enable ? boards.Enabled.Add(port) : boards.Enabled.Remove(port));
    public bool SupportsAutoConfiguration(IOPort port) => Call(_ => AdapterBoards.AutoConfigures(port));
    public List<string> GetAvailableAdapterBoardNames(IOPort port) => Call(boards => boards.Known.Keys.ToList());

    /// <summary>"Unknown" while the port has no board.</summary>
    public string GetCurrentAdapterBoardName(IOPort port)
        => Call(boards => boards.Configs.TryGetValue(port, out var c) ? AdapterBoards.Name(c) : "Unknown");
}

/// <summary>The boards on the card's ports, the ports whose board is enabled, and the boards the
/// card knows by name.</summary>
internal class AdapterBoards
{
    /// <summary>The vendor ID of the card maker's own boards.</summary>
    public const uint ObnelinVendorID = 0x524C;

    public readonly Dictionary<IOPort, AdapterBoardConfig> Configs = new();
    public readonly HashSet<IOPort> Enabled = new();
    public readonly Dictionary<string, AdapterBoardConfig> Known = new();

    public static bool AutoConfigures(IOPort port) => port is IOPort.AdapterA or IOPort.AdapterB;

    public static string Name(AdapterBoardConfig config) => $"0x{config.VendorID:X4}/0x{config.CardID:X4} v{config.BoardVersion}";

    public object Set(IOPort port, AdapterBoardConfig config)
    {
        Configs[port] = Known[Name(config)] = StandInCard.Copy(config);
        return null;
    }
}
