using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RevivalLauncher;
using StubSite;

// Several tests point process-wide settings (WELMEVO_SITE, the settings folders) somewhere of their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The stand-in website on a free port of its own, which the launcher code reaches through
// WELMEVO_SITE as the start script points it there. The tests that use it run alone, since that
// variable is the whole process's.
public sealed class OwnSite : IDisposable
{
    public readonly Site Site;
    public readonly Uri Address;
    readonly string? before = Environment.GetEnvironmentVariable("WELMEVO_SITE");

    public OwnSite()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Site = Site.Start(port, Data());
        Address = new Uri($"http://127.0.0.1:{port}/");
        Environment.SetEnvironmentVariable("WELMEVO_SITE", Address.ToString());
    }

    static string Data()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs", "site", "data")))
                return Path.Combine(dir.FullName, "stubs", "site", "data");
        throw new DirectoryNotFoundException("stubs/site/data");
    }

    /// <summary>Settings signed in to the site as the named seed account.</summary>
    public async Task<LauncherSettings> SignedIn(string name)
    {
        var settings = new LauncherSettings();
        settings.SiteToken = (await SiteClient.LogInAsync(settings, name, name.ToLowerInvariant() + "-pass")).Token;
        return settings;
    }

    /// <summary>A server's heartbeat, sent with Ada's host key as a dedicated host sends it.</summary>
    public Task Heartbeat(string client, int port, params string[] places) =>
        SiteClient.HeartbeatAsync(new LauncherSettings { SiteToken = "ada-host-key-0123456789" }, "Test server", client, "127.0.0.1", port, places, 0, 8);

    public static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    public void Dispose()
    {
        Site.Stop();
        Environment.SetEnvironmentVariable("WELMEVO_SITE", before);
    }
}

[CollectionDefinition(nameof(OwnSite), DisableParallelization = true)]
public sealed class OwnSiteTests : ICollectionFixture<OwnSite> { }
