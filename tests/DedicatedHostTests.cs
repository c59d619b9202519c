/*
 * Checks the defaults DedicatedHost.Load fills in for keys a config file leaves out, or for a
 * missing file. Also checks PublishedPlaces.Sync against an OwnSite, reading the result back
 * through PlaceQuery.ListAsync from an on-demand GameService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using RevivalLauncher;
using RevivalLauncher.Hosting;

// The dedicated host's config, and the published places it syncs from the stand-in site (hosted
// here) into an on-demand GameService, seen as players see them: the relay's place list.
public sealed class DedicatedHostTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "dedicated-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Each test gets a fresh folder as its settings root and config location, deleted with its
    /// contents in Dispose.
    /// </summary>
    public DedicatedHostTests() => Directory.CreateDirectory(folder);

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ConfigKeysLeftOutGetTheirDefaults()
    {
        string path = Path.Combine(folder, "host.json");
        File.WriteAllText(path, "{ \"Port\": 1234, \"OtherYears\": { \"2009M\": 1235 } }");
        DedicatedHost.Config config = DedicatedHost.Load(path);
        Assert.Equal(1234, config.Port);
        Assert.Equal(1235, config.OtherYears["2009M"]);
        // Only Port and OtherYears were in the file; the tuple lists the defaults for the rest.
        Assert.Equal(("2008", 20, 60, true, "http://localhost"), (config.Client, config.MaxPlayers, config.Fps, config.IncludeBundledMaps, config.SiteUrl));
        Assert.Empty(config.Places);
        Assert.Null(config.BrowserPlay);
        // A path with no file still loads, giving the default port 53640.
        Assert.Equal(53640, DedicatedHost.Load(Path.Combine(folder, "none.json")).Port);
    }

    [Fact]
    public async Task APublishedPlaceMissingFromOneSyncStaysAndFromTwoIsWithdrawn()
    {
        using var site = new OwnSite();
        var settings = new LauncherSettings { RootFolder = folder };
        int port = GameJoin.FreeUdpPort();
        using var service = new GameService(new GameService.Options(ClientProfile.Find("2008"), settings, port, 4, new long[0]) { OnDemand = true });
        using var http = new HttpClient();
        // As DedicatedHost sends it: the host key.
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "ada-host-key-0123456789");
        StubSite.Game skyIslands = site.Site.Games.Single(g => g.Id == 2);
        // One sync, then the place names the service's relay lists, so each assert sees the result
        // of exactly one Sync.
        async Task<IList<string>> SyncAsync()
        {
            await PublishedPlaces.Sync(http, site.Address.ToString().TrimEnd('/'), "2008", settings, service);
            return await PlaceQuery.ListAsync("127.0.0.1", port);
        }
        Assert.Equal(new[] { "Published - 1", "Published - 2" }, await SyncAsync());
        string place = skyIslands.Place!;
        // Clearing the place makes game 2 look unpublished to the site; the next sync keeps it and
        // the one after withdraws it.
        skyIslands.Place = null;
        Assert.Equal(new[] { "Published - 1", "Published - 2" }, await SyncAsync());
        Assert.Equal(new[] { "Published - 1" }, await SyncAsync());
        skyIslands.Place = place;
        // Restoring the place brings Published - 2 back on the next sync.
        Assert.Equal(new[] { "Published - 1", "Published - 2" }, await SyncAsync());
    }
}
