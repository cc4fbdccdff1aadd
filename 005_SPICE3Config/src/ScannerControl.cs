using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    /// <summary>
    /// Scanner tab: shows the card's scanner configuration.
    /// </summary>
    public class ScannerControl : CardDataControl
    {
        protected override object Read(ClientAPI client)
        {
            return client.Scanner.GetConfig();
        }
    }
}
