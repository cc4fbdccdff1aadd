using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Shell;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using Cursors = System.Windows.Input.Cursors;
using OBNELIN.SPICE3.ClientLib;

namespace SPICE3Config;

/// <summary>
/// Interaktionslogik für ConnectionControl.xaml
/// </summary>
public partial class ConnectionControl : UserControl
{
    #region Events
    public event EventHandler? Connected;

    public event EventHandler? Disconnected;

    public event EventHandler<IPAddress>? Web;
    #endregion

    /// <summary>
    /// RPC Client to communicate with SP-ICE-3
    /// </summary>
    public ClientAPI Client { get; private set; }

    private List<OBNELIN.SPICE3.ClientLib.CardInfo> _LastUsedCards = new();

    /// <summary>
    /// Constructor that initializes the Client API instance<br/>
    /// and fill the combo box with the most recent cards.
    /// </summary>
    public ConnectionControl()
    {
        Client = new ClientAPI();
        InitializeComponent();
        initializeAnimation();

        // Settings hold the recent cards as "serial|ip" entries joined by ';', the format written
        // by UpdateLastUsedCards.
        if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.LastUsedCards))
        {
            // Any malformed entry stops parsing; the entries parsed before it are kept and the
            // rest are dropped without an error.
            try
            {
                foreach (var x in Properties.Settings.Default.LastUsedCards.Split(';'))
                {
                    var t = x.Split('|');
                    _LastUsedCards.Add(new SPICE3Config.CardInfo(new OBNELIN.SPICE3.ClientLib.CardInfo(IPAddress.Parse(t[1]), t[0])));
                }
            }
            catch
            {
            }

            // This sets SelectedIndex 0 even when no entry parsed; on an empty list there is
            // nothing to select.
            cmbCards.ItemsSource = _LastUsedCards.ToArray();
            cmbCards.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Create a storyboard to animate the discover image when searching for SP-ICE-3 cards
    /// </summary>
    private void initializeAnimation()
    {
        var line = new PathGeometry();
        var figure = new PathFigure();
        // The path starts and ends at (0,4) and runs around a square 8 units wide centred on the
        // origin, so each 5 s repeat ends where the next begins.
        figure.StartPoint = new Point(0, 4);
        var segment = new PolyLineSegment();
        segment.Points.Add(new Point(4, 4));
        segment.Points.Add(new Point(4, -4));
        segment.Points.Add(new Point(-4, -4));
        segment.Points.Add(new Point(-4, 4));
        segment.Points.Add(new Point(0, 4));
        figure.Segments.Add(segment);
        line.Figures.Add(figure);
        line.Freeze();

        var m = new MatrixTransform();
        imgDiscover.RenderTransform = m;
        // The storyboard finds the transform by this registered name, so it has to match the
        // target name given to the animation below.
        RegisterName("MatrixTransform", m);

        var animation = new MatrixAnimationUsingPath();
        animation.PathGeometry = line;
        animation.Duration = TimeSpan.FromSeconds(5);
        animation.RepeatBehavior = RepeatBehavior.Forever;

        Storyboard.SetTargetName(animation, "MatrixTransform");
        Storyboard.SetTargetProperty(animation, new PropertyPath(MatrixTransform.MatrixProperty));

        _Storyboard = new Storyboard();
        _Storyboard.Children.Add(animation);
    }

    private Storyboard _Storyboard;

    /// <summary>
    /// Start discover by using the Discover method.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnDiscoverCards_Click(object sender, RoutedEventArgs e)
    {
        discover(false);
    }

    /// <summary>
    /// Start discover by pinging.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnDiscoverByPinging(object sender, RoutedEventArgs e)
    {
        discover(true);
    }

    /// <summary>
    /// Method for discovering SP-ICE-3 cards.<br/>
    /// This method will call SPICE3's Discover method<br/>
    /// or the DiscoverByPinging method and handle the Result.
    /// </summary>
    /// <param name="usePingMethod"></param>
    private void discover(bool usePingMethod)
    {
        btnDiscover.IsEnabled = false;
        cmbDiscover.IsEnabled = false;
        btnConnect.IsEnabled = false;
        btnWeb.IsEnabled = false;
        // The storyboard moves the discover image around the square path defined in
        // initializeAnimation until the UI pass of discover_DoWork stops it.
        _Storyboard.Begin(this, true);

        var w = new BackgroundWorker();
        w.DoWork += discover_DoWork;

        // An empty or non-numeric field falls back to the serial range 1 to 100. The range is
        // passed as typed, so "from" may be greater than "to".
        int from = 1; int to = 100;
        if (!int.TryParse(txtFromSerialNumber.Text, out from)) from = 1;
        if (!int.TryParse(txtToSerialNumber.Text, out to)) to = 100;

        w.RunWorkerAsync(Tuple.Create(usePingMethod, from, to));
    }

    /// <summary>
    /// Discover using either the Discover method or discover by pinging,
    /// then show the found SP-ICE-3 cards in the combo box.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// <exception cref="ArgumentException"></exception>
    private void discover_DoWork(object sender, DoWorkEventArgs e)
    {
        // BackgroundWorker runs this handler twice: first on a worker thread, where it does the
        // discovery and stores either the card array or the caught exception in e.Result, then
        // again on the UI thread through Dispatcher.Invoke, where it updates the controls.
        if (!cmbCards.Dispatcher.CheckAccess())
        {
            try
            {
                // Item1 selects ping discovery, and Item2 and Item3 are the serial range built in
                // discover.
                var a = (Tuple<bool, int, int>)e.Argument;

                if (!a.Item1)
                {
                    e.Result = ClientAPI.Discover();
                }
                else
                {
                    // The range comes from the text boxes; the three fixed numbers are passed to
                    // DiscoverByPinging as they are.
                    e.Result = ClientAPI.DiscoverByPinging(a.Item2, a.Item3, 2, 1000, 1000);
                }
                
            }
            catch (Exception ex)
            {
                e.Result = ex;
            }
            // Invoke is synchronous, so the worker thread waits here until the UI pass has
            // finished.
            cmbCards.Dispatcher.Invoke(new DoWorkEventHandler(discover_DoWork), new object[] { sender, e });
            return;
        }

        btnDiscover.IsEnabled = true;
        cmbDiscover.IsEnabled = true;
        btnConnect.IsEnabled = true;
        btnWeb.IsEnabled = true;
        _Storyboard.Stop(this);
        // Stop runs before Freeze; the storyboard is frozen after its first discovery run
        // completes, and discover begins it again on the next run.
        _Storyboard.Freeze();
        
        // A discovery failure is shown on the UI thread after the buttons are re-enabled and
        // the combo box is cleared, so the control stays usable; the worker has no completion
        // handler that would report an exception thrown here.
        Exception? error = e.Result as Exception;
        if(error is not null)
        {
            cmbCards.ItemsSource = null;
            MessageBox.Show(error.ToString(), "ERROR");
            return;
        }

        // Results are sorted with non-link-local addresses first (false sorts before true), then
        // by serial number. For example, an IPv4 card with serial B comes before a link-local IPv6
        // card with serial A.
        var res = (e.Result as OBNELIN.SPICE3.ClientLib.CardInfo[])!
            .OrderBy(x => x.IP.IsIPv6LinkLocal)
            .ThenBy(x => x.SerialNumber)
            .Select(n => new CardInfo(n))
            .ToArray();

        cmbCards.ItemsSource = res;
        if (res.Length > 0)
        {
            cmbCards.SelectedIndex = 0;
        }
        
    }

    /// <summary>
    /// Connect to a SP-ICE-3 by hostname and port
    /// </summary>
    /// <param name="hostname"></param>
    /// <param name="updateLastUsedCards"></param>
    /// <exception cref="ArgumentException"></exception>
    public void Connect(string hostname, bool updateLastUsedCards = true)
    {
        var a = hostname.Split('/');

        int port = 49374;
        if (a.Length > 1 && !int.TryParse(a[1], out port))
        { port = 49374; }

        // If the connection throws, the buttons and recent list below keep their previous state.
        Client.Connect(a[0], port);
        // Only literal IP addresses are stored as recent cards; a host name such as "card1"
        // connects but is not recorded.
        if (updateLastUsedCards && IPAddress.TryParse(a[0], out var ip))
        { this.UpdateLastUsedCards(new OBNELIN.SPICE3.ClientLib.CardInfo(ip, Client.System.GetCardSerialNumber())); }
        cmbCards.IsEnabled = false;
        btnDiscover.IsEnabled = false;
        cmbDiscover.IsEnabled = false;
        btnConnect.Visibility = Visibility.Hidden;
        btnDisconnect.Visibility = Visibility.Visible;

        if (cmbCards.ItemsSource == null)
        {
            cmbCards.ItemsSource = new string[] { hostname };
        }

        // The host history only applies while the list holds plain strings; it keeps the new host
        // and the previous first entry.
        if (cmbCards.ItemsSource.GetType() == typeof(string[]))
        {
            var c = (string[])cmbCards.ItemsSource;
            if (c.Length > 0 && c[0] != hostname)
            {
                cmbCards.ItemsSource = new string[] { hostname, c[0] };
                cmbCards.SelectedIndex = 0;
            }
        }

        Connected?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Connect to a SP-ICE-3 by CardInfo structure
    /// </summary>
    /// <param name="cardinfo"></param>
    /// <exception cref="ArgumentException"></exception>
    public void Connect(OBNELIN.SPICE3.ClientLib.CardInfo cardinfo)
    {
        // Passes false so the card is recorded once below, using its known serial number rather
        // than a second query to the card.
        this.Connect(cardinfo.IP.ToString(), false);

        this.UpdateLastUsedCards(cardinfo);

        // The jump list holds only the latest card and takes its IP as the start argument.
        var t = new JumpTask()
        {
            ApplicationPath = Assembly.GetEntryAssembly()!.Location,
            Arguments = cardinfo.IP.ToString(),
            Title = cardinfo.SerialNumber,
            CustomCategory = "Recent Card"
        };
        var j = new JumpList();
        j.JumpItems.Add(t);
        JumpList.SetJumpList(Application.Current, j);
    }

    /// <summary>
    /// Insert a new used card at the top of the recent cards and keep at most 10 items.
    /// </summary>
    /// <param name="cardinfo"></param>
    private void UpdateLastUsedCards(OBNELIN.SPICE3.ClientLib.CardInfo cardinfo)
    {
        // Removing the existing entry first keeps each card listed once; Contains relies on
        // CardInfo equality.
        if (_LastUsedCards.Contains(cardinfo))
            _LastUsedCards.Remove(cardinfo);

        _LastUsedCards.Insert(0, cardinfo);

        // This keeps at most the 10 most recent cards and drops the oldest ones from the end.
        while (_LastUsedCards.Count > 10)
            _LastUsedCards.RemoveAt(_LastUsedCards.Count - 1);

        Properties.Settings.Default.LastUsedCards = string.Join(";", _LastUsedCards.Select(x => string.Format("{0}|{1}", x.SerialNumber, x.IP)));
        Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Connect Button Click Event, calls the Connect method and handles the Connect Type
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// <exception cref="ArgumentException"></exception>
    private void btnConnect_Click(object sender, RoutedEventArgs e)
    {
        #region Connection
        var h = cmbCards.Text;
        if (string.IsNullOrWhiteSpace(h))
        {
            MessageBox.Show("Please enter a hostname", "INFO");
            return;
        }

        // A typed entry that does not match an item leaves SelectedItem as something other than
        // CardInfo, so the text is used as the hostname.
        CardInfo cardinfo = cmbCards.SelectedItem as CardInfo;


        try
        {
            if (cardinfo != null)
            {
                this.Connect(cardinfo);
            }
            else
            {
                this.Connect(h, true);
            }

        }
        catch (OBNELIN.MsgPack.Rpc.RpcRemoteException ex)
        {
            // Only a remote version mismatch is rethrown with an explanation; other RPC errors
            // propagate unchanged and are not wrapped in the ArgumentException below.
            if (ex.InnerException is OBNELIN.SPICE3.VersionMismatchException vmx)
                throw new OBNELIN.SPICE3.VersionMismatchException(string.Format("API Version mismatch on connecting to {0}.\r\nPlease update either the ClientLib or the SP-ICE-3 Card's Firmware so that their API Versions match.\r\nThe API Version is given by the \"M.N\" part of the complete \"M.N.R.B\" Version Number.", cardinfo != null ? cardinfo.ToString() : h), vmx);
            throw;
        }
        catch (Exception ex)
        {
            throw new ArgumentException(string.Format("Unable to connect to {0}", cardinfo != null ? cardinfo.ToString() : h), ex);
        }
        #endregion
    }

    /// <summary>
    /// Disconnect from SP-ICE-3
    /// </summary>
    public void Disconnect()
    {
        Client.Disconnect();

        cmbCards.IsEnabled = true;
        btnDiscover.IsEnabled = true;
        cmbDiscover.IsEnabled = true;
        btnConnect.Visibility = Visibility.Visible;
        btnDisconnect.Visibility = Visibility.Hidden;

        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Disconnect Button Click Event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnDisconnect_Click(object sender, RoutedEventArgs e)
    {
        this.Disconnect();
    }

    private void btnWeb_Click(object sender, RoutedEventArgs e)
    {
        this.WebConnect();
    }

    /// <summary>
    /// Get selected IP of given Card from Combo box selection
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    public IPAddress GetSelectedIp()
    {
        var hostname = this.cmbCards.Text.Trim();

        if (string.IsNullOrWhiteSpace(hostname))
        {
            MessageBox.Show("Please enter a hostname", "INFO");
            // Returns null after the message box, so callers must check for null as well as handle
            // ArgumentException.
            return null;
        }

        try
        {
            // A selected card's stored IP takes precedence over resolving the text.
            if (this.cmbCards.SelectedItem is CardInfo c)
                return c.IP;

            return fromIpOrHostname(hostname);
        }
        catch (Exception ex)
        {
            throw new ArgumentException(string.Format("Unable get IP for hostname {0}", hostname), ex);
        }
    }

    /// <summary>
    /// Get selected IP of given Card from Combo box selection<br/>
    /// If not possible return null.
    /// </summary>
    /// <returns></returns>
    public IPAddress TryGetSelectedIp()
    {
        var hostname = this.cmbCards.Text.Trim();

        if (string.IsNullOrWhiteSpace(hostname))
        {
            return null;
        }

        try
        {
            if (this.cmbCards.SelectedItem is CardInfo c)
                return c.IP;

            return fromIpOrHostname(hostname);
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Get IP Address from combo box and invoke Web event.
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public void WebConnect()
    {
        var hostname = this.cmbCards.Text.Trim();

        if (string.IsNullOrWhiteSpace(hostname))
        {
            MessageBox.Show("Please enter a hostname", "INFO");
            return;
        }

        try
        {
            var ip = GetSelectedIp();
            if (ip == null) return;

            Web?.Invoke(this, ip);
        }
        catch (Exception ex)
        {
            throw new ArgumentException(string.Format("Unable to connect to {0}", hostname), ex);
        }
    }

    /// <summary>
    /// Get IP by Hostname or Address
    /// </summary>
    /// <param name="hostname"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    private IPAddress fromIpOrHostname(string hostname)
    {
        if (!IPAddress.TryParse(hostname, out var ip))
        {
            // Dns.GetHostEntry throws for unknown names; callers handle this as a failed lookup.
            var x = Dns.GetHostEntry(hostname);

            if (x.AddressList.Length > 0)
            {
                // The first resolved address is used, which may be IPv6 or IPv4.
                ip = x.AddressList[0];
            }
        }

        if (ip != null) return ip;

        throw new ArgumentException(string.Format("Hostname or IP invalid! Input was {0}", hostname));
    }

}
