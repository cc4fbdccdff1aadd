/*
 * Watches whether one host is reachable by pinging it on a repeating timer and publishing each
 * result as observable values. The constructor creates the Ping, the two observable values and the
 * Intervalometer, pushes each onto Disposables, and starts the loop. On each tick TryPingAsync
 * records the reply time and round-trip time, then changes the loop interval. For IPv4 hosts the
 * class can also report which private or link-local subnet holds the address. Dispose tears down
 * everything the constructor pushed.
 */
using OBNELIN.SPICE3.Mvvm;
using OBNELIN.SPICE3.Mvvm.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FirmwareBatchUpdater.Lib
{
    public class IPPinger : ViewModelBase, IDisposable
    {
        #region Properties

        private readonly Ping Ping;
        private readonly Intervalometer PingLoop;

        public IPAddress IP { get; }

        private Subnet _IPv4Subnet;
        /// <summary>
        /// Computed on first read and cached. It throws SocketException for any address that is not
        /// IPv4. A null result, meaning no listed subnet holds the address, is not cached, so every
        /// later read repeats the lookup.
        /// </summary>
        public Subnet IPv4Subnet
        {
            get
            {
                if (IP.AddressFamily != AddressFamily.InterNetwork)
                    throw new SocketException();
                return _IPv4Subnet ?? (_IPv4Subnet = GetIPv4Subnet(IP));
            }
        }

        /// <summary>
        /// Time of the most recent successful reply. A failed ping leaves it unchanged.
        /// </summary>
        public ObservableAsyncValue<DateTimeOffset> SuccessfulReply { get; }

        /// <summary>
        /// Round-trip time in milliseconds of the latest ping, or null when that ping failed.
        /// </summary>
        public ObservableAsyncValue<long?> Rtt { get; }

        protected readonly Disposables Disposables = new Disposables();

        /// <summary>
        /// After a success polling slows to this interval, and after a failure it drops back to
        /// FailInterval. By default an unreachable host is therefore retried every second and a
        /// reachable one every ten seconds.
        /// </summary>
        public TimeSpan SuccessInterval { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan FailInterval { get; set; } = TimeSpan.FromSeconds(1);

        #region Notifying properties

        private bool? _IsValid = null;
        public bool? IsValid { get => _IsValid; set => Set(ref _IsValid, value); }

        private bool? _IsBusy = null;
        public bool? IsBusy { get => _IsBusy; set => Set(ref _IsBusy, value); }

        private string _ToolTip = null;
        public string ToolTip { get => _ToolTip; set => Set(ref _ToolTip, value); }

        #endregion
        #endregion

        #region Constructors

        public IPPinger(IPAddress host)
        {
            IP = host;

            Disposables.Push(Ping = new Ping());
            Disposables.Push(SuccessfulReply = new ObservableAsyncValue<DateTimeOffset>());
            Disposables.Push(Rtt = new ObservableAsyncValue<long?>());

            // The loop starts at FailInterval, and TryPingAsync switches the interval after each
            // result. The callback ignores both its token and the bool that TryPingAsync returns.
            Disposables.Push(PingLoop = new Intervalometer(async ct => { await TryPingAsync(); }) {
                Interval = FailInterval, OverlapStrategy = Intervalometer.Strategy.Drop
            });
            PingLoop.Restart(true);
        }

        /// <summary>
        /// Sends one echo request and turns the reply into state. On success, SuccessfulReply gets
        /// the current time, Rtt gets the round-trip time and the loop gets SuccessInterval. On
        /// failure, Rtt becomes null and the loop gets FailInterval. Because of
        /// ConfigureAwait(false), these updates may run off the calling thread.
        /// </summary>
        async Task<bool> TryPingAsync()
        {
            var pingReply = await Ping.SendPingAsync(IP).ConfigureAwait(false);

            var pingSuccess = (pingReply.Status == IPStatus.Success);

            if (pingSuccess)
                SuccessfulReply.Current = DateTimeOffset.Now;
            Rtt.Current = pingSuccess ? pingReply.RoundtripTime : (long?)default;

            PingLoop.Interval = pingSuccess ? SuccessInterval : FailInterval;

            return pingSuccess;
        }

        #endregion
        #region IDisposable

        public void Dispose()
        {
            Disposables.Dispose();
        }

        #endregion
        #region Conversion Operators

        /// <summary>
        /// Lets a pinger be passed wherever an IPAddress is expected, yielding its IP.
        /// </summary>
        public static implicit operator IPAddress(IPPinger pinger)
        {
            return pinger.IP;
        }

        #endregion
        #region Statics

        /// <summary>
        /// For each prefix length used by the known subnets, builds the subnet holding the address
        /// at that length. Returns that subnet when it equals one in the set, and returns null when
        /// no length gives a match.
        /// </summary>
        static Subnet GetIPv4Subnet(IPAddress a)
        {
            foreach (int block in IPv4Blocks) {
                var subnet = Subnet.FromHost(a, block);
                if (IPv4Subnets.Contains(subnet))
                    return subnet;
            }
            return null;
        }

        /// <summary>
        /// Declared before IPv4Blocks because static initializers run in text order and IPv4Blocks
        /// reads this set.
        /// </summary>
        static readonly HashSet<Subnet> IPv4Subnets =
            new HashSet<Subnet>(Subnet.PrivateIPv4s.Concat(new[] { Subnet.LinkLocalIPv4 }));

        /// <summary>
        /// Holds distinct prefix lengths, so a length shared by several known subnets is tried only
        /// once.
        /// </summary>
        static readonly int[] IPv4Blocks = ( from s in IPv4Subnets select s.Block ).Distinct().ToArray();

        #endregion
    }
}
