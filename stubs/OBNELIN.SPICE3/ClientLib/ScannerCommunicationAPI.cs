// Stand-in for the maker's client library: talks to the scan heads of the stand-in card
// (StandInScanHead). A head or axis without a scanner gives no answer: after the timeout the
// register protocol fails with a TimeoutException, the enhanced protocol with a
// ScannerCommunicationException, both carried back as remote errors.
using System;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    ScannerCommunicationAPI _ScannerCommunication;
    public ScannerCommunicationAPI ScannerCommunication => _ScannerCommunication ??= new ScannerCommunicationAPI(this);
}

public class ScannerCommunicationAPI
{
    readonly ClientAPI _Client;

    internal ScannerCommunicationAPI(ClientAPI client)
    {
        _Client = client;
    }

    /// <summary>Sends a register protocol request to one axis of a head and returns its reply.</summary>
    public byte[] TransceiveObnelin(int head, Axis axis, byte[] payload, int timeoutMs)
        => _Client.Call(card => StandInScanHead.HasScanner(card, head, (Axes)(1 << (int)axis), timeoutMs)
            ? StandInScanHead.Transceive(payload)
            : throw new TimeoutException($"No scanner answered on head {head}, axis {axis}."));

    /// <summary>Sends one enhanced protocol command to each of the axes, lowest axis first, and returns their answers.</summary>
    public uint[] TransceiveEnhanced(int head, Axes axes, uint[] commands, int timeoutMs)
        => _Client.Call(card => Reach(card, head, axes, timeoutMs).TransceiveEnhanced(head, axes, commands));

    public void TransmitEnhanced(int head, Axes axes, uint[] commands, int timeoutMs)
        => _Client.Call(card => Reach(card, head, axes, timeoutMs).TransmitEnhanced(head, axes, commands));

    static StandInScanHead Reach(StandInCard card, int head, Axes axes, int timeoutMs)
        => StandInScanHead.HasScanner(card, head, axes, timeoutMs)
            ? card.State<StandInScanHead>()
            : throw new ScannerCommunicationException($"No scanner answered on head {head}, axes {axes}.");
}
