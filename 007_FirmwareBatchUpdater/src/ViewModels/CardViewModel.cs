/*
 * Models one discovered card: it collects the IP addresses reported for a serial number, pings
 * them, logs into the card's web interface over the fastest reachable address and mirrors the
 * firmware-update status into bindable properties. UpdateCardInfo feeds discovery results in, and
 * TryLoginAsync picks an address by round-trip time and calls LoginAsync, which installs a new
 * WebSession. Setting WebSession resubscribes to that session's update status, whose changes drive
 * IsUploading, IsUpdating and either a fresh login or a status text. The login, upload and update
 * flags combine into CanLogin and CanUpdate, and subscriptions and pingers are pushed onto
 * Disposables so that Dispose releases them.
 */
using FirmwareBatchUpdater.Lib;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Mvvm;
using OBNELIN.SPICE3.Mvvm.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using IPPinger = FirmwareBatchUpdater.Lib.IPPinger;

namespace FirmwareBatchUpdater.ViewModels
{
  public class CardViewModel : ViewModelBase, IDisposable
  {
    private Spice3Serial _Serial;
    private int _Port;
    private string _Status;
    private bool _IsSelected;
    /// <summary>
    /// Starts true, so a card counts as compatible until a firmware version and a serial say
    /// otherwise.
    /// </summary>
    private bool _IsCompatibleWithFirmware = true;
    private string _FirmwareCompatibilityTooltip;
    private string _Username;
    private IDisposable UpdateStatusSubscription;
    private WebSession _WebSession;
    /// <summary>
    /// An int rather than a bool so LoginAsync can claim it with a single exchange: 0 means idle
    /// and -1 means a login is running.
    /// </summary>
    private int _IsLoggingIn;
    private bool _IsLoggedIn;
    private string _LoginTooltip;
    private bool _IsUploading;
    private bool _IsUpdating;

    public Spice3Serial Serial
    {
      get { return _Serial; }

      set { Set(ref _Serial, value); }
    }

    /// <summary>
    /// Keyed by address, so repeated discovery of the same IP reuses its pinger; TryRemove and
    /// GetOrAdd let removal and insertion happen without a separate lock.
    /// </summary>
    private ConcurrentDictionary<IPAddress, IPPinger> IPs { get; } = new ConcurrentDictionary<IPAddress, IPPinger>();

    public IEnumerable<IPPinger> IPv4 => IPs.Values.Where(p => p.IP.AddressFamily == AddressFamily.InterNetwork).OrderBy(p => p.IP.ToString());
    public IEnumerable<IPPinger> IPv6 => IPs.Values.Where(p => p.IP.AddressFamily == AddressFamily.InterNetworkV6).OrderBy(p => p.IP.ToString());

    public int Port
    {
      get { return _Port; }

      set { Set(ref _Port, value); }
    }

    /// <summary>
    /// Null until a WebSession has been set.
    /// </summary>
    public Progress Progress => WebSession?.FirmwareUpdateProgress;

    public string Status
    {
      get { return _Status; }

      set { Set(ref _Status, value); }
    }

    public bool IsSelected
    {
      get { return _IsSelected; }

      set
      {
        if (Set(ref _IsSelected, value))
        {
          // IsSelectedForUpdate is computed, so its change has to be raised by hand whenever a
          // property it reads changes.
          OnPropertyChanged(nameof(IsSelectedForUpdate));
        }
      }
    }

    public bool IsSelectedForUpdate => IsSelected && CanUpdate;

