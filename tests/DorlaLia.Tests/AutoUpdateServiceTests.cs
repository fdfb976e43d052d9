using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DorlaLia.Services;
using Xunit;

namespace DorlaLia.Tests;

/// <summary>
/// Points DORLALIA_UPDATE_URL at an HttpListener on 127.0.0.1 that serves version.json
/// </summary>
[Collection("Environment")]
public class AutoUpdateServiceTests : IDisposable
{
    /// <summary>
    /// Chosen once per test instance, so the listener in CheckAgainst and the URL set in the
    /// constructor always name the same port.
    /// </summary>
    private readonly int _port = FreePort();

    public AutoUpdateServiceTests()
    {
        Environment.SetEnvironmentVariable("DORLALIA_UPDATE_URL", $"http://127.0.0.1:{_port}/version.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORLALIA_UPDATE_URL", null);
    }

    [Fact]
    public async Task CheckForUpdates_ComparesTheServedVersionWithTheProgramsOwn()
    {
        var own = typeof(AutoUpdateService).Assembly.GetName().Version!;

        var newer = await CheckAgainst(
            """{"Version":"99.1.2","DownloadUrl":"http://127.0.0.1/DorlaLia.exe","ReleaseNotes":"Faster","ReleaseDate":"2026-12-01"}""");
        // Built from the program's own Major.Minor.Build, so the served version equals the running
        // one and no update may be reported.
        var same = await CheckAgainst($$"""{"Version":"{{own.Major}}.{{own.Minor}}.{{own.Build}}"}""");

        Assert.NotNull(newer);
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal(("99.1.2", "http://127.0.0.1/DorlaLia.exe", "Faster", "2026-12-01"),
            (newer.Version, newer.DownloadUrl, newer.ReleaseNotes, newer.ReleaseDate));
        Assert.NotNull(same);
        Assert.False(same.IsUpdateAvailable);
    }

    [Fact]
    public async Task CheckForUpdates_WhenNothingAnswers_ReportsTheFailure()
    {
        var service = new AutoUpdateService();
        var messages = new List<string>();
        service.StatusChanged += (s, message) => messages.Add(message);

        // Nothing listens on the port in this test, so the request fails and null comes back.
        Assert.Null(await service.CheckForUpdatesAsync());
        Assert.StartsWith("Update check failed", messages[^1]);
    }

    private async Task<UpdateInfo?> CheckAgainst(string versionJson)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
        listener.Start();
        // The listener is started first; a request sent before it is listening would fail instead
        // of being caught.
        var check = new AutoUpdateService().CheckForUpdatesAsync();

        var context = await listener.GetContextAsync();
        Assert.Equal("/version.json", context.Request.Url!.AbsolutePath);
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(versionJson));
        context.Response.Close();
        return await check;
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused port; the probe is stopped so HttpListener can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
