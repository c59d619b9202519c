/*
 * Runs ClientInstaller.EnsureAsync for the 2008 client against an OwnSite whose downloads each
 * test can alter. It checks a full patched install, a reinstall when the recipe's id changes, and
 * that a pack with a bad hash throws and leaves no client folder or .new staging folder behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RevivalLauncher;

// Installs 2008 through EnsureAsync from the stand-in site, hosted here, into a root and cache of the test's own.
public sealed class ClientInstallerTests : IDisposable
{
    /// <summary>
    /// A new folder per test instance, since xUnit builds the class once per test, so installs
    /// never share state.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "talrivia-install-" + Guid.NewGuid().ToString("N"));
    readonly OwnSite site = new OwnSite();
    readonly LauncherSettings settings;
    readonly ClientProfile client = ClientProfile.Find("2008");

    public ClientInstallerTests()
    {
        // Points the client cache into the test folder so Dispose deletes it with the rest; the
        // variable is process-wide and is cleared again in Dispose.
        Environment.SetEnvironmentVariable("WELMEVO_CLIENT_CACHE", Path.Combine(folder, "cache"));
        settings = new LauncherSettings { RootFolder = folder };
    }

    public void Dispose()
    {
        site.Dispose();
        Environment.SetEnvironmentVariable("WELMEVO_CLIENT_CACHE", null);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task InstallsAPatchedClientWithItsIconAndMaps()
    {
        Assert.True(await ClientInstaller.EnsureAsync(settings, client, _ => { }));
        var installed = settings.ClientFolder(client);
        Assert.True(client.IsPatched(settings));
        Assert.True(File.Exists(Path.Combine(installed, client.ExeName)));
        Assert.True(File.Exists(Path.Combine(installed, "revival", "web", "images", "game.ico")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "maps", "2008"), "*.rbxl"));
    }

    [Fact]
    public async Task ARecipeWithANewIdReplacesAPatchedInstall()
    {
        Assert.True(await ClientInstaller.EnsureAsync(settings, client, _ => { }));
        var recipe = System.Text.Encoding.UTF8.GetString(site.Site.Downloads["2008.json"]);
        // Turns each id starting 2008- into one starting 2008-new, so the second EnsureAsync sees
        // a new recipe id over a patched install.
        site.Site.Downloads["2008.json"] = System.Text.Encoding.UTF8.GetBytes(recipe.Replace("\"id\":\"2008-", "\"id\":\"2008-new"));
        Assert.True(await ClientInstaller.EnsureAsync(settings, client, _ => { }));
        Assert.Contains("2008-new", File.ReadAllText(Path.Combine(settings.ClientFolder(client), "revival-install.json")));
    }

    [Fact]
    public async Task APackNotMatchingItsHashIsRefusedAndNothingIsLeftHalfBuilt()
    {
        // Single requires exactly one pack download; its bytes are replaced by three that cannot
        // match the expected hash.
        site.Site.Downloads[site.Site.Downloads.Keys.Single(k => k.StartsWith("packs/"))] = new byte[] { 1, 2, 3 };
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ClientInstaller.EnsureAsync(settings, client, _ => { }));
        Assert.Contains("arrived damaged", refused.Message);
        Assert.False(Directory.Exists(settings.ClientFolder(client)));
        Assert.False(Directory.Exists(settings.ClientFolder(client) + ".new"));
    }
}
