// Stand-in for the SP-ICE-3 card's built-in web interface, the card's own HTTPS server (a device
// that is not here). It listens only on 127.0.0.1:443, with a certificate it makes itself through
// the openssl command, and answers what the firmware updater asks: the login form (the right
// credentials redirect to the status page, others back to the login page), the update percentage
// in /Content/update.txt, and a firmware upload to /secure/update, after which the percentage runs
// from 0 to 100 by 25 per reading, or breaks off at -1 half-way when FailUpdate is set. Before
// any update it reads 100, as left by the update that installed the firmware shown.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace SPICE3WebInterface;

public sealed class StandInWebInterface : IDisposable
{
    static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 443);
    readonly X509Certificate2 Certificate = MakeCertificate();
    readonly string Username, Password;
    readonly string SessionCookie = "session=" + Guid.NewGuid().ToString("N");
    readonly object Lock = new object();
    const double UpdateStep = 25;
    double Percent = 100;
    bool IsUpdating;

    public StandInWebInterface(string username, string password)
    {
        Username = username;
        Password = password;
        Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        Listener.Start();
        _ = AcceptAsync();
    }

    public string FirmwareName { get; set; }
    public string FirmwareVersion { get; set; }
    public string FirmwareTimestamp { get; set; }
    public string FpgaDriver { get; set; }
    public string FpgaImage { get; set; }
    public bool FailUpdate { get; set; }

    async Task AcceptAsync()
    {
        try
        {
            for (; ; )
            {
                var client = await Listener.AcceptTcpClientAsync().ConfigureAwait(false);
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (Exception e) when (e is ObjectDisposedException || e is SocketException) { } // stopped
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var ssl = new SslStream(client.GetStream()))
        {
            try
            {
                ssl.AuthenticateAsServer(Certificate, false, SslProtocols.Tls12, false);
                var head = ReadHead(ssl).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var request = head[0].Split(' ');
                var headers = head.Skip(1).Select(h => h.Split(new[] { ':' }, 2))
                    .ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
                if (headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100"))
                    Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
                for (int n = 0, read; n < body.Length; n += read)
                    if ((read = ssl.Read(body, n, body.Length - n)) == 0)
                        throw new EndOfStreamException();
                var loggedIn = headers.TryGetValue("Cookie", out var cookies) && cookies.Split(';').Any(c => c.Trim() == SessionCookie);
                Write(ssl, Answer(request[0], request[1].Split('?')[0], headers, Latin1.GetString(body), loggedIn));
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException) { }
        }
    }

    string Answer(string method, string path, IDictionary<string, string> headers, string body, bool loggedIn)
    {
        if (method == "GET" && path == "/Content/update.txt")
            return Reply("200 OK", "text/plain", ReadPercent());
        if (method == "POST" && path == "/login/")
        {
            var form = HttpUtility.ParseQueryString(body);
            return form["Username"] == Username && form["Password"] == Password ?
                Redirect("/secure/status.html", "Set-Cookie: " + SessionCookie + "; Path=/\r\n") :
                Redirect("/login/?failed", "");
        }
        if (path.StartsWith("/secure") && !loggedIn)
            return Redirect("/login/", "");
        if (method == "GET" && path == "/secure/status.html")
            return Reply("200 OK", "text/html", StatusPage());
        if (method == "POST" && path == "/secure/update")
        {
            if (!HasUpload(headers["Content-Type"], body))
                return Reply("400 Bad Request", "text/plain", "No file in the form part \"upload\".");
            lock (Lock)
            {
                Percent = 0;
                IsUpdating = true;
            }
            return Redirect("/secure/status.html", "");
        }
        if (method == "GET" && path == "/login/")
            return Reply("200 OK", "text/html", "<html><body><form method=\"post\" action=\"/login/\"><input name=\"Username\"/><input name=\"Password\" type=\"password\"/></form></body></html>");
        return Reply("404 Not Found", "text/plain", path);
    }

    /// <summary>Each reading during an update moves the percentage on by one step.</summary>
    string ReadPercent()
    {
        lock (Lock)
        {
            var text = Percent.ToString(CultureInfo.InvariantCulture);
            if (IsUpdating)
            {
                Percent = FailUpdate && Percent >= 50 ? -1 : Math.Min(100, Percent + UpdateStep);
                IsUpdating = Percent >= 0 && Percent < 100;
            }
            return text;
        }
    }

    /// <summary>The values stand as typed: the updater reads the cell text without decoding.</summary>
    string StatusPage()
        => "<html><body><table>" +
            $"<tr><td>SP-ICE-3 firmware version</td><td>NAME=\"{FirmwareName}\" VERSION=\"{FirmwareVersion}\" TIMESTAMP=\"{FirmwareTimestamp}\"</td></tr>" +
            $"<tr><td>FPGA driver version</td><td>{FpgaDriver}</td></tr>" +
            $"<tr><td>FPGA image version</td><td>{FpgaImage}</td></tr>" +
            "</table></body></html>";

    /// <summary>True when the multipart form has a non-empty file part named upload.</summary>
    static bool HasUpload(string contentType, string body)
    {
        var boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
        return boundary.Length > 0 && body.Split(new[] { "--" + boundary }, StringSplitOptions.None).Any(part =>
        {
            var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return split > 0 && Regex.IsMatch(part.Substring(0, split), "form-data;.*\\bname=\"?upload\"?([;\r]|$)", RegexOptions.IgnoreCase)
                && part.Length - split - 6 > 0;
        });
    }

    static string Redirect(string location, string extraHeaders)
        => $"HTTP/1.1 303 See Other\r\nLocation: {location}\r\n{extraHeaders}Content-Length: 0\r\nConnection: close\r\n\r\n";

    static string Reply(string status, string contentType, string body)
        => $"HTTP/1.1 {status}\r\nContent-Type: {contentType}; charset=utf-8\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}";

    static void Write(Stream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    static string ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        for (int b; !head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal); head.Append((char)b))
            if ((b = stream.ReadByte()) < 0)
                throw new EndOfStreamException();
        return head.ToString(0, head.Length - 4);
    }

    /// <summary>A self-signed certificate for 127.0.0.1, made with openssl in a temporary folder.</summary>
    static X509Certificate2 MakeCertificate()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            OpenSsl(folder, "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=127.0.0.1");
            // Mono loads only the older PFX encryption, not openssl 3's default.
            OpenSsl(folder, "pkcs12 -export -inkey k.pem -in c.pem -out c.pfx -passout pass:x -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            return new X509Certificate2(Path.Combine(folder, "c.pfx"), "x");
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    static void OpenSsl(string folder, string arguments)
    {
        var start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true };
        using var process = Process.Start(start);
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("openssl " + arguments + ": " + error);
    }

    public void Dispose()
    {
        Listener.Stop();
        Certificate.Dispose();
    }
}
