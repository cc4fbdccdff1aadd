// Stand-in for the maker's client library: the power correction file the stand-in card holds.
// The card keeps the file's bytes as sent; Create puts a neutral correction in their place.
using System.Globalization;
using System.IO;
using System.Text;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    PowerCorrectionAPI _PowerCorrection;
    public PowerCorrectionAPI PowerCorrection => _PowerCorrection ??= new PowerCorrectionAPI(this);
}

public class PowerCorrectionAPI
{
    readonly ClientAPI _Client;

    internal PowerCorrectionAPI(ClientAPI client)
    {
        _Client = client;
    }

    /// <summary>Sends the file to the card.</summary>
    public void Set(string fileName)
    {
        var data = File.ReadAllBytes(fileName);
        _Client.Call(card => card.State<PowerCorrection>().Active = data);
    }

    public void Store() => _Client.Call(card => card.State<PowerCorrection>().Stored = card.State<PowerCorrection>().Active);

    /// <summary>Writes the card's correction to the file (empty while the card holds none).</summary>
    public void Get(string fileName) => File.WriteAllBytes(fileName, _Client.Call(card => card.State<PowerCorrection>().Active));

    /// <summary>Replaces the card's correction with a neutral one for these optics.</summary>
    public void Create(OpticalParameters parameters)
        => _Client.Call(card => card.State<PowerCorrection>().Active = Encoding.ASCII.GetBytes(string.Format(CultureInfo.InvariantCulture,
            "# Neutral power correction\r\nFieldSize = {0}\r\nZLayers = {1}\r\n", parameters.FieldSize, (int)parameters.ZLayers)));
}

internal class PowerCorrection
{
    public byte[] Active = new byte[0], Stored = new byte[0];
}
