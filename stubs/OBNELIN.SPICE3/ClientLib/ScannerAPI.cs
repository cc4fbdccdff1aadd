// Stand-in for the maker's client library: the scanner configuration, positions and disabled axes
// of the stand-in card.
using System.Collections.Generic;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    ScannerAPI _Scanner;
    public ScannerAPI Scanner => _Scanner ??= new ScannerAPI(this);
}

public class ScannerAPI
{
    readonly ClientAPI _Client;

    internal ScannerAPI(ClientAPI client)
    {
        _Client = client;
    }

    public ScannerConfig GetConfig() => _Client.GetSetting<ScannerConfig>();
    public void SetConfig(ScannerConfig config) => _Client.SetSetting(config);

    public Axes GetDisabledAxes(int head)
        => _Client.Call(card => card.State<ScannerState>().DisabledAxes.TryGetValue(head, out var axes) ? axes : Axes.NoAxis);

    public void DisableAxes(int head, Axes axes) => _Client.Call(card => card.State<ScannerState>().DisabledAxes[head] = axes);

    /// <summary>The stand-in card's heads have no bias.</summary>
    public Point3D GetHeadBias(int head) => _Client.Call(card => new Point3D());

    /// <summary>The transformations are the identity (Transform3D has no terms), so each head's actual
    /// position is the nominal one. The head channels give it over half the field width; the second
    /// channel only when the format has a second head.</summary>
    public Positions ReadPositions() => _Client.Call(card =>
    {
        var nominal = card.State<ScannerState>().Nominal;
        var config = card.State<Setting<ScannerConfig>>().Active;
        double scale = 2 / config.FieldSize.X;
        var head = new Point3D(nominal.X * scale, nominal.Y * scale, nominal.Z * scale);
        return new Positions
        {
            NominalBeforeTransformation = nominal,
            Actual = new[] { nominal, nominal },
            Head = new[] { head, ScannerConfig.GetHeadCount(config.HeadFormat) > 1 ? head : new Point3D() },
        };
    });
}

/// <summary>Where the lists put the beam (magnification 1 at start), and the disabled axes per head.</summary>
internal class ScannerState
{
    public Point4D Nominal = new Point4D(0, 0, 0, 1);
    public readonly Dictionary<int, Axes> DisabledAxes = new();
}
