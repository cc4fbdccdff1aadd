/*
 * Wraps a client-library CardInfo, copying IP and serial number, and shows it as "serial: IP".
 */
namespace SPICE3Config
{
  class CardInfo : OBNELIN.SPICE3.ClientLib.CardInfo
  {
    internal CardInfo(OBNELIN.SPICE3.ClientLib.CardInfo ci)
      : base(ci.IP, ci.SerialNumber) { }
    public override string ToString()
    {
      return string.Format("{0}: {1}", SerialNumber, IP);
    }
  }
}