    public bool IsCompatibleWithFirmware
    {
      get { return _IsCompatibleWithFirmware; }
      private set
      {
        if (Set(ref _IsCompatibleWithFirmware, value))
        {
          // Compatibility is one of the inputs to CanUpdate.
          CanUpdateChanged();

          // Reads the current firmware again to build the tooltip, which lists only the
          // incompatibility reasons that have entries; a card with no serial yet has none.
          var firmwareVersion = Main.ViewModel.FirmwareVersion;
          var incompatibleWith = Serial == null ? null : firmwareVersion?.IncompatibleWith(new[] { Serial });

          if (incompatibleWith != null && incompatibleWith.Any())
          {
            // Each reason becomes "[description] explanation", with the key's ToString used when
            // Description returns null; entries whose list is null or empty are dropped.
            FirmwareCompatibilityTooltip =
              $"Cannot update {Serial} to firmware {firmwareVersion}.\n\n" +
              string.Join("\n\n",
                incompatibleWith
                .Where(kvp => kvp.Value?.Count > 0)
                .Select(kvp => "[" + (kvp.Key.Description() ?? kvp.Key.ToString()) + "] " + kvp.Key.Explanation()));
          }
          else
          {
            FirmwareCompatibilityTooltip = null;
          }
        }
      }
    }

    public string FirmwareCompatibilityTooltip
    {
      get { return _FirmwareCompatibilityTooltip; }
      private set { Set(ref _FirmwareCompatibilityTooltip, value); }
    }

    public ToggleCommand LoginCommand { get; }

    public CardViewModel()
    {
      // UpdateStatus is a get-only property, so it is created here, starting at Idle, and
      // registered for disposal.
      Disposables.Push(UpdateStatus = new ObservableAsyncEnum<FirmwareUpdateProgress.UpdateStatus>(FirmwareUpdateProgress.UpdateStatus.Idle));


      Disposables.Push(() => UpdateStatusSubscription?.Dispose());


      Disposables.Push(() => WebSession?.Dispose());
      // Repeats until the dictionary is empty, so pingers added by UpdateCardInfo while a snapshot
      // is being walked are removed on a later pass.
      Disposables.Push(() =>
      {
        while (!IPs.IsEmpty)
        {
          foreach (var ip in IPs.Keys.ToList())
          {
            if (IPs.TryRemove(ip, out var pinger))
            {
              pinger.Dispose();
            }
          }
        }
      });


      // The initial enabled state is taken from CanLogin, and the subscription below keeps it in
      // sync afterwards.
      LoginCommand = new ToggleCommand(TryLoginAsync, nameof(LoginCommand)) { IsEnabled = CanLogin };


      Disposables.Push
      (
        this.Subscribe(o => o.CanLogin,
        b => LoginCommand.IsEnabled = b, false)
      );


      Disposables.Push
      (
        Main.ViewModel.Subscribe(o => o.FirmwareVersion,
          v =>
          {
            // A null firmware counts as compatible, and so does a card with no serial, because
            // null != false is true; only an explicit false from IsCompatible marks the card
            // incompatible.
            IsCompatibleWithFirmware = v == null || Serial?.IsCompatible(v) != false;
          },
        true)
      );
    }

    /// <summary>
    /// The first call fixes the serial, and later calls must carry the same serial text or they
    /// throw ArgumentException. An unparsable serial leaves Serial null, so the next call parses
    /// again. Returns this.
    /// </summary>
    public CardViewModel UpdateCardInfo(CardInfo cardInfo)
    {
      if (Serial == null)
      {
        Serial = Spice3Serial.TryParse(cardInfo.SerialNumber, out var s) ? s : null;

        var firmwareVersion = Main.ViewModel.FirmwareVersion;
        // Applies the same rule as the firmware subscription, re-evaluated now that Serial may
        // have been set.
        IsCompatibleWithFirmware = firmwareVersion == null || Serial?.IsCompatible(firmwareVersion) != false;
      }
      else if (Serial.Text != cardInfo.SerialNumber)
      {
        throw new ArgumentException($"SerialNumber mismatches: {Serial}, {cardInfo.SerialNumber}", nameof(cardInfo));
      }

      Port = cardInfo.Port;

      // For an address that is already known, only Port is updated.
      if (!IPs.ContainsKey(cardInfo.IP))
      {
        if (cardInfo.IP.AddressFamily == AddressFamily.InterNetwork)
        {
          // A new IPv4 address in the subnet of a known one replaces the first such pinger instead
          // of being added beside it; IPv6 addresses are only ever added.
          var ipv4 = IPv4.FirstOrDefault(p => p.IPv4Subnet.IsSubnetOf(cardInfo.IP))?.IP;

          if (ipv4 != null)
          {
            if(IPs.TryRemove(ipv4, out var pinger))
            {
              Disposables.TryDispose(pinger);
            }
          }
        }

        IPs.GetOrAdd(cardInfo.IP, ip =>
        {
          var r = new IPPinger(ip);

          Disposables.Push(r);

          // The list name is captured once, so each RTT change raises PropertyChanged for the IPv4
          // or the IPv6 list.
          var propertyName = ip.AddressFamily == AddressFamily.InterNetwork ? nameof(IPv4) : nameof(IPv6);

          // Relay PropertyChanged from the Rtt holder
          Disposables.Push(r.Rtt.Subscribe(l => OnPropertyChanged(propertyName)));

          return r;
        });
      }

      return this;
    }

