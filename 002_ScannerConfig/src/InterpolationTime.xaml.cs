/*
 * Reads a scanner head's serial number and X/Y interpolation times through the client's enhanced
 * scanner protocol on a worker thread, and shows them through a data-bound Config object. It can
 * also write a new active time back and optionally store it permanently. Every read goes through
 * transceiveWithRetries, which also switches between the no-head label and the value grid through
 * the UI dispatcher. Setting Client or calling Refresh starts a read, and the set and save buttons
 * write first and then read the values back.
 */
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3;
using OBNELIN.SPICE3.ClientLib;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ScannerConfig
{
    /// <summary>
    /// Interaction logic for InterpolationTime.xaml
    /// </summary>
    public partial class InterpolationTime : UserControl
    {
        /// <summary>
        /// Total attempts per command, counting the first one.
        /// </summary>
        private const int _retries = 3;
        private const int _defaulTimeoutMs = 100;

        public ClientAPI Client
        {
            get { return _client; }
            set
            {
                _client = value;
                refreshUI();
            }
        }
        /// <summary>
        /// Binding source for the view. It raises no change notifications, so refreshUI swaps
        /// DataContext to make the view re-read it, and the nullable values stay null until a read
        /// succeeds.
        /// </summary>
        private class Config
        {
            public int Head { get; set; }
            public uint? SerialNumber { get; set; }
            public int? ActiveInterpTimeX { get; set; }
            public int? ActiveInterpTimeY { get; set; }
            public int? DefaultInterpTimeX { get; set; }
            public int? DefaultInterpTimeY { get; set; }
        }

        ClientAPI _client;
        Config _config = new Config();
        // Reads started together (connect sets Client, then refreshes) run one after the other.
        readonly object _reading = new object();

        public InterpolationTime()
        {
            InitializeComponent();
            DataContext = _config;
        }

        async private void refreshUI()
        {
            if (_client != null && _client.Connected)
            {
                // getValues blocks on scanner I/O, so it runs on the thread pool under _reading.
                // On failure the method returns early and the view keeps its previous values.
                if (await Task.Run(() => { lock (_reading) return getValues(); }) == false)
                    return;
            }
            else
            {
                // Without a connection the values are reset to empty and the no-head label is
                // shown.
                _config = new Config();
                setVisibility(Visibility.Visible, Visibility.Collapsed);
            }

            // Clearing DataContext first makes every binding re-read, since assigning the same
            // object again would not.
            DataContext = null;
            DataContext = _config;
        }

        private bool getValues()
        {
            if (getSerialNumber() == false)
                return false;

            if (getInterpTime() == false)
                return false;

            return true;
        }

        public void Refresh()
        {
            refreshUI();
        }

        private bool transceiveWithRetries(Axes axes, uint[] commands, out uint[] result)
        {
            // Only a RpcRemoteException wrapping a ScannerCommunicationException is retried, and
            // after the last such attempt the method returns false with result null. Any other
            // remote exception shows the no-head label and is rethrown, and other exception types
            // pass through unchanged.
            for (int i = 0; i < _retries; ++i)
            {
                try
                {
                    result = _client.ScannerCommunication.TransceiveEnhanced(_config.Head, axes, commands, _defaulTimeoutMs);
                    setVisibility(Visibility.Collapsed, Visibility.Visible);
                    return true;
                }
                catch (RpcRemoteException exc)
                {
                    if (exc.InnerException != null && exc.InnerException.GetType() == typeof(OBNELIN.SPICE3.ScannerCommunicationException))
                    {
                        if (i < _retries - 1)
                            continue;
                        else
                        {
                            setVisibility(Visibility.Visible, Visibility.Collapsed);
                            result = null;
                            return false;
                        }
                    }
                    else
                    {
                        setVisibility(Visibility.Visible, Visibility.Collapsed);
                        throw;
                    }
                }
            }

            setVisibility(Visibility.Visible, Visibility.Collapsed);
            throw new Exception("Unexpected error while reading using the enhanced protocol!");
        }

        private void setVisibility(Visibility noHead, Visibility grid)
        {
            // Invoke waits until the UI thread applies the change, because this runs on the worker
            // thread started in refreshUI.
            Dispatcher.Invoke(() =>
            {
                lbNoHead.Visibility = noHead;
                gInterpolation.Visibility = grid;
            });
        }

        private bool getSerialNumber()
        {
            uint[] cmd = new uint[2];
            uint[] rxd;

            cmd[0] = 0x51F0;
            cmd[1] = 0x51F0;
            if (transceiveWithRetries(Axes.Both, cmd, out rxd) == false)
                return false;

            // Bits 4–19 of the first value of each reply become the high and then the low 16 bits.
            // For example, 0x00012340 and then 0x00056780 give 0x12345678.
            _config.SerialNumber = (rxd[0] >> 4) & 0xFFFF;
            _config.SerialNumber <<= 16;

            cmd[0] = 0x51E0;
            cmd[1] = 0x51E0;
            if (transceiveWithRetries(Axes.Both, cmd, out rxd) == false)
                return false;

            _config.SerialNumber |= (rxd[0] >> 4) & 0xFFFF;

            return true;
        }

        private bool getInterpTime()
        {
            uint[] cmd = new uint[2];
            uint[] rxd;

            cmd[0] = 0x5900;
            cmd[1] = 0x5900;
            if (transceiveWithRetries(Axes.Both, cmd, out rxd) == false)
                return false;

            // Each field is eight bits with the lowest bit cleared, so values are even, from 0 to
            // 254. For example, rxd[0] = 0x000A5C30 gives active 0xA4 (164) from bits 12–19 and
            // default 0xC2 (194) from bits 4–11, and the second value holds Y.
            _config.ActiveInterpTimeX = (int)(rxd[0] >> 12) & 0xFE;
            _config.DefaultInterpTimeX = (int)(rxd[0] >> 4) & 0xFE;
            _config.ActiveInterpTimeY = (int)(rxd[1] >> 12) & 0xFE;
            _config.DefaultInterpTimeY = (int)(rxd[1] >> 4) & 0xFE;

            return true;
        }

        private void setInterpTime()
        {
            uint[] cmd = new uint[2];
            // & binds before |, so the time keeps its even bits, bit 0 is set and the result is
            // shifted left by 4. For example, X = 164 gives (0x9000|0xA4|1)<<4 = 0x90A50, and a
            // null time makes the cast throw.
            cmd[0] = (uint)((0x9000 | _config.ActiveInterpTimeX & 0xFE | 1) << 4);
            cmd[1] = (uint)((0x9000 | _config.ActiveInterpTimeY & 0xFE | 1) << 4);
            _client.ScannerCommunication.TransmitEnhanced(_config.Head, Axes.Both, cmd, 1);
        }

        private void storePermanently()
        {
            uint[] cmd = new uint[2];
            cmd[0] = 0xA000;
            cmd[1] = 0xA000;
            _client.ScannerCommunication.TransmitEnhanced(_config.Head, Axes.Both, cmd, 1);
        }

        private void btnGetInterpTime_Click(object sender, RoutedEventArgs e)
        {
            refreshUI();
        }

        private void btnSetInterpTime_Click(object sender, RoutedEventArgs e)
        {
            // Reads back after writing so the view shows what the head now holds.
            setInterpTime();
            refreshUI();
        }

        private void btnSaveInterpTime_Click(object sender, RoutedEventArgs e)
        {
            setInterpTime();
            storePermanently();
            refreshUI();
        }
    }
}
