using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    /// <summary>
    /// System tab: shows the card's system configuration.
    /// </summary>
    public class SystemControl : CardDataControl
    {
        protected override object Read(ClientAPI client)
        {
            return client.System.GetConfig();
        }
    }
}