    public void Dispose()
    {
      Disposables.Dispose();
    }

    protected readonly Disposables Disposables = new Disposables();

    public string Username
    {
      get { return _Username; }

      // An empty string is stored as null.
      set { Set(ref _Username, string.IsNullOrEmpty(value) ? null : value); }
    }

    public InsecurePasswordText Password { get; } = new InsecurePasswordText();

    public WebSession WebSession
    {
      get { return _WebSession; }

      set
      {
        // The value must be non-null because its FirmwareUpdateProgress is read at once. The new
        // session and subscription are installed first, and the old subscription and session are
        // disposed only after CanUpdate and the indicators are refreshed.
        var previousWebSession = Exchange(ref _WebSession, value);

        var updateStatusSubscription = Interlocked.Exchange(ref UpdateStatusSubscription, value.FirmwareUpdateProgress.Status.Subscribe(UpdateStatusChanged));

        CanUpdateChanged();
        UpdateIPIndicators();

        updateStatusSubscription?.Dispose();
        previousWebSession?.Dispose();
      }
    }

    /// <summary>
    /// Splits the pingers into the one whose address equals WebSession.Host and the rest. With no
    /// session, or a Host not in IPs, the result is null and all pingers go into others.
    /// </summary>
    private IPPinger GetConnectedIPPinger(out IEnumerable<IPPinger> others)
    {
      var ipAddress = WebSession?.Host;

      var connectedIPPinger = ipAddress != null && IPs.TryGetValue(ipAddress, out var p) ? p : null;

      IPPinger result = null;
      var otherIPs = new List<IPPinger>(IPs.Count);

      others = otherIPs;

      foreach (var ip in IPs.Values)
      {
        if (ip == connectedIPPinger)
        {
          result = ip;
        }
        else
        {
          otherIPs.Add(ip);
        }
      }

      return result;
    }

    private void UpdateIPIndicators()
    {
      var connectedIP = GetConnectedIPPinger(out var otherIPs);

      if (connectedIP != null)
      {
        // During a login the connected pinger shows busy with undecided validity; afterwards its
        // validity follows IsLoggedIn. Other pingers are cleared to null.
        bool isLoggingIn = IsLoggingIn;

        connectedIP.IsBusy = isLoggingIn;
        connectedIP.IsValid = isLoggingIn ? (bool?)null : IsLoggedIn;
      }

      foreach (var ip in otherIPs)
      {
        ip.IsBusy = null;
        ip.IsValid = null;
      }
    }

    public bool IsLoggingIn
    {
      get { return _IsLoggingIn != 0; }

      private set
      {
        // -1 matches the value that LoginAsync exchanges in; the getter only tests for non-zero.
        int newValue = value ? -1 : 0;

        if (Exchange(ref _IsLoggingIn, newValue) != newValue)
        {
          OnPropertyChanged(nameof(CanLogin));

          UpdateIPIndicators();
        }
      }
    }

