// Stands in for the game website's client downloads: each year's install recipe, its original files and its pack.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RevivalLauncher;

namespace StubSite;

public sealed partial class Site {
    Dictionary<string, byte[]>? downloads;

    /// <summary>
    /// What is under downloads/clients/, by the rest of its path: "&lt;year&gt;.json", "originals/&lt;year&gt;.zip" and
    /// "packs/...". Made on the first download, for each data/clients/&lt;year&gt; folder: the pack is that folder
    /// with the place files as its maps, the original is the stand-in client under the year's exe name.
    /// </summary>
    public Dictionary<string, byte[]> Downloads => downloads ??= MakeDownloads();

    Dictionary<string, byte[]> MakeDownloads() {
        Dictionary<string, byte[]> made = [];
        string client = Path.Combine(DataFolder, "..", "..", "client", "bin", "Debug", "net48", "StubClient.exe");
        byte[] exe = File.ReadAllBytes(client);
        foreach (string folder in Directory.GetDirectories(Path.Combine(DataFolder, "clients"))) {
            string year = Path.GetFileName(folder);
            string exeName = ClientProfile.All.First(c => c.Year == year).ExeName;
            Dictionary<string, string> packed = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .ToDictionary(f => f.Substring(folder.Length + 1).Replace('\\', '/'), f => f);
            foreach (string place in Directory.GetFiles(Path.Combine(DataFolder, "places")))
                packed["maps/" + Path.GetFileName(place)] = place;
            byte[] pack = Zip(packed);
            string packHash = Sha256Hex(pack), exeHash = Sha256Hex(exe);
            // The installer names the cached pack after the URL's last part; a new pack gets a new name.
            string packName = $"revival-{year}-{packHash.Substring(0, 8)}.zip";
            made[$"originals/{year}.zip"] = Zip(new() { [exeName] = client });
            made["packs/" + packName] = pack;
            made[year + ".json"] = JsonSerializer.SerializeToUtf8Bytes(new {
                patchVersion = 14,
                id = $"{year}-{packHash.Substring(0, 8)}{exeHash.Substring(0, 8)}",
                client = year,
                original = new {
                    name = year,
                    files = new[] { new object[] { exeName, exeHash, exe.LongLength } },
                    sources = new[] { new { url = $"/downloads/clients/originals/{year}.zip", folder = "" } },
                },
                packs = new[] { new { url = "/downloads/clients/packs/" + packName, sha256 = packHash, size = pack.LongLength } },
            }, Json);
        }
        return made;
    }

    /// <summary>Entry name → file.</summary>
    static byte[] Zip(Dictionary<string, string> entries) {
        using MemoryStream stream = new();
        using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
            foreach (KeyValuePair<string, string> entry in entries)
                zip.CreateEntryFromFile(entry.Value, entry.Key);
        return stream.ToArray();
    }

    /// <summary>Lowercase, as the launcher's own hashes are: it compares them to the recipe's text as they are.</summary>
    static string Sha256Hex(byte[] bytes) {
        using SHA256 sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
    }

    [Route("GET", "downloads/clients/{file}")]
    [Route("GET", "downloads/beta/clients/{file}")]
    [Route("GET", "downloads/clients/{kind}/{file}")]
    static object ClientDownload(Call c) {
        string file = c.Values["file"];
        string key = c.Values.TryGetValue("kind", out string? kind) ? kind + "/" + file : file;
        return c.Site.Downloads.TryGetValue(key, out byte[]? bytes)
            ? new Reply(200, file.EndsWith(".json") ? "application/json; charset=utf-8" : "application/zip", bytes)
            : throw new SiteError(404, "There's no download " + key + ".");
    }
}
