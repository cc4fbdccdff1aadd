using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config
{
    /// <summary>
    /// Process tab: shows the card's process variables.
    /// </summary>
    public class ProcessControl : CardDataControl
    {
        protected override object Read(ClientAPI client)
        {
            return client.Process.GetVariables();
        }
    }
}
