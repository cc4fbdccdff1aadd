// Stand-in for the maker's library: the setup of the card's SPI modules.
using System.Linq;

namespace OBNELIN.SPICE3;

public enum SyncMode
{
    Asynchronous,
    Synchronous,
}

public enum Order
{
    MsbFirst,
    LsbFirst,
}

/// <summary>What an SPI module sends.</summary>
public enum DataSource
{
    Idle,
    List,
}

public class SpiModuleConfig
{
    public bool Enabled { get; set; }
    public SyncMode SyncMode { get; set; }
    public Order BitOrder { get; set; }
    public DataSource OutputSource { get; set; }
}

public class SpiConfig
{
    /// <summary>The stand-in card has two SPI modules.</summary>
    public SpiModuleConfig[] Modules { get; set; } = Enumerable.Range(0, 2).Select(_ => new SpiModuleConfig()).ToArray();
}
