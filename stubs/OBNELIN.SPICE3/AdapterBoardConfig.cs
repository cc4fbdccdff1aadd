// Stand-in for the maker's library: the configuration an adapter board carries (its identity and
// the setup of the ports it drives), kept in .ab3 files as DataContract XML.
using System.IO;
using System.Runtime.Serialization;

namespace OBNELIN.SPICE3;

public class AdapterBoardConfig
{
    /// <summary>The port the board is plugged into.</summary>
    public IOPort Port { get; set; }
    public uint ConfigVersion { get; set; } = 1;
    public uint VendorID { get; set; }
    public uint CardID { get; set; }
    public uint BoardVersion { get; set; }
    public uint FpgaVersion { get; set; }
    public PortConfigCollection PortConfigCollection { get; set; } = new();

    /// <summary>The setup of the board's own port, kept in PortConfigCollection under Port (the
    /// port's default setup while it has none).</summary>
    [IgnoreDataMember]
    public PortConfig Config
    {
        get => PortConfigCollection.Ports.TryGetValue(Port, out var config) ? config : PortConfig.Default(Port);
        set => PortConfigCollection.Ports[Port] = value;
    }

    static readonly DataContractSerializer Serializer = new(typeof(AdapterBoardConfig));

    public static AdapterBoardConfig Load(string path)
    {
        using var stream = File.OpenRead(path);
        return (AdapterBoardConfig)Serializer.ReadObject(stream);
    }

    public void Save(string path)
    {
        using var stream = File.Create(path);
        Serializer.WriteObject(stream, this);
    }
}
