using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using FirmwareBatchUpdater.Lib;
using SPICE3WebInterface;
using Xunit;
using static FirmwareBatchUpdater.Lib.FirmwareUpdateProgress;

namespace SPICE3Tools.Tests;

/// <summary>
/// 007's web session, update progress and upload file against the stand-in of the card's web
/// interface on 127.0.0.1:443, started anew for each test and stopped after it. CardViewModel
/// needs WPF (through Main), which Mono lacks, so the tests read what it reads.
/// </summary>
public sealed class WebInterfaceTests : IDisposable
{
    readonly StandInWebInterface Card = new StandInWebInterface("operator", "s3cret")
    {
        FirmwareName = "1.38.3-rc1", FirmwareVersion = "f00dcafe", FirmwareTimestamp = "2024-02-29 23:59:59",
        FpgaDriver = "2.5.0", FpgaImage = "0x0107",
    };

    public WebInterfaceTests()
    {
        // Mono's WebRequestHandler ignores the certificate callback WebSession gives it to accept the
        // card's self-made certificate, so the process-wide one must accept it.
        ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
    }

    public void Dispose() => Card.Dispose();

    static async Task Until(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    static WebSession Session()
    {
        var session = new WebSession(IPAddress.Loopback);
        // Polls every 20 ms instead of 9 s, once the 9 s wait begun by the session is over.
        session.FirmwareUpdateProgress.EstimatedTotalDuration = TimeSpan.FromSeconds(4);
        return session;
    }

    [Fact]
    public async Task LoginReadsTheFirmwareFromTheStatusPage()
    {
        using var session = Session();
        var fields = await session.LoginAsync("operator", "s3cret");
        // CardViewModel takes IsHtmlParsed as logged in and shows these three.
        Assert.True(fields.IsHtmlParsed);
        Assert.Equal(("1.38.3-rc1", "f00dcafe", "2024-02-29 23:59:59"),
            (fields.Spice3FirmwareName, fields.Spice3FirmwareVersion, fields.Spice3FirmwareTimestamp));
    }

    [Fact]
    public async Task AWrongPasswordLeavesTheCardNotLoggedIn()
    {
        using var session = Session();
        Assert.Null(await session.LoginAsync("operator", "secret"));
        Assert.False(session.Fields.IsHtmlParsed);
    }

    static HtmlUploadFile OpenFirmware()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var path = Path.Combine(folder.FullName, "update-spice3-1.38.3.tar.bz2");
        File.WriteAllBytes(path, new byte[] { 0x42, 0x5a, 0x68, 0x39 });
        Assert.True(HtmlUploadFile.TryOpenFile(path, out var firmware));
        folder.Delete(true);
        return firmware;
    }

    async Task<UpdateStatus> Upload(WebSession session, HtmlUploadFile firmware)
    {
        Assert.NotNull(await session.LoginAsync("operator", "s3cret"));
        var upload = session.FirmwareUpdateProgress.UploadFirmwareAsync(firmware);
        Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(TimeSpan.FromSeconds(30))));
        return await upload;
    }

    [Fact]
    public async Task AnUploadedFirmwareIsFollowedByThePollUntilDone()
    {
        using var session = Session();
        using var firmware = OpenFirmware();
        var progress = session.FirmwareUpdateProgress;
        var values = new ConcurrentQueue<double?>();
        progress.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(progress.Value)) values.Enqueue(progress.Value); };

        Assert.Contains(await Upload(session, firmware), new[] { UpdateStatus.Updating, UpdateStatus.Finishing });
        await Until(() => progress.Status.Current == UpdateStatus.Idle && progress.Value == null);
        Assert.Contains(50, values);
    }

    [Fact]
    public async Task AFailedUpdateShowsAsLastUpdateFailed()
    {
        Card.FailUpdate = true;
        using var session = Session();
        using var firmware = OpenFirmware();
        Assert.Contains(await Upload(session, firmware), new[] { UpdateStatus.Updating, UpdateStatus.Finishing });
        await Until(() => session.FirmwareUpdateProgress.IsLastUpdateFailed);
        Assert.Equal("Last update failed", session.FirmwareUpdateProgress.Message);
    }

    [Fact]
    public async Task OneOpenedFirmwareUploadsOnceForEachCardOfABatch()
    {
        using var firmware = OpenFirmware();
        for (int card = 0; card < 2; card++)
        {
            // The card reads 100 until a post lands, so only the post moves the upload on.
            using var session = Session();
            Assert.Contains(await Upload(session, firmware), new[] { UpdateStatus.Updating, UpdateStatus.Finishing });
            await Until(() => session.FirmwareUpdateProgress.Status.Current == UpdateStatus.Idle);
        }
    }
}
