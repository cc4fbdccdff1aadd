/*
 * Runs the calculator's entry point in the same process with console output captured, and checks
 * the addresses it prints for a serial and the hints for missing or bad input. The "Console"
 * collection keeps these tests from running alongside other tests that redirect Console.Out.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace SPICE3Tools.Tests;

[Collection("Console")]
public class IPCalcTests
{
    static string Run(params string[] args)
    {
        var output = new System.IO.StringWriter();
        var old = Console.Out;
        Console.SetOut(output);
        // Main is not public, so it is found and called through reflection; the finally block
        // restores the console even if Main throws.
        try { typeof(SPICE3IPCalc.Program).GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { args }); }
        finally { Console.SetOut(old); }
        return output.ToString();
    }

    [Fact]
    public void SerialPrintsLinkLocalAddressesPerInterface()
    {
        var text = Run("SP312345");
        Assert.StartsWith("SP-ICE-3 SP312345 should have:", text);
        Assert.Contains("eth0: IPv4 169.254.", text);
        Assert.Contains("IPv6 fe80::", text);
        // The prefix and its case are optional: "sp312345" and "12345" print the same text, while
        // a different serial changes the addresses.
        Assert.Equal(text, Run("sp312345"));
        Assert.Equal(text, Run("12345"));
        Assert.NotEqual(text, Run("SP312346"));
    }

    [Fact]
    public void MissingOrInvalidSerialPrintsHint()
    {
        Assert.StartsWith("Please specify the card's serial number.", Run());
        Assert.StartsWith("Please specify a valid serial number.", Run("SPX"));
    }
}
