/*
 * Holds the HTTPS request context for one device address. The constructor builds a request
 * handler, an HttpClient with a 300-second ceiling, and a FirmwareUpdateProgress bound to this
 * session, pushing all three onto Disposables. Requests go through InvokeHttp, which applies a
 * timeout per call and turns HTTP and cancellation errors into a default result.
 * GetUpdatePercentAsync and LoginAsync build URLs with MakeUrl and return null when the response
 * is missing or unsuccessful. A successful login parses the returned page into the shared Fields
 * instance.
 */
using OBNELIN.SPICE3.Mvvm;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FirmwareBatchUpdater.Lib
{
    public class WebSession : IDisposable
    {
        #region Properties

        public IPAddress Host { get; }
        private WebRequestHandler WebRequestHandler { get; }
        internal HttpClient Http { get; }
        public FirmwareUpdateProgress FirmwareUpdateProgress { get; }

        /// <summary>
        /// Timeout that InvokeHttp uses when the caller gives neither a timeout nor a token. The
        /// client's own 300-second Timeout remains an outer bound.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(15);

        protected readonly Disposables Disposables = new Disposables();

        /// <summary>
        /// One instance for the session's lifetime. Each successful login overwrites its values.
        /// </summary>
        public WebFields Fields { get; } = new WebFields();

        #endregion
        #region Constructor

        public WebSession(IPAddress host)
        {
            Host = host;
            Disposables.Push(WebRequestHandler = new WebRequestHandler {
                ServerCertificateValidationCallback
                = (sender, cert, chain, sslPolicyErrors) => true,
            });
            Disposables.Push(this.Http = new HttpClient(WebRequestHandler) {
                Timeout = TimeSpan.FromSeconds(300),
            });
            Disposables.Push(this.FirmwareUpdateProgress = new FirmwareUpdateProgress(this));
        }

        #endregion
        #region Methods

        /// <summary>
        /// Appends each fragment after a slash, following the scheme and host. For example,
        /// fragments "Content" and "update.txt" give the host followed by /Content/update.txt. An
        /// IPv6 host is wrapped in square brackets, and any other address family throws
        /// InvalidOperationException.
        /// </summary>
        public string MakeUrl(params string[] fragments)
        {
            StringBuilder b = new StringBuilder("https://");
            b.Append(Host.AddressFamily == AddressFamily.InterNetwork ? Host.ToString() :
                     Host.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{Host}]" :
                     throw new InvalidOperationException($"{Host} is not supported."));
            foreach (var f in fragments) {
                b.Append("/");
                b.Append(f);
            }
            return b.ToString();
        }

        /// <summary>
        /// Runs one HTTP call under combined cancellation. A token from the caller is used as is;
        /// otherwise a new source cancels after timeout or DefaultTimeout. Either one is linked
        /// with Disposables.Token, so cancelling any of them ends the call. HttpRequestException
        /// and TaskCanceledException produce default(T), which is null for responses, while other
        /// exceptions still propagate.
        /// </summary>
        async Task<T> InvokeHttp<T>(
            Func<CancellationToken, Task<T>> asyncFunc,
            TimeSpan? timeout = default, CancellationToken? cancellationToken = default)
        {
            // cts is null when the caller supplied a token. A using statement accepts a null
            // resource and simply skips disposing it.
            using (CancellationTokenSource cts = cancellationToken != null ? null : new CancellationTokenSource(timeout ?? DefaultTimeout))
            using (CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken ?? cts.Token, Disposables.Token))
            {
                Task<T> task = asyncFunc(linkedCts.Token);
                try {
                    return await task;
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { }
            }
            // Reached only after one of the two caught exceptions.
            return default;
        }

        /// <summary>
        /// Attempts to get current update percentage.
        /// </summary>
        public async Task<double?> GetUpdatePercentAsync(TimeSpan? timeout = null)
        {
            // Requests Content/update.txt from the device. The result is null for no response, a
            // non-success status, or a body that is not a number. The body is parsed with the
            // invariant culture, so 42.5 becomes 42.5 while 42,5 gives null.
            using (var response = await InvokeHttp(
                       async ct => await Http.GetAsync(
                          MakeUrl("Content", "update.txt"), ct)
                       , timeout))
            {
                if (response is null)
                    return null;

                if (response.IsSuccessStatusCode) {
                    return double.TryParse(await response.Content.ReadAsStringAsync(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ?
                        value : (double?)null;
                }
            }
            return null;
        }

        /// <summary>
        /// Attemps to login to device with given credentials.
        /// </summary>
        public async Task<WebFields> LoginAsync(
            string username = null, string password = null, TimeSpan? timeout = null)
        {
            // Null arguments are replaced with fixed defaults before the form is encoded.
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "Username", username ?? "spice3" },
                { "Password", password ?? "<password>" },
            });
            using (var response = await InvokeHttp(
                       async ct => await Http.PostAsync(
                           MakeUrl("login/"), content, ct)
                       , timeout))
            {
                if (response is null)
                    return null;

                // Success needs both a success status and a final request path starting with
                // /secure. The handler follows redirects, so the path shows where the login ended
                // up. A login that ends anywhere else returns null.
                if (response.IsSuccessStatusCode &&
                    response.RequestMessage.RequestUri.AbsolutePath
                            .StartsWith("/secure"))
                {
                    // Parses the landing page into Fields and returns that same shared instance.
                    return Fields.ParseStatusHtml(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
                }
            }
            return null;
        }

        #endregion
        #region IDisposable Support

        /// <summary>
        /// disposedValue makes every call after the first do nothing. Only a first call with
        /// disposing set to true releases Disposables.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue) {
                if (disposing) {
                    Disposables.Dispose();
                }
                disposedValue = true;
            }
        }
        private bool disposedValue;
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
