using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Revival.Content;
using Revival.Content.Patching;

namespace RevivalLauncher
{
    /// <summary>
    /// Installs a year's game client. The website describes the install: the original files, the extra packs and an
    /// id. Everything is downloaded, checked against its size and checksum, and assembled into a fresh client folder.
    ///
    /// If the website can't be reached, a client that is already set up here is used instead. Without one, nothing
    /// can be installed until the website answers.
    /// </summary>
    internal static partial class ClientInstaller
    {
        /// <summary>
        /// Holds the id of the installed recipe, so an install that is already up to date isn't redone.
        /// </summary>
        private const string InstallMarker = "revival-install.json";

        /// <summary>
        /// Said for a recipe in a format this build can't read. It reaches the user, unlike the other recipe errors.
        /// </summary>
        private const string TooOld = "This TalriVia is too old for the website's games. Update TalriVia.";

        private static string Cache
        {
            get
            {
                // An override of three characters or fewer is ignored and the default cache under
                // the local application data folder is used.
                var custom = Environment.GetEnvironmentVariable("WELMEVO_CLIENT_CACHE");
                return custom != null && custom.Length > 3 ? Path.GetFullPath(custom)
                    : Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "RobloxRevival"), "client-cache");
            }
        }

        /// <param name="progress">Says, in plain words, what's going on. This can take ten minutes on a first run.</param>
        /// <returns>Whether they now have a working game: either one that just installed, or one that needn't be.</returns>
        public static async Task<bool> EnsureAsync(LauncherSettings settings, ClientProfile client,
                                                   Action<string> progress)
        {
            Recipe recipe;
            try
            {
                recipe = await FetchRecipeAsync(settings, client.Year);
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException ||
                e is TaskCanceledException || e is JsonException || e is KeyNotFoundException ||
                e is InvalidOperationException && e.Message != TooOld)
            {
                Log(client.Year + ": couldn't get the recipe (" + e.Message + ")");
                recipe = null;
            }
            var folder = settings.ClientFolder(client);
            // An already-patched client is kept when the recipe couldn't be fetched or has the
            // installed id; a newer recipe id is installed below. A missing recipe returns false
            // only when nothing usable is installed.
            if (client.IsPatched(settings) && (recipe == null || InstalledId(folder) == recipe.Id)) return true;   // Already set up.
            if (recipe == null) return false;

            // One install per year at a time.
            using (var locked = await LockAsync(client.Year))
                try
                {
                    // The check is repeated under the lock because another caller may have
                    // finished the same year's install while this one was waiting.
                    if (InstalledId(folder) == recipe.Id && client.IsPatched(settings))
                        return true;
                    await InstallAsync(settings, client, recipe, folder, progress);
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException ||
                    e is TaskCanceledException || e is InvalidDataException || e is UnauthorizedAccessException ||
                    e is InvalidOperationException)
                {
                    Log(string.Format("{0}: install failed: {1}", client.Year, e));
                    // The previous install still works, so keep using it rather than show an error.
                    if (client.IsPatched(settings)) return true;
                    throw new InvalidOperationException("The " + client.Year + " game couldn't be downloaded (" +
                        e.Message + "). Check your internet connection and try again.", e);
                }
            return true;
        }

        /// <summary>Downloads, unpacks and assembles; then starts the game folder fresh so nothing stale joins it.</summary>
        private static async Task InstallAsync(LauncherSettings settings, ClientProfile client, Recipe recipe,
                                               string folder, Action<string> progress)
        {
            progress("Getting the " + client.Year + " game ready...");
            var original = await GetOriginalAsync(settings, recipe.Original, "the " + client.Year + " game", progress);
            // The classic set is optional. When present, only its "content" subfolder goes to the
            // patcher.
            var classicFiles = recipe.Classic2008 == null ? null
                : Path.Combine(await GetOriginalAsync(settings, recipe.Classic2008, "classic content", progress),
                    "content");

            var unpacked = new List<string>();
            foreach (var pack in recipe.Packs)
            {
                unpacked.Add(Unpacked(await GetPackAsync(settings, pack, progress), progress));
            }

            progress("Setting up the " + client.Year + " game...");
            // A brand new folder; the old one stays until everything is known to have worked.
            var fresh = folder + ".new";
            if (Directory.Exists(fresh)) Directory.Delete(fresh, true);
            // The first pack that contains the relative path wins, in recipe order. If no pack has
            // it, the path in the first pack is returned anyway, so later File.Exists checks see
            // it as absent. With an empty pack list, unpacked[0] throws
            // ArgumentOutOfRangeException, which isn't among the exceptions EnsureAsync catches.
            string FromPacks(string relative) =>
                unpacked.Select(u => Path.Combine(u, relative)).FirstOrDefault(p =>
                    File.Exists(p) || Directory.Exists(p)) ?? Path.Combine(unpacked[0], relative);
            ClientPatcher.Patch(client.Year, new ClientPatchInputs
            {
                Source = original,
                Output = fresh,
                RevivalDll = FromPacks("revival.dll"),
                WebFolder = FromPacks("web"),
                ExtraContent = FromPacks("content"),
                Content2010 = FromPacks("content-2010"),
                Classic2008Content = classicFiles
            }, line => Log(client.Year + ": " + line));
            var xp = FromPacks("revival-xp.dll");
            if (File.Exists(xp)) File.Copy(xp, Path.Combine(fresh, "revival-xp.dll"), true);
            var audio = FromPacks("telemosh.wav");
            if (File.Exists(audio)) File.Copy(audio, Path.Combine(fresh, "telemosh.wav"), true);
            // The marker is written only inside the new folder, before the swap, so the live
            // folder never holds an id for content it doesn't have.
            File.WriteAllText(Path.Combine(fresh, InstallMarker),
                "{\"id\":\"" + recipe.Id + "\"}");

            // Maps that come with the packs, if there are any.
            var maps = FromPacks("maps");
            // Pack maps are copied into the shared maps folder for this year, outside the client
            // folder, so they outlast client swaps.
            if (Directory.Exists(maps))
                ClientPatcher.CopyTree(maps, Path.Combine(Path.Combine(settings.Root, "maps"), client.Year));

            // The live folder is swapped in three steps: live goes to ".old", ".new" goes to live,
            // and ".old" is deleted. A locked game file makes the first move fail while the live
            // folder is still intact.
            var old = folder + ".old";
            if (Directory.Exists(old)) Directory.Delete(old, true);
            if (Directory.Exists(folder))
                try { Directory.Move(folder, old); }
                catch (IOException e)
                {
                    throw new InvalidOperationException("Close your " + client.Year +
                        " games so it can be updated.", e);
                }
            Directory.Move(fresh, folder);
            // The new install is already in place at this point, so failing to remove the old copy
            // is left for the next install's cleanup above.
            try { Directory.Delete(old, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* Next time */ }
            Log(client.Year + ": installed " + recipe.Id);
        }

        private static string InstalledId(string folder)
        {
            try
            {
                using (var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, InstallMarker))))
                    return json.RootElement.GetProperty("id").GetString();
            }
            catch (Exception e) when (e is IOException || e is JsonException ||
                e is KeyNotFoundException || e is InvalidOperationException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <returns>The website's recipe for the year, or null when the website refuses to give one.</returns>
        private static async Task<Recipe> FetchRecipeAsync(LauncherSettings settings, string year)
        {
            // Beta builds read recipes from a separate path, so the two channels can serve
            // different installs for the same year.
            var url = (LauncherSettings.IsBetaRelease ? "/downloads/beta/clients/" : "/downloads/clients/") + year + ".json";
            using (var http = NewClient(settings, TimeSpan.FromSeconds(30)))
            using (var response = await http.GetAsync(Absolute(settings, url)))
            {
                var status = (int)response.StatusCode;
                // Forbidden and Not Found mean the site has no recipe for this year or channel.
                // They give null rather than an exception, and other failures go through
                // EnsureSuccessStatusCode.
                if (status == 403 || status == 404) return null;
                response.EnsureSuccessStatusCode();
                using (var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                {
                    var root = json.RootElement;
                    // Only format 14 is understood. Any other value stops the install with an
                    // update message rather than misreading the fields.
                    if (root.GetProperty("patchVersion").GetInt32() != ClientPatcher.PatchVersion)
                        throw new InvalidOperationException(TooOld);
                    var packs = new List<Pack>();
                    foreach (var pack in root.GetProperty("packs").EnumerateArray())
                        packs.Add(new Pack(pack.GetProperty("url").GetString(), pack.GetProperty("sha256").GetString(),
                            pack.GetProperty("size").GetInt64()));
                    return new Recipe(root.GetProperty("id").GetString(), root.GetProperty("client").GetString(),
                        ReadOriginal(root.GetProperty("original")),
                        root.TryGetProperty("classic2008", out var classic) ? ReadOriginal(classic) : null, packs);
                }
            }
        }

        private static Original ReadOriginal(JsonElement element)
        {
            var files = new List<(string Relative, string Sha256, long Size)>();
            foreach (var file in element.GetProperty("files").EnumerateArray())
            {
                var fields = file.EnumerateArray().ToList();
                // Each file entry is a positional array of relative path, hex SHA-256 and size.
                // Entries with fewer than three items throw ArgumentOutOfRangeException.
                files.Add((fields[0].GetString(), fields[1].GetString(), fields[2].GetInt64()));
            }
            var sources = new List<FileSource>();
            foreach (var source in element.GetProperty("sources").EnumerateArray())
                sources.Add(new FileSource(source.GetProperty("url").GetString(), source.GetProperty("folder").GetString()));
            var name = element.GetProperty("name").GetString();
            // The name becomes a cache folder, so separators and ".." are refused to keep it
            // directly under "originals".
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
                throw new InvalidDataException("Bad original name.");
            return new Original(name, files, sources);
        }

        /// <summary>What an install needs, as the website describes it. read-only; null means it couldn't be had.</summary>
        private sealed class Recipe
        {
            public Recipe(string id, string client, Original original, Original classic2008, List<Pack> packs)
            {
                Id = id;
                Client = client;
                Original = original;
                Classic2008 = classic2008;
                Packs = packs;
            }
            public string Id { get; }
            public string Client { get; }
            public Original Original { get; }
            public Original Classic2008 { get; }
            public List<Pack> Packs { get; }
        }

        /// <summary>A set of original files, with the places it can be downloaded from</summary>
        private sealed class Original
        {
            public Original(string name, List<(string Relative, string Sha256, long Size)> files,
                            List<FileSource> sources)
            {
                Name = name;
                Files = files;
                Sources = sources;
            }
            public string Name { get; }
            public List<(string Relative, string Sha256, long Size)> Files { get; }
            public List<FileSource> Sources { get; }
        }

        /// <remarks>Whoever hosts a mirror isn't obliged to keep the same folder layout as us, so the folder it keeps these in is set per source too.</remarks>
        private sealed class FileSource
        {
            public FileSource(string url, string folder) { Url = url; Folder = folder; }
            public string Url { get; }
            public string Folder { get; }
        }

        /// <summary>A download of extra files, named after the last part of its address</summary>
        private sealed class Pack
        {
            public Pack(string url, string sha256, long size)
            {
                Url = url;
                Sha256 = sha256;
                Size = size;
            }
            public string Url { get; }
            public string Sha256 { get; }
            public long Size { get; }
            /// <summary>
            /// Everything after the last '/' becomes the cache file name. A query string would stay
            /// in the name.
            /// </summary>
            public string FileName => Url.Substring(Url.LastIndexOf('/') + 1);
        }

        /// <param name="progress">Called with plain words, and progress numbers so the launcher visibly does something</param>
        /// <returns>The folder of original files, checked against their recorded size and checksum</returns>
        private static async Task<string> GetOriginalAsync(LauncherSettings settings, Original original,
                                                           string what, Action<string> progress)
        {
            var verified = Path.Combine(Path.Combine(Cache, "originals"), original.Name);
            // A cached copy only counts while it's still complete.
            if (Directory.Exists(verified) && Verify(verified, original) == null) return verified;

            string failure = null;
            foreach (var source in original.Sources)
            {
                // Each source starts from an empty partial folder. Files left by a mirror that
                // failed can't then count toward the next one.
                var partial = verified + ".partial";
                var zip = verified + ".zip";
                try
                {
                    if (Directory.Exists(partial)) Directory.Delete(partial, true);
                    await DownloadAsync(settings, source.Url, zip, "Downloading " + what, progress);
                    // Only the listed files are taken from the archive.
                    using (var archive = ZipFile.OpenRead(zip))
                    {
                        var wanted = new Dictionary<string, (string Relative, string Sha256, long Size)>(StringComparer.Ordinal);
                        // Keys are the source's folder prefix plus the listed relative path,
                        // compared ordinally. So "files/" plus "bin/x.exe" only matches an entry
                        // named exactly "files/bin/x.exe" once backslashes become slashes. Entries
                        // that aren't listed are never written.
                        foreach (var file in original.Files) wanted[source.Folder + file.Relative] = file;
                        foreach (var entry in archive.Entries)
                            if (wanted.TryGetValue(entry.FullName.Replace('\\', '/'), out var file))
                            {
                                var destination = SafeJoin(partial, file.Relative);
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                entry.ExtractToFile(destination, true);
                            }
                    }

                    // Extraction alone proves nothing, because a listed file that was absent from
                    // the archive is simply not written. Verify catches both missing and altered
                    // files before the cache is replaced.
                    failure = Verify(partial, original);
                    if (failure != null) throw new InvalidDataException(failure);

                    if (Directory.Exists(verified)) Directory.Delete(verified, true);
                    Directory.Move(partial, verified);
                    return verified;
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException ||
                    e is TaskCanceledException || e is InvalidDataException)
                {
                    failure = source.Url + ": " + e.Message;
                    Log("original " + original.Name + ": " + failure);
                }
                finally
                {
                    // The archive isn't needed once it's unpacked, nor when it failed.
                    TryDelete(zip);
                }
            }
            // Only the last source's failure is reported. Earlier ones are in the log.
            throw new InvalidDataException("No copy of " + what + " could be downloaded and checked (" + failure + ").");
        }


        /// <returns>Null when all is present and correct, else the first thing that isn't</returns>
        private static string Verify(string folder, Original original)
        {
            foreach (var file in original.Files)
            {
                var path = SafeJoin(folder, file.Relative);
                if (!File.Exists(path)) return file.Relative + " is missing";
                if (new FileInfo(path).Length != file.Size || Bytes.Sha256Hex(File.ReadAllBytes(path)) != file.Sha256)
                    return file.Relative + " isn't the original file";
            }
            return null;
        }

        /// <returns>Where the pack lives, checked</returns>
        private static async Task<string> GetPackAsync(LauncherSettings settings, Pack pack, Action<string> progress)
        {
            // The name comes from the website, so it mustn't lead anywhere but the cache.
            if (pack.FileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Bad pack name.");
            var folder = Path.Combine(Cache, "packs");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, pack.FileName);
            // A cached pack is reused only when both its size and its checksum match, so the whole
            // file is read on each check.
            if (File.Exists(file) && new FileInfo(file).Length == pack.Size &&
                Bytes.Sha256Hex(File.ReadAllBytes(file)) == pack.Sha256) return file;

            var partial = file + ".partial";
            await DownloadAsync(settings, pack.Url, partial,
                string.Format("Downloading TalriVia files ({0:0.0} MB)", pack.Size / 1048576.0), progress);
            // Only the checksum is compared after a download. The size shown in the message comes
            // from the recipe.
            if (Bytes.Sha256Hex(File.ReadAllBytes(partial)) != pack.Sha256)
            {
                TryDelete(partial);
                throw new InvalidDataException(pack.FileName + " arrived damaged.");
            }
            // The old file is removed first because File.Move won't overwrite on this framework.
            TryDelete(file);
            File.Move(partial, file);

            // Other versions of this pack (same name up to the last '-', same length) are no longer needed.
            var prefix = pack.FileName.Substring(0, pack.FileName.LastIndexOf('-') + 1);
            // The cleanup matches on the part of the name up to and including the last '-', and
            // also on the same total length. For "base-0012.zip", "base-0011.zip" is deleted, but
            // "base-extra-0012.zip" is kept because its length differs. A name without a '-' gives
            // an empty prefix, so every .zip of the same length in the cache is a candidate.
            foreach (var stale in Directory.GetFiles(folder, prefix + "*.zip"))
                if (!string.Equals(stale, file, StringComparison.OrdinalIgnoreCase) &&
                    System.IO.Path.GetFileName(stale).Length == pack.FileName.Length)
                    TryDelete(stale);
            return file;
        }

        /// <returns>The folder the pack extracts to. Kept; unpacking isn't worth doing twice.</returns>
        private static string Unpacked(string archive, Action<string> progress)
        {
            var folder = Path.Combine(Cache, "unpacked");
            var name = Path.GetFileNameWithoutExtension(archive);
            var result = Path.Combine(folder, name);
            // The ".complete" marker is written last inside the work folder. A folder without it
            // is treated as an interrupted unpack and redone.
            if (File.Exists(Path.Combine(result, ".complete"))) return result;

            progress("Unpacking TalriVia files...");
            var work = result + ".partial";
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Extract(archive, work);
            File.WriteAllText(Path.Combine(work, ".complete"), "");
            if (Directory.Exists(result)) Directory.Delete(result, true);
            Directory.Move(work, result);
            // Other unpacked versions of the same pack go.
            var prefix = name.Substring(0, name.LastIndexOf('-') + 1);
            // This is the same rule as for the downloaded packs, applied to the unpacked folders.
            // A folder that can't be deleted is left for a later install to retry.
            foreach (var stale in Directory.GetDirectories(folder, prefix + "*"))
                if (!string.Equals(stale, result, StringComparison.OrdinalIgnoreCase) &&
                    System.IO.Path.GetFileName(stale).Length == name.Length)
                    try { Directory.Delete(stale, true); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* Locked */ }
            return result;
        }

        /// <remarks>A pack's names are relative and slashed; never outside the folder, whatever they claim</remarks>
        private static void Extract(string archive, string destination)
        {
            using (var zip = ZipFile.OpenRead(archive))
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName.Replace('\\', '/');
                    // Entries ending in '/' are directory records. Their folders come into being
                    // through CreateDirectory when their files are written.
                    if (name.EndsWith("/")) continue;
                    var path = SafeJoin(destination, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, true);
                }
        }

        /// <remarks>Joins a relative path to the folder, refusing anything that would land outside it</remarks>
        private static string SafeJoin(string folder, string relative)
        {
            // A drive letter or a leading slash would make Path.Combine drop the folder
            // altogether, so these are refused before any joining.
            if (relative.Contains(":") || relative.StartsWith("/"))
                throw new InvalidDataException("Bad file name " + relative);
            // The trailing backslash makes the prefix test below compare whole folder names, so a
            // sibling such as "cache2" never passes for "cache"; it goes through Path.GetFullPath
            // like the entry, so both take the same form. Path.GetFullPath also collapses
            // any ".." in the entry, so an entry that climbs out of the folder fails the test.
            var root = Path.GetFullPath(folder.TrimEnd('\\') + "\\");
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', '\\')));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Bad file name " + relative);
            return full;
        }

        private static Uri Absolute(LauncherSettings settings, string url) =>
            url.StartsWith("/") ? new Uri(SiteClient.Base(settings), url) : new Uri(url);

        /// <remarks>Only sent to the website itself; hosts elsewhere are checked by bytes, not who's asking</remarks>
        private static HttpClient NewClient(LauncherSettings settings, TimeSpan timeout)
        {
            var client = new HttpClient { Timeout = timeout };
            // SiteToken must not be null here, because Length is read directly.
            if (settings.SiteToken.Length > 0)
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + settings.SiteToken);
            // A host key from the environment, if one is set; removed again for downloads from other hosts.
            var hostKey = System.Environment.GetEnvironmentVariable("WELMEVO_HOST_KEY");
            // Keys shorter than 16 characters are not sent.
            if (hostKey != null && hostKey.Length >= 16)
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-WelmeVo-Host-Key", hostKey);
            return client;
        }

        private static async Task DownloadAsync(LauncherSettings settings, string url, string path,
                                                string what, Action<string> progress)
        {
            var absolute = Absolute(settings, url);
            using (var http = NewClient(settings, TimeSpan.FromMinutes(30)))
            {
                // The site token and host key are dropped for any host other than the site's base
                // host. Mirrors and packs on other hosts are trusted only through their checksums.
                if (!absolute.Host.Equals(SiteClient.Base(settings).Host, StringComparison.OrdinalIgnoreCase))
                {
                    http.DefaultRequestHeaders.Remove("Authorization");
                    http.DefaultRequestHeaders.Remove("X-WelmeVo-Host-Key");
                }
                using (var response = await http.GetAsync(absolute, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        // 81920 bytes stays below the 85,000-byte threshold at which .NET puts
                        // arrays on the large object heap.
                        var buffer = new byte[81920];
                        long done = 0;
                        int shown = -1, read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read);
                            done += read;
                            // With a known length this is a percentage, for example 50 MiB done of
                            // 200 MiB gives 25. Without one it counts whole MiB (done >> 20), so
                            // 3,145,728 bytes gives 3. Progress is reported only when the number
                            // changes, not for every 80 KB buffer.
                            var percent = total.HasValue && total.Value > 0 ? (int)(done * 100 / total.Value) : (int)(done >> 20);
                            if (percent != shown)
                            {
                                shown = percent;
                                progress(total.HasValue && total.Value > 0
                                    ? string.Format("{0}... {1}%", what, percent)
                                    : string.Format("{0}... {1} MB", what, percent));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Failures to delete are ignored, so a leftover file is overwritten or removed on a later
        /// run.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* Next time */ }
        }

        /// <summary>Keeps a line of what went on in the install log. Never raises.</summary>
        public static void LogProgress(string line)
        {
            // Of the percentages, only every tenth goes in the log.
            if (line.EndsWith("%") && !line.EndsWith("0%")) return;
            Log(line);
        }

        private static void Log(string line)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RobloxRevival");
                // Logging is wrapped so that a full or locked disk never interrupts an install.
                // Only IO and access errors are swallowed.
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "client-install.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, line, Environment.NewLine));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { /* optional */ }
        }
    }
}
