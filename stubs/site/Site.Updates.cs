// Stands in for the launcher's update site: the release details, the release zip and a patch, made from the launcher's own build.
using System.IO.Compression;
using System.Security.Cryptography;

namespace StubSite;

/// <summary>data/updates.json, read at every check, so editing it publishes a new release.</summary>
public sealed class Updates {
    public string Version { get; set; } = "";
    /// <summary>The version a patch leads from, or empty for none. That version is taken to be the same build.</summary>
    public string From { get; set; } = "";
    /// <summary>The launcher's build folder, relative to the data folder: the release is this folder zipped.</summary>
    public string Build { get; set; } = "";
    /// <summary>Account names the beta channel is open to.</summary>
    public List<string> BetaTesters { get; set; } = [];
}

public sealed partial class Site {
    /// <summary>What each channel ("/downloads" or "/downloads/beta") has published, and its files by URL.</summary>
    readonly Dictionary<string, (Updates Updates, object Details)> published = [];
    readonly Dictionary<string, string> releaseFiles = [];

    /// <summary>Reads updates.json; the beta channel takes a beta tester's token (401 without a sign-in, 403 for others).</summary>
    static Updates Channel(Call c, bool beta) {
        Updates updates = c.Site.Read<Updates>("updates.json");
        if (beta && !updates.BetaTesters.Contains(c.Account.Name, StringComparer.OrdinalIgnoreCase))
            throw new SiteError(403, "This account isn't in the beta.");
        return updates;
    }

    [Route("GET", "api/launcher/update")]
    static object UpdateDetails(Call c) {
        bool beta = c.Query("channel") == "beta";
        Updates updates = Channel(c, beta);
        string prefix = beta ? "/downloads/beta" : "/downloads";
        if (!c.Site.published.TryGetValue(prefix, out var release) || release.Updates.Version != updates.Version || release.Updates.From != updates.From)
            c.Site.published[prefix] = release = (updates, c.Site.Publish(prefix, updates));
        return release.Details;
    }

    [Route("GET", "downloads/WelmeVo.zip")]
    [Route("GET", "downloads/patches/{file}")]
    [Route("GET", "downloads/beta/WelmeVo.zip")]
    [Route("GET", "downloads/beta/patches/{file}")]
    static object Download(Call c) {
        string url = c.Request.Url.AbsolutePath;
        Channel(c, url.StartsWith("/downloads/beta/"));
        return c.Site.releaseFiles.TryGetValue(url, out string? file)
            ? new Reply(200, "application/zip", File.ReadAllBytes(file))
            : throw new SiteError(404, "There's nothing at " + url);
    }

    /// <summary>
    /// Zips the build under one top folder, and a patch from <see cref="Updates.From"/> holding the
    /// build's launcher (TalriVia.exe; the updater sits beside it), which every patch must carry. The files are kept in a
    /// temp folder, served as they are and hashed once here, as a published release is.
    /// </summary>
    object Publish(string prefix, Updates updates) {
        string build = Path.GetFullPath(Path.Combine(DataFolder, updates.Build));
        string folder = Path.Combine(Path.GetTempPath(), "StubSite-" + Port, prefix.Trim('/').Replace('/', '-'), updates.Version);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        string zip = Path.Combine(folder, "WelmeVo.zip");
        ZipFile.CreateFromDirectory(build, zip, CompressionLevel.Optimal, true);
        releaseFiles[prefix + "/WelmeVo.zip"] = zip;
        Log?.Invoke($"  published {updates.Version} at {zip}");
        List<object> patches = [];
        if (updates.From.Length > 0) {
            string exe = Path.Combine(build, "TalriVia.exe");
            string name = $"WelmeVo-{updates.From}-to-{updates.Version}.patch.zip";
            string patch = Path.Combine(folder, name);
            using (ZipArchive archive = ZipFile.Open(patch, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(exe, Path.GetFileName(build) + "/" + Path.GetFileName(exe));
            releaseFiles[prefix + "/patches/" + name] = patch;
            patches.Add(new {
                from = updates.From, version = updates.Version, url = prefix + "/patches/" + name,
                sha256 = Sha256(patch), size = new FileInfo(patch).Length, baseExeSha256 = Sha256(exe),
            });
        }
        // The top-level fields come before "patches": the updater takes the first match of each.
        return new { version = updates.Version, url = prefix + "/WelmeVo.zip", sha256 = Sha256(zip), size = new FileInfo(zip).Length, patches };
    }

    static string Sha256(string file) {
        using SHA256 sha = SHA256.Create();
        using FileStream stream = File.OpenRead(file);
        return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }
}
