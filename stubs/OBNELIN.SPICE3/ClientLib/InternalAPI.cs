// Stand-in for the maker's client library: the card's internal commands, sent by name. The
// stand-in card knows the factory adapter board commands.
using System;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    InternalAPI _Internal;
    public InternalAPI Internal => _Internal ??= new InternalAPI(this);
}

public class InternalAPI
{
    readonly ClientAPI _Client;

    internal InternalAPI(ClientAPI client)
    {
        _Client = client;
    }

    public T ExecuteCommand<T>(string command, params object[] args) => _Client.Call(card =>
    {
        var boards = card.State<AdapterBoards>();
        return (T)(command switch
        {
            "SetFactoryAdapterBoardConfig" => boards.Set((IOPort)args[0], (AdapterBoardConfig)args[1]),
            "SetFactoryAdapterBoardConfigByName" => boards.Set((IOPort)args[0], boards.Known[(string)args[1]]),
            "GetAdapterBoardObnelinVendorID" => AdapterBoards.ObnelinVendorID,
            _ => throw new NotSupportedException($"The card has no command {command}."),
        });
    });
}
