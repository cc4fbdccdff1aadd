// Stand-in for the maker's library: the system configuration and operating state of a card.
namespace OBNELIN.SPICE3;

public class SystemConfig
{
}

public enum OperatingState
{
    Ready,
    /// <summary>A list stopped on an error.</summary>
    Error,
}
