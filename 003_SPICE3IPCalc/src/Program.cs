/*
 * Reads a card serial from the first argument, strips its prefix and prints the IPv4, IPv6 and MAC
 * addresses that the shared IPCalc gives for eth0 and eth1. The serial is assigned before any
 * address property is read.
 */
using OBNELIN.SPICE3.IPCalcLib;
using System;
using System.Text.RegularExpressions;

namespace SPICE3IPCalc
{
    class Program
    {
        static IPCalc ipCalc = new IPCalc();
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Please specify the card's serial number.");
                return;
            }

            // Removes every run of S/s/P/p letters followed by 3, so "SP300042" becomes "00042",
            // which parses as 42.
            Regex rgx = new Regex("[SsPp]+3");

            Int32 serial = 0;
            if (!Int32.TryParse(rgx.Replace(args[0], ""), out serial))
            {
                Console.WriteLine("Please specify a valid serial number. The correct format is: [SP3]#####");
                return;
            }

            ipCalc.SerialNumber = serial;

            // D5 zero-pads the serial back to five digits, so 42 prints as SP300042.
            Console.WriteLine($"SP-ICE-3 SP3{serial:D5} should have:");
            // BitConverter joins the hex bytes with hyphens, which are swapped for colons.
            Console.WriteLine("  eth0: IPv4 " + ipCalc.IPv4AddrEth0.ToString() + ", IPv6 " + ipCalc.IPv6AddrEth0.ToString() + ", MAC " + BitConverter.ToString(ipCalc.MACAddrEth0).Replace("-", ":"));
            Console.WriteLine("  eth1: IPv4 " + ipCalc.IPv4AddrEth1.ToString() + ", IPv6 " + ipCalc.IPv6AddrEth1.ToString() + ", MAC " + BitConverter.ToString(ipCalc.MACAddrEth1).Replace("-", ":"));
        }
    }
}
