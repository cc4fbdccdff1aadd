/*
 * Represents an IP prefix with a block length, parsed from "address/length" text. Membership is
 * tested by masking a host to the same length and comparing the result. The private and link-local
 * lists are built through the explicit string conversion, which throws on text it cannot parse.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace FirmwareBatchUpdater.Lib
{
    public class Subnet : IEquatable<Subnet> {
        public static readonly IReadOnlyList<Subnet> PrivateIPv4s = new Subnet[] { (Subnet)"10.0.0.0/8", (Subnet)"172.16.0.0/12", (Subnet)"192.168.0.0/16" };
        public static readonly IReadOnlyList<Subnet> PrivateIPv6s = new Subnet[] { (Subnet)"fd00::/8" };
        public static readonly Subnet LinkLocalIPv4 = (Subnet)"169.254.0.0/16";
        public static readonly Subnet LinkLocalIPv6 = (Subnet)"fe80::/10";

        public IPAddress Prefix { get; }

        public int Block { get; }

        private Subnet (IPAddress prefix, int block) {
            Prefix = prefix;
            Block = block;
        }

        /// <summary>
        /// The address is kept as given, with no masking and no check of the block against the
        /// address length.
        /// </summary>
        public static bool TryParse (string s, out Subnet subnet) {
            var parts = s.Split('/');
            if ( parts.Length == 2 && int.TryParse(parts[1], out var block) && IPAddress.TryParse(parts[0], out var host) ) {
                subnet = new Subnet(host, block);
                return true;
            }
            subnet = null;
            return false;
        }

        public static Subnet FromHost (IPAddress host, int block) {
            var addr = host.GetAddressBytes();
            var i = block;
            var n = 0;
            while ( i >= 8 ) {
                ++n;
                i -= 8;
            }
            if ( i > 0 ) {
                var nMask = (byte) ( 0xff00 >> i );
                addr[n] &= nMask;
                ++n;
            }
            while ( n < addr.Length ) {
                addr[n] = 0x00;
                ++n;
            }
            return new Subnet(new IPAddress(addr), block);
        }

        /// <summary>
        /// Hosts of the other address family never match, because IPAddress equality also compares
        /// the family.
        /// </summary>
        public bool IsSubnetOf (IPAddress host)
        => Equals(FromHost(host, Block));

        #region Equality
        public override bool Equals (object obj)
        => Equals(obj as Subnet);
        /// <summary>
        /// A null other, or one with a null Prefix, is never equal.
        /// </summary>
        public bool Equals (Subnet other)
        => other?.Prefix != null
            && Block == other.Block
            && Prefix.Equals(other.Prefix);
        public override int GetHashCode () {
            int hashCode = -833256621;
            hashCode = hashCode * -1521134295 + Block.GetHashCode();
            hashCode = hashCode * -1521134295 + Prefix.GetHashCode();
            return hashCode;
        }
        #endregion Equality

        public override string ToString ()
        => $"{Prefix}/{Block}";

        public static explicit operator Subnet (string s) {
            if ( !TryParse(s, out var subnet) ) {
                throw new ArgumentException("Input string cannot be parsed.", nameof(s));
            }
            return subnet;
        }
    }
}
