// Stand-in for the maker's library: the scanner configuration a card holds, and what each scan
// head format means (heads, dimensions, axes).
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3;

public enum ScanHeadFormat
{
    OneHead2D,
    OneHead3D,
    /// <summary>One 3-D head with the extension axes X and Y.</summary>
    OneHead3DExtXY,
    /// <summary>One 4-D head: a 3-D head with all three extension axes.</summary>
    OneHead4D,
    TwoHeads2D,
    TwoHeads3D,
}

public class ScanHeadConfig
{
    public Transform3D FieldTransform { get; set; } = new Transform3D();
    public bool EnableFieldCorrection { get; set; }
}

public class ScannerConfig
{
    public ScanHeadFormat HeadFormat { get; set; } = ScanHeadFormat.OneHead2D;
    public ScanHeadConfig[] Heads { get; set; } = { new ScanHeadConfig() };
    public Point3D FieldSize { get; set; } = new Point3D(100, 100, 0);

    public static int GetHeadCount(ScanHeadFormat format)
        => format is ScanHeadFormat.TwoHeads2D or ScanHeadFormat.TwoHeads3D ? 2 : 1;

    public static int GetDimensions(ScanHeadFormat format) => format switch
    {
        ScanHeadFormat.OneHead2D or ScanHeadFormat.TwoHeads2D => 2,
        ScanHeadFormat.OneHead4D => 4,
        _ => 3,
    };

    /// <summary>The axes of each head in this format.</summary>
    public static Axes GetAxes(ScanHeadFormat format)
    {
        var axes = Axes.X | Axes.Y;
        if (GetDimensions(format) > 2)
            axes |= Axes.Z1;
        if (format is ScanHeadFormat.OneHead3DExtXY or ScanHeadFormat.OneHead4D)
            axes |= Axes.ExtentionX | Axes.ExtentionY;
        if (format == ScanHeadFormat.OneHead4D)
            axes |= Axes.ExtentionZ;
        return axes;
    }
}