    /// <summary>
    /// A login is blocked while another login or an upload is running.
    /// </summary>
    public bool CanLogin => !IsLoggingIn && !IsUploading;

    public bool IsLoggedIn
    {
      get { return _IsLoggedIn; }

      private set
      {
        if (Set(ref _IsLoggedIn, value))
        {
          CanUpdateChanged();

          UpdateIPIndicators();
        }
      }
    }

    public string LoginTooltip
    {
      get { return _LoginTooltip; }

      private set
      {
        if (Set(ref _LoginTooltip, value))
        {
          // The tooltip goes only to the connected pinger, and the others are cleared.
          var connectedIP = GetConnectedIPPinger(out var otherIPs);

          if (connectedIP != null)
          {
            connectedIP.ToolTip = value;
          }

          foreach (var ip in otherIPs)
          {
            ip.ToolTip = null;
          }
        }
      }
    }

    public bool IsUploading
    {
      get { return _IsUploading; }

      private set
      {
        if (Set(ref _IsUploading, value))
        {
          OnPropertyChanged(nameof(CanLogin));
        }
      }
    }

    public bool IsUpdating
    {
      get { return _IsUpdating; }

      private set
      {
        if (Set(ref _IsUpdating, value))
        {
          CanUpdateChanged();
        }
      }
    }

    public bool CanUpdate => !IsUpdating && IsLoggedIn && IsCompatibleWithFirmware;

    public ObservableAsyncEnum<FirmwareUpdateProgress.UpdateStatus> UpdateStatus { get; }

    void UpdateStatusChanged(FirmwareUpdateProgress.UpdateStatus status)
    {
      // Exchange hands back the previous status, so an unchanged status returns early.
      if (UpdateStatus.Exchange(status).Equals(status)) return;

      IsUploading = UpdateStatus.Current == FirmwareUpdateProgress.UpdateStatus.Uploading;

      // Uploading, Updating and Finishing all count as updating, which disables CanUpdate.
      IsUpdating =
        IsUploading ||
        UpdateStatus.Current == FirmwareUpdateProgress.UpdateStatus.Updating ||
        UpdateStatus.Current == FirmwareUpdateProgress.UpdateStatus.Finishing;

      // Idle or a failed last update triggers a new login, whose task is discarded rather than
      // awaited; any other status is only shown.
      if (status == FirmwareUpdateProgress.UpdateStatus.Idle ||
          status == FirmwareUpdateProgress.UpdateStatus.LastUpdateFailed)
      {
        _ = TryLoginAsync();
      }
      else
      {
        ShowUpdateStatus();
      }
    }

    void CanUpdateChanged()
    {
      OnPropertyChanged(nameof(CanUpdate));
      OnPropertyChanged(nameof(IsSelectedForUpdate));
    }

    /// <summary>
    /// Without an argument, the status is the session's current one, or Idle when there is no
    /// session.
    /// </summary>
    void ShowUpdateStatus(FirmwareUpdateProgress.UpdateStatus? status = null)
    {
      var webSession = WebSession;
      var progress = webSession?.FirmwareUpdateProgress;

      if (status == null)
      {
        status = progress?.Status.Current ?? FirmwareUpdateProgress.UpdateStatus.Idle;
      }

      var webFields = webSession?.Fields;
      // Login success is judged by whether the session's HTML fields were parsed.
      var login = webFields?.IsHtmlParsed == true;

      LoginTooltip =
        login ?
        $"Logged into {webSession.Host}" :
        $"Failed to log into {webSession.Host}";

      var updateFileName = progress?.FirmwareFileName;

      if (status == FirmwareUpdateProgress.UpdateStatus.Updating)
      {
        Status = string.IsNullOrEmpty(updateFileName) ? "Updating firmware..." : $"Updating with \"" + updateFileName + "\"...";
      }
      else if (status == FirmwareUpdateProgress.UpdateStatus.Finishing)
      {
        Status = "Finishing firmware update...";
      }
      else
      {
        // A release firmware shows only its name; any other firmware appends " (version,
        // timestamp)".
        var text =
          login ?
          webFields.Spice3FirmwareName + (webFields.IsReleaseVersion ? "" : " (" + webFields.Spice3FirmwareVersion + ", " + webFields.Spice3FirmwareTimestamp + ")") :
          $"Failed to log into {webSession.Host}";

        if (status == FirmwareUpdateProgress.UpdateStatus.LastUpdateFailed)
        {
          text += "; Last update failed";
        }

        Status = text;
      }
    }

