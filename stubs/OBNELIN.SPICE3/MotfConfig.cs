// Stand-in for the maker's library: the mark-on-the-fly setup (where the two encoders come from,
// their directions and the offset) and the quadrature decoders that can feed it.
using System.Linq;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3;

public enum MotfSourceType
{
    Engine,
    QuadratureDecoder,
}

public enum MotfOperatingMode
{
    Disabled,
    MainEncoder,
    MainAndCompensationEncoder,
}

/// <summary>An encoder input: a source and its module number.</summary>
public class MotfSource
{
    public MotfSourceType SourceType { get; set; }
    public int ModuleID { get; set; }
}

public class MotfConfig
{
    public MotfSource MainSource { get; set; } = new();
    public MotfSource CompensationSource { get; set; } = new();
    public Point3D MainDirection { get; set; }
    public Point3D CompensationDirection { get; set; }
    public Point3D Offset { get; set; }
}

public class QuadratureDecoderModuleConfig
{
    public bool SimulateEncoder { get; set; }
    public double SimulationSpeed { get; set; }
    public double SimulationAcceleration { get; set; }
    public double DistancePerCount { get; set; }
    public bool InvertDirection { get; set; }
    public bool EnableIndex { get; set; }
}

public class QuadratureDecoderConfig
{
    /// <summary>The stand-in card has two quadrature decoders.</summary>
    public const int ModuleCount = 2;

    public QuadratureDecoderModuleConfig[] Modules { get; set; }
        = Enumerable.Range(0, ModuleCount).Select(_ => new QuadratureDecoderModuleConfig()).ToArray();
}
