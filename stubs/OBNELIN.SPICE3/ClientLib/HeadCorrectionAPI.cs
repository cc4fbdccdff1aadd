// Stand-in for the maker's client library: the field correction tables of the stand-in card's
// heads. The card holds one table, number 0, which every head uses.
namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    HeadCorrectionAPI _HeadCorrection;
    public HeadCorrectionAPI HeadCorrection => _HeadCorrection ??= new HeadCorrectionAPI(this);
}

public class HeadCorrectionAPI
{
    readonly ClientAPI _Client;

    internal HeadCorrectionAPI(ClientAPI client)
    {
        _Client = client;
    }

    public int GetSelectedCorrection(int head) => _Client.Call(card => 0);
}