    /// <summary>
    /// Returns the lowest-RTT address of the family. A null Rtt never compares less than the bound,
    /// so pingers with no reply are skipped, and on a tie the first one enumerated wins. Example:
    /// RTTs 12, null, 7 select the address with 7.
    /// </summary>
    private (IPAddress IP, long? Rtt) GetBestIP(AddressFamily addressFamily)
    {
      long fastestRtt = long.MaxValue;
      IPAddress fastestIP = null;

      foreach (var ip in IPs)
      {
        if (ip.Key.AddressFamily != addressFamily) continue;

        long? rtt = ip.Value.Rtt.Current;

        if (rtt < fastestRtt)
        {
          fastestIP = ip.Key;
          fastestRtt = rtt.Value;
        }
      }

      return (fastestIP, fastestIP == null ? (long?)null : fastestRtt);
    }

    /// <summary>
    /// IPv6 is preferred whenever any IPv6 pinger has an RTT, even if an IPv4 one is faster.
    /// </summary>
    private IPAddress GetBestIP()
    {
      return
        GetBestIP(AddressFamily.InterNetworkV6).IP ??
        GetBestIP(AddressFamily.InterNetwork).IP;
    }

    public async Task TryLoginAsync()
    {
      Status = "Pinging IP addresses...";

      // Up to 5 checks with waits of 125, 250, 500 and 1000 ms between them, 1875 ms in total,
      // before giving up.
      int trial = 0;
      int maxTrial = 5;
      int ms = 125;

      for(; ; )
      {
        var ip = GetBestIP();

        if (ip != null)
        {
          // Only one login is attempted, with the first reachable address; its outcome does not
          // restart the loop.
          await LoginAsync(ip).ConfigureAwait(false);

          break;
        }

        if(++trial == maxTrial)
        {
          Status = "No reachable IP address";

          break;
        }

        await Task.Delay(ms).ConfigureAwait(false);

        ms <<= 1;
      }
    }

    public async Task<WebSession> LoginAsync(IPAddress ip)
    {
      // Atomically claims the login; a concurrent call returns null without touching any state.
      if (Exchange(ref _IsLoggingIn, -1) == 0)
      {
        try
        {
          OnPropertyChanged(nameof(CanLogin));

          UpdateIPIndicators();

          // The setter replaces the session and disposes the previous one.
          var session = WebSession = new WebSession(ip);

          IsLoggedIn = false;

          Status = $"Connecting to {session.Host}...";

          // A reachability probe with a 10-second timeout; a null percent is treated as a failure
          // to connect.
          var percent = await session.GetUpdatePercentAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);

          if (percent != null)
          {
            Status = LoginTooltip = $"Logging into {session.Host}...";

            var username = Username;
            var password = Password.Password;

            // An empty password becomes null when the username is empty too, and an empty string
            // otherwise.
            if (string.IsNullOrEmpty(password))
            {
              password = string.IsNullOrEmpty(username) ? null : string.Empty;
            }

            await session.LoginAsync(username, password).ConfigureAwait(false);

            IsLoggedIn = WebSession?.Fields.IsHtmlParsed == true;

            ShowUpdateStatus();

            CanUpdateChanged();
          }
          else
          {
            Status = LoginTooltip = $"Failed to connect to {session.Host}";
          }

          return session;
        }
        finally
        {
          // Reset through the setter in finally, so CanLogin and the indicators refresh even when
          // the login throws.
          IsLoggingIn = false;
        }
      }
      else
      {
        return null;
      }
    }
  }
}
