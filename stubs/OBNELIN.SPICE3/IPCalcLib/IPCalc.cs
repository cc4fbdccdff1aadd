// Replacement for the maker's IPCalcLib, which is not available here: it derives a card's
// factory MAC, IPv4 link-local and IPv6 link-local addresses from its serial number.
using System.Net;

namespace OBNELIN.SPICE3.IPCalcLib;

public class IPCalc
{
    // Locally administered prefix ("SP" in its last two bytes) standing in for the vendor's.
    static readonly byte[] VendorPrefix = { 0x02, 0x53, 0x50 };

    public int SerialNumber { get; set; }

    public byte[] MACAddrEth0 => Mac(0);
    public byte[] MACAddrEth1 => Mac(1);
    public IPAddress IPv4AddrEth0 => IPv4(0);
    public IPAddress IPv4AddrEth1 => IPv4(1);
    public IPAddress IPv6AddrEth0 => IPv6(MACAddrEth0);
    public IPAddress IPv6AddrEth1 => IPv6(MACAddrEth1);

    // Each interface gets its own number: the serial number shifted left, the interface in bit 0.
    int InterfaceNumber(int iface) => (SerialNumber << 1) | iface;

    byte[] Mac(int iface)
    {
        int n = InterfaceNumber(iface);
        return new byte[] { VendorPrefix[0], VendorPrefix[1], VendorPrefix[2], (byte)(n >> 16), (byte)(n >> 8), (byte)n };
    }

    // 169.254.1.0 to 169.254.254.255 is the usable link-local range (RFC 3927).
    IPAddress IPv4(int iface)
    {
        uint n = (uint)InterfaceNumber(iface);
        return new IPAddress(new byte[] { 169, 254, (byte)(1 + n / 256 % 254), (byte)(n % 256) });
    }

    // fe80::/64 with the modified EUI-64 interface identifier of the MAC (RFC 4291 appendix A).
    static IPAddress IPv6(byte[] mac)
    {
        var bytes = new byte[16];
        bytes[0] = 0xfe;
        bytes[1] = 0x80;
        bytes[8] = (byte)(mac[0] ^ 0x02);
        bytes[9] = mac[1];
        bytes[10] = mac[2];
        bytes[11] = 0xff;
        bytes[12] = 0xfe;
        bytes[13] = mac[3];
        bytes[14] = mac[4];
        bytes[15] = mac[5];
        return new IPAddress(bytes);
    }
}
