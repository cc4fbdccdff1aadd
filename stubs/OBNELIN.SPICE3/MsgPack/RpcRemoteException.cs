// Stand-in for the maker's RPC library: an error raised on the card, carried back to the caller
// with the card's exception as InnerException.
using System;

namespace OBNELIN.MsgPack.Rpc;

public class RpcRemoteException : Exception
{
    public RpcRemoteException(Exception remoteException)
        : base("The card reported an error: " + remoteException.Message, remoteException) { }
}
