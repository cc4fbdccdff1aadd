// Stand-in for the maker's library: the laser signals a card drives, and its power channels.
namespace OBNELIN.SPICE3;

public enum Polarity
{
    ActiveHigh = 0,
    ActiveLow = 1,
}

/// <summary>The power channel a laser power level is sent to, if any.</summary>
public enum PowerTarget
{
    None,
    Power1,
    Power2,
}

public enum PowerChannels
{
    Power1,
    Power2,
}

public class LaserConfig
{
    public Polarity FpsPolarity { get; set; }
    public Polarity GatePolarity { get; set; }
    public Polarity LMPolarity { get; set; }
    public PowerTarget HotPower { get; set; }
    public PowerTarget SimmerPower { get; set; }
    public PowerTarget HotPower2 { get; set; }
}
