// Stand-in for the maker's client library: what discovery reports of a card.
using System.Net;

namespace OBNELIN.SPICE3.ClientLib;

public class CardInfo
{
    public CardInfo(IPAddress ip, string serialNumber, int port = ClientAPI.DefaultPort)
    {
        IP = ip;
        SerialNumber = serialNumber;
        Port = port;
    }

    public IPAddress IP { get; }
    public string SerialNumber { get; }
    public int Port { get; }

    public override bool Equals(object obj)
        => obj is CardInfo c && Equals(IP, c.IP) && SerialNumber == c.SerialNumber && Port == c.Port;

    public override int GetHashCode() => (IP?.GetHashCode() ?? 0) ^ (SerialNumber?.GetHashCode() ?? 0) ^ Port;

    public override string ToString() => $"{SerialNumber} ({IP}:{Port})";
}
