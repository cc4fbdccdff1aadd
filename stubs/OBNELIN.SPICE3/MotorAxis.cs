// Stand-in for the maker's library: the motor axes of a card and the inputs homing can look at.
namespace OBNELIN.SPICE3;

public enum MotorAxis
{
    Axis_0,
    Axis_1,
    Axis_2,
    Axis_3,
}

/// <summary>The callers only list these inputs and hand one on, so none is named here.</summary>
public enum HomeInput
{
}
