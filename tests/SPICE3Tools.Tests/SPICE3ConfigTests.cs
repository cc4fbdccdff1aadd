/*
 * Tests the adapter programmer's vendor ID checks against a client connected to the default port
 * on the local machine. A port counts as one of the maker's adapters only when its configured
 * vendor ID equals the one read from the card.
 */
using System;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer;
using Xunit;

namespace SPICE3Tools.Tests;

public class SPICE3ConfigTests
{
    [Fact]
    public void AdapterProgrammerRefusesAClientThatIsNotConnected()
    {
        // Both calls refuse a client that is not connected, a null one included, with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => AdapterProgrammer.GetObnelinVendorID(new ClientAPI()));
        Assert.Throws<ArgumentException>(() => AdapterProgrammer.IsObnelinAdapter(null, IOPort.PortA));
    }

    [Fact]
    public void IsObnelinAdapterComparesThePortsVendorIDWithTheCards()
    {
        var client = new ClientAPI();
        client.Connect("127.0.0.1", ClientAPI.DefaultPort);
        uint obnelin = AdapterProgrammer.GetObnelinVendorID(client);

        Assert.False(AdapterProgrammer.IsObnelinAdapter(client, IOPort.PortC));
        // A vendor ID one off from the card's is not accepted; only the exact value written
        // through the programmer below matches.
        client.AdapterBoard.SetConfig(IOPort.PortD, new AdapterBoardConfig { VendorID = obnelin + 1 });
        Assert.False(AdapterProgrammer.IsObnelinAdapter(client, IOPort.PortD));
        AdapterProgrammer.SetAdapterBoardConfig(client, IOPort.PortD, new AdapterBoardConfig { VendorID = obnelin });
        Assert.True(AdapterProgrammer.IsObnelinAdapter(client, IOPort.PortD));
    }
}
