// Stand-in for the maker's library: the setup of the XY200 scanner's four motor axes, its soft
// limits (MotorConfig) and homing methods (MotorVariables).
namespace OBNELIN.SPICE3;

/// <summary>Which soft limits of an axis are enforced.</summary>
public enum Limit
{
    None,
    Lower,
    Upper,
    Both,
}

/// <summary>How an axis finds its home.</summary>
public enum HomingMethod
{
    None,
    LowerLimit,
    UpperLimit,
    HomeInput,
}

public class MotorConfig
{
    public Limit EnableSoftLimit0 { get; set; }
    public Limit EnableSoftLimit1 { get; set; }
    public Limit EnableSoftLimit2 { get; set; }
    public Limit EnableSoftLimit3 { get; set; }
}

public class MotorVariables
{
    public HomingMethod MotorHoming0 { get; set; }
    public HomingMethod MotorHoming1 { get; set; }
    public HomingMethod MotorHoming2 { get; set; }
    public HomingMethod MotorHoming3 { get; set; }
}
