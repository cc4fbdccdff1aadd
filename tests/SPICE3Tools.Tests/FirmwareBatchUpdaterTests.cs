/*
 * Tests firmware version parsing and feature checks, serial number requirements, subnet matching,
 * status page parsing and the main view model's discovery. Version and WaitFor are shared helpers:
 * Version fails the test on text that does not parse, and WaitFor polls a condition every 20 ms
 * for up to 20 s. The discovery tests run against a card reached through the client library. One
 * of them creates a second application domain, sets a serial there through an environment variable
 * and reads back the view model's message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FirmwareBatchUpdater.Lib;
using FirmwareBatchUpdater.ViewModels;
using OBNELIN.SPICE3.ClientLib;
using Xunit;

namespace SPICE3Tools.Tests;

public class FirmwareBatchUpdaterTests
{
    static FirmwareVersion Version(string text)
    {
        Assert.True(FirmwareVersion.TryParse(text, out var version));
        return version;
    }

    static void WaitFor(Func<bool> condition)
    {
        // The condition is checked before each sleep, so one that already holds returns at once;
        // the assertion fails only after the deadline has passed with the condition still false.
        for (var end = DateTime.UtcNow.AddSeconds(20); !condition(); Thread.Sleep(20))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    /// <summary>
    /// The cases pin the boundary on each release line: 1.37 gains the feature at .2, 1.33 at .5,
    /// and 1.28 has it at .9 but not at .6. 1.38 and 2.0 have it, 1.30 and 1.21.0 lack it, and
    /// 0.8.3 has it while 0.9.0 does not.
    /// </summary>
    [Theory]
    [InlineData("1.38.0", true)]
    [InlineData("2.0", true)]
    [InlineData("1.37.2", true)]
    [InlineData("1.37.1", false)]
    [InlineData("1.33.5", true)]
    [InlineData("1.33.4", false)]
    [InlineData("1.28.9", true)]
    [InlineData("1.28.6", false)]
    [InlineData("1.30", false)]
    [InlineData("1.21.0", false)]
    [InlineData("0.8.3", true)]
    [InlineData("0.9.0", false)]
    public void VersionHasPCIeTimingFromTheRevisionAfterItsLinesLastWithout(string text, bool hasFeature)
        => Assert.Equal(hasFeature, Version(text).HasFeature(FirmwareFeatures.PCIeTimingSP301123));

    [Fact]
    public void TrailingTextMarksANightlyAndEqualityGoesByText()
    {
        Assert.Equal(FirmwareFeatures.Nightly | FirmwareFeatures.PCIeTimingSP301123, Version("1.38.1-nightly").Features);
        Assert.Equal(FirmwareFeatures.PCIeTimingSP301123, Version("1.38.1").Features);
        // Versions compare by their text, so "1.2" and "1.2.0" are unequal even though their
        // numbers match.
        Assert.NotEqual(Version("1.2"), Version("1.2.0"));
        // A suffix alone, with no number before it, does not parse.
        Assert.False(FirmwareVersion.TryParse("nightly", out _));
    }

    [Fact]
    public void CardsFromSP301123NeedPCIeTimingFirmware()
    {
        // The prefix is matched without regard to case, and any other prefix is refused; SP301123
        // requires the PCIe timing feature while SP301122 requires none.
        Assert.True(Spice3Serial.TryParse("SP301123", out var newCard));
        Assert.True(Spice3Serial.TryParse("sp301122", out var oldCard));
        Assert.False(Spice3Serial.TryParse("SPX301123", out _));
        Assert.Equal(FirmwareFeatures.PCIeTimingSP301123, newCard.Requirements);
        Assert.Equal(FirmwareFeatures.None, oldCard.Requirements);

        var without = Version("1.37.1");
        Assert.False(newCard.IsCompatible(without));
        Assert.True(oldCard.IsCompatible(without));
        // IncompatibleWith maps each feature the version lacks to the given cards that need it;
        // cards the version suits are left out, and a version that suits every card yields an
        // empty map.
        var incompatible = without.IncompatibleWith(newCard, oldCard);
        Assert.Equal(new[] { FirmwareFeatures.PCIeTimingSP301123 }, incompatible.Keys);
        Assert.Equal(new[] { newCard }, incompatible[FirmwareFeatures.PCIeTimingSP301123]);
        Assert.Empty(Version("1.37.2").IncompatibleWith(newCard, oldCard));
    }

    [Fact]
    public void SubnetMasksHostsToItsBlock()
    {
        Assert.True(Subnet.TryParse("172.16.0.0/12", out var subnet));
        Assert.True(subnet.IsSubnetOf(IPAddress.Parse("172.31.255.1")));
        Assert.False(subnet.IsSubnetOf(IPAddress.Parse("172.32.0.1")));
        Assert.Equal("169.254.0.0/16", Subnet.FromHost(IPAddress.Parse("169.254.7.9"), 16).ToString());
        // The link-local block reaches febf in the first group, so fec0::1 lies past it.
        Assert.True(Subnet.LinkLocalIPv6.IsSubnetOf(IPAddress.Parse("febf::1")));
        Assert.False(Subnet.LinkLocalIPv6.IsSubnetOf(IPAddress.Parse("fec0::1")));
        // Parsing needs exactly one prefix length after a single slash.
        Assert.False(Subnet.TryParse("10.0.0.0", out _));
        Assert.False(Subnet.TryParse("10.0.0.0/8/8", out _));
    }

    [Fact]
    public void StatusPageGivesFirmwareAndFpgaVersions()
    {
        // Reads a sample status page from a Data folder next to the test binaries.
        using var html = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "status.html"));
        var fields = new WebFields().ParseStatusHtml(html);
        Assert.True(fields.IsHtmlParsed);
        Assert.Equal("1.38.2", fields.Spice3FirmwareName);
        Assert.True(fields.IsReleaseVersion);
        Assert.Equal("a1b2c3d", fields.Spice3FirmwareVersion);
        Assert.Equal("2023-06-01 12:00:00", fields.Spice3FirmwareTimestamp);
        Assert.Equal("2.4.1", fields.FpgaDriver);
        Assert.Equal("0x0105", fields.FpgaImage);

        // A table with only the firmware name row; its nightly suffix marks the version as not a
        // release.
        var nightly = "<table><tr><td>SP-ICE-3 firmware version</td><td>NAME=\"1.39.0-nightly\"</td></tr></table>";
        Assert.False(new WebFields().ParseStatusHtml(new MemoryStream(Encoding.UTF8.GetBytes(nightly))).IsReleaseVersion);
    }

    [Fact]
    public void DiscoverByPingChecksTheSerialRangeAndPingsOnlyIt()
    {
        var vm = new MainViewModel();
        WaitFor(() => vm.DiscoverCommand.CanExecute(null));
        vm.IsDiscoverByPing = true;
        // An empty upper bound, or one below the lower bound, disables the command.
        vm.DiscoverToSerial.Value = null;
        Assert.False(vm.DiscoverCommand.IsEnabled);
        vm.DiscoverFromSerial.Value = 50;
        vm.DiscoverToSerial.Value = 49;
        Assert.False(vm.DiscoverCommand.IsEnabled);

        // 50 to 100 leaves out the stand-in card, SP300042.
        vm.DiscoverToSerial.Value = 100;
        // TryExecute reports whether the command ran; waiting for CanExecute again marks the end
        // of the discovery.
        Assert.True(vm.DiscoverCommand.TryExecute());
        WaitFor(() => vm.DiscoverCommand.CanExecute(null));
        Assert.Equal("Ready", vm.Message);
        Assert.True(vm.Cards.IsEmpty);
    }

    [Fact]
    public void UnrecognisedSerialsStayReported()
    {
        // The stand-in card takes its serial once per application domain, so a fresh domain gets
        // one that no SP-ICE-3 has, while this domain's card keeps its own.
        ClientAPI.Discover();
        // Saved so the finally block can restore the variable for the other tests in this process.
        var serial = Environment.GetEnvironmentVariable("SPICE3_STANDIN_SERIAL");
        Environment.SetEnvironmentVariable("SPICE3_STANDIN_SERIAL", "XP300042");
        // The new domain copies this domain's setup, so it can load the same assemblies and run
        // DiscoverInThisDomain.
        var domain = AppDomain.CreateDomain(nameof(UnrecognisedSerialsStayReported), null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(DiscoverInThisDomain);
            // The message crosses the domain boundary as domain data, since the view model stays
            // in the other domain.
            Assert.Equal("Unrecognised cards: XP300042", domain.GetData("Message"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SPICE3_STANDIN_SERIAL", serial);
            AppDomain.Unload(domain);
        }
    }

    /// <summary>
    /// Runs inside the second domain: builds a view model, waits until its command can execute, and
    /// stores the resulting message where the calling domain can read it.
    /// </summary>
    static void DiscoverInThisDomain()
    {
        var vm = new MainViewModel();
        WaitFor(() => vm.DiscoverCommand.CanExecute(null));
        AppDomain.CurrentDomain.SetData("Message", vm.Message);
    }
}
