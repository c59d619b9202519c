/*
 * Downloads an update for the launcher, checks it and copies it over an installed folder.
 * LatestAsync reads the update details and ParseRelease checks them. DownloadAsync uses a smaller
 * patch when SelectPatch finds one that fits the installed launcher, and otherwise the full
 * archive; FetchArchive checks the file's size and SHA-256 and Extract unpacks it. Install copies
 * the staged files over the target, keeps backups to roll back with, and updates the registry
 * version. The staged path from DownloadAsync feeds Install and then Cleanup, and Cleanup must run
 * last because it deletes the per-update folder that holds Install's backups. Progress runs 0–85
 * for download, 85 for checking, 88 for unpacking, 90–99 for install and 100 when done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace SelbeTo;

/// <summary>
/// Downloads and installs TalriVia updates safely.
///
/// The update goes into a staging folder first. If copying it in fails, the old version
/// is left in place, with a short log at %LOCALAPPDATA%\RobloxRevival\update.log.
/// </summary>
internal static class Updater
{
    public const string DefaultSite = "https://launcher-site.example";
    /// <summary>
    /// Every download and API request is built as this base plus a site-relative path, so the
    /// server can never redirect the updater to a different host through the update details.
    /// WELMEVO_UPDATE_SITE, when set, replaces DefaultSite (a local site for testing).
    /// </summary>
    public static string Site
    {
        get
        {
            // An empty or unset variable falls back to DefaultSite. Trailing slashes are trimmed
            // so that joining with paths that start with "/" never gives "//".
            string site = Environment.GetEnvironmentVariable("WELMEVO_UPDATE_SITE");
            return (string.IsNullOrEmpty(site) ? DefaultSite : site).TrimEnd('/');
        }
    }
    public const string SelfName = "TalriVia Updater.exe";
    public const string LauncherName = "TalriVia.exe";
    public const string OldLauncherName = "WelmeVo.exe";
    /// <summary>
    /// This is the per-user uninstall entry under HKEY_CURRENT_USER. It is read for the installed
    /// version and written after a successful install.
    /// </summary>
    private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WelmeVo";
    /// <summary>
    /// A 64-character hexadecimal string, the length of a SHA-256 digest in hex.
    /// </summary>
    private const string HexHash = "^[A-Fa-f0-9]{64}$";
    /// <summary>
    /// This is the upper size bound, about 600 MB, for both patch and full archives. ParseRelease
    /// rejects anything larger and FetchArchive trusts the checked size.
    /// </summary>
    private const long MaxArchiveSize = 600000000L;

    /// <summary>
    /// Patches defaults to null, and SelectPatch treats null as no patches.
    /// </summary>
    public sealed record Release(string Version, string Url, string Sha256, long Size, Patch[] Patches = null);

    /// <summary>
    /// BaseExeSha256 is the expected hash of the currently installed launcher executable. A patch
    /// only applies on top of that exact file.
    /// </summary>
    public sealed record Patch(string From, string Version, string Url, string Sha256, long Size, string BaseExeSha256);

    /// <summary>
    /// Prefers the new launcher name. If it is missing, this returns the old name's path without
    /// checking that it exists, so callers still test File.Exists.
    /// </summary>
    public static string Launcher(string folder)
    {
        if (!File.Exists(Path.Combine(folder, LauncherName)))
        {
            return Path.Combine(folder, OldLauncherName);
        }
        return Path.Combine(folder, LauncherName);
    }

    /// <summary>
    /// The beta channel is on only when the variable is exactly "beta", case-sensitive.
    /// </summary>
    private static bool Beta => Environment.GetEnvironmentVariable("WELMEVO_UPDATE_CHANNEL") == "beta";

    /// <summary>
    /// The channel decides the path prefix that every accepted download URL must start with.
    /// </summary>
    private static string Prefix => Beta ? "/downloads/beta" : "/downloads";

    private static HttpClient NewClient()
    {
        // The long timeout allows for large archive downloads over slow links.
        HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("WelmeVo-Updater/1.0");
        if (Beta)
        {
            // A bearer token is sent only on the beta channel, and only when the variable is
            // non-empty.
            string token = Environment.GetEnvironmentVariable("WELMEVO_UPDATE_TOKEN");
            if (!string.IsNullOrEmpty(token))
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
            }
        }
        return client;
    }

    public static void Log(string line)
    {
        try
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "update.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A simple size cap: once the log passes about 200 KB it is deleted and started fresh
            // rather than rotated.
            if (File.Exists(path) && new FileInfo(path).Length > 200000L)
            {
                File.Delete(path);
            }
            File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} updater: {1}{2}", DateTime.Now, line, Environment.NewLine));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    public static async Task<Release> LatestAsync(CancellationToken cancel)
    {
        using (HttpClient client = NewClient())
        {
            // The beta query parameter is added only on the beta channel. The reply is passed
            // whole to ParseRelease.
            HttpResponseMessage response = await client.GetAsync(Site + "/api/launcher/update" + (Beta ? "?channel=beta" : ""), cancel);
            return ParseRelease(await response.EnsureSuccess().Content.ReadAsStringAsync());
        }
    }

    public static Release ParseRelease(string json)
    {
        // Text reads the first string value for a key anywhere in the JSON, using a regular
        // expression rather than a JSON parser.
        string Text(string name) => Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;

        // A missing or non-numeric size leaves size at 0, which the checks below reject.
        long.TryParse(Regex.Match(json, "\"size\"\\s*:\\s*(\\d+)").Groups[1].Value, out long size);
        List<Patch> patches = new List<Patch>();
        // Patch entries are found as flat objects with no nested braces that contain a "from" key.
        // Each one is parsed on its own text.
        foreach (Match item in Regex.Matches(json, "\\{[^{}]*\"from\"[^{}]*\\}"))
        {
            string Field(string name) => Regex.Match(item.Value, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;

            long.TryParse(Regex.Match(item.Value, "\"size\"\\s*:\\s*(\\d+)").Groups[1].Value, out long patchSize);
            Patch patch = new Patch(Field("from"), Field("version"), Field("url"), Field("sha256"), patchSize, Field("baseExeSha256"));
            // A patch that fails any check is dropped silently and does not fail the release. For
            // example, a URL outside Prefix + "/patches/" or a size of 0 drops it.
            if (Version.TryParse(patch.From, out _)
                && Version.TryParse(patch.Version, out _)
                && Regex.IsMatch(patch.Url, "^" + Regex.Escape(Prefix) + "/patches/WelmeVo-[0-9.]+-to-[0-9.]+\\.patch\\.zip$")
                && Regex.IsMatch(patch.Sha256, HexHash)
                && Regex.IsMatch(patch.BaseExeSha256, HexHash)
                && patch.Size > 0
                && patch.Size < MaxArchiveSize)
            {
                patches.Add(patch);
            }
        }

        // Text may match a key in a patch object if it appears earlier in the JSON. The checks
        // below apply to whatever value was read.
        Release release = new Release(Text("version"), Text("url"), Text("sha256"), size, patches.ToArray());
        // The full release URL must equal exactly Prefix + "/WelmeVo.zip", so the channel decides
        // the only allowed file.
        if (!Version.TryParse(release.Version, out _)
            || release.Url != Prefix + "/WelmeVo.zip"
            || release.Sha256.Length != 64
            || release.Size < 1
            || release.Size > MaxArchiveSize)
        {
            throw new InvalidDataException("The website sent unexpected update details.");
        }
        return release;
    }

    public static Version InstalledVersion(string given)
    {
        // A parseable version passed in by the caller wins over the registry.
        if (Version.TryParse(given, out Version parsed))
        {
            return parsed;
        }
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            // If the key or value is missing or unparseable, this returns null, which later makes
            // SelectPatch skip patching.
            return Version.TryParse(key?.GetValue("DisplayVersion") as string, out Version installed) ? installed : null;
        }
    }

    public static async Task<string> DownloadAsync(Release release, string target, Version current, IProgress<(string, int)> progress, CancellationToken cancel)
    {
        // Each update gets its own folder under a new GUID, so parallel or leftover runs never
        // share files. Cleanup later deletes this whole folder.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string archive = Path.Combine(folder, "update.zip");

        // If no patch fits, this is null and the full release is downloaded.
        Patch patch = SelectPatch(release, target, current);
        if (patch != null)
        {
            try
            {
                await FetchArchive(patch.Url, patch.Version, patch.Size, patch.Sha256, archive, "Downloading changed files", progress, cancel);
                progress.Report(("Unpacking changed files...", 88));
                string changed = Path.Combine(folder, "files");
                Extract(archive, changed, cancel);
                // A patch must contain the launcher under its new name. Otherwise it is treated as
                // invalid and the full release is used.
                if (!File.Exists(Path.Combine(changed, LauncherName)))
                {
                    throw new InvalidDataException("The patch has no launcher.");
                }
                File.Delete(archive);
                return changed;
            }
            catch (Exception e) when (e is IOException || e is HttpRequestException || e is InvalidDataException)
            {
                // Only IO, HTTP and data errors fall back to the full release. Cancellation and
                // other errors propagate.
                Log("Changed-file update unavailable; retrying full release: " + e.Message);
                if (File.Exists(archive))
                {
                    // FetchArchive opens the archive with FileMode.CreateNew, so the full download
                    // would fail if this file were left behind.
                    File.Delete(archive);
                }
                string partial = Path.Combine(folder, "files");
                if (Directory.Exists(partial))
                {
                    Directory.Delete(partial, true);
                }
            }
        }

        await FetchArchive(release.Url, release.Version, release.Size, release.Sha256, archive, "Downloading TalriVia", progress, cancel);
        progress.Report(("Unpacking...", 88));
        string staged = Path.Combine(folder, "files");
        Extract(archive, staged, cancel);
        File.Delete(archive);
        // A full release may contain the launcher under either name.
        if (!File.Exists(Path.Combine(staged, LauncherName)) && !File.Exists(Path.Combine(staged, OldLauncherName)))
        {
            throw new InvalidDataException("The update has no launcher in it.");
        }
        return staged;
    }

    /// <summary>
    /// Matches a patch only when the installed version is known, an installed launcher exists, the
    /// patch targets this release and starts from exactly the current version, and it is smaller
    /// than the full archive. The hash of the installed launcher file must also match
    /// BaseExeSha256. Version equality is exact, so a From of "1.2" does not match a current
    /// version of "1.2.0".
    /// </summary>
    public static Patch SelectPatch(Release release, string target, Version current)
    {
        if (current == null)
        {
            return null;
        }
        string launcher = Launcher(target);
        if (!File.Exists(launcher))
        {
            return null;
        }
        foreach (Patch patch in release.Patches ?? new Patch[0])
        {
            if (patch.Version == release.Version
                && Version.TryParse(patch.From, out Version from)
                && from == current
                && patch.Size < release.Size
                && Regex.IsMatch(patch.BaseExeSha256, HexHash))
            {
                // The launcher is hashed again for each candidate. The first patch whose base hash
                // matches is returned.
                using (FileStream file = File.OpenRead(launcher))
                using (SHA256 sha = SHA256.Create())
                {
                    if (string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), patch.BaseExeSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        return patch;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The URL is always site-relative and prefixed with Site. The version query value is escaped.
    /// Headers-only completion lets the body stream to disk instead of being buffered in memory.
    /// </summary>
    private static async Task FetchArchive(string url, string version, long size, string hash, string archive, string label, IProgress<(string, int)> progress, CancellationToken cancel)
    {
        progress.Report((label + " " + version + "...", 0));
        using (HttpClient client = NewClient())
        using (HttpResponseMessage response = await client.GetAsync(Site + url + "?v=" + Uri.EscapeDataString(version), HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            response.EnsureSuccess();
            using (Stream input = await response.Content.ReadAsStreamAsync())
            using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, true))
            {
                // A 1 MiB buffer, the same unit used for the MB figures in the progress text.
                byte[] buffer = new byte[1048576];
                long received = 0L;
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
                {
                    received += read;
                    // Oversized bodies are stopped while reading, before anything past the
                    // expected size is written.
                    if (received > size)
                    {
                        throw new InvalidDataException("The download is bigger than expected.");
                    }
                    await output.WriteAsync(buffer, 0, read, cancel);
                    // The download takes 0–85 percent. For example, 300 MB received of 600 MB
                    // reports 300 × 85 / 600 = 42. Because received never exceeds size and
                    // ParseRelease ensured size is at least 1, the value stays within 0–85 with no
                    // division by zero.
                    progress.Report((string.Format("{0} {1}... {2} of {3} MB", label, version, received / 1048576L, size / 1048576L), (int)(received * 85L / size)));
                }
                // A stream that ends short of the declared size is rejected before hashing.
                if (received != size)
                {
                    throw new InvalidDataException("The download stopped early. Please try again.");
                }
            }
        }

        progress.Report(("Checking the download...", 85));
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(archive))
        {
            // The hex digest is compared case-insensitively with the hash from the update details.
            if (!string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""), hash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The download was damaged. Please try again.");
            }
        }
    }

    /// <summary>
    /// Every entry's first path segment is dropped, so the archive is expected to hold one
    /// top-level folder. For example, "pkg/bin/a.dll" is written to destination\bin\a.dll, and
    /// root-level entries such as "readme.txt" are skipped.
    /// </summary>
    private static void Extract(string archive, string destination, CancellationToken cancel)
    {
        // The destination is made absolute so the containment check below compares full paths.
        destination = Path.GetFullPath(destination);
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            // This compares the total of the declared uncompressed sizes against 3 GB before
            // anything is written.
            if (zip.Entries.Sum(e => e.Length) > 3000000000L)
            {
                throw new InvalidDataException("The update is too big.");
            }
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                // Backslashes are treated as separators too, so entries written with either style
                // are stripped the same way.
                string name = entry.FullName.Replace('\\', '/');
                int slash = name.IndexOf('/');
                if (slash < 0)
                {
                    continue;
                }
                string relative = name.Substring(slash + 1);
                if (relative.Length == 0)
                {
                    continue;
                }
                // Names with a colon, such as drive letters or alternate data streams, are
                // rejected before the path is built.
                if (relative.Contains(":"))
                {
                    throw new InvalidDataException("The update has a bad file name in it.");
                }
                string path = Path.GetFullPath(Path.Combine(destination, relative));
                // The resolved path must lie inside destination. Entries such as "pkg/../../x"
                // resolve outside it and throw. The added separator keeps a sibling folder like
                // "files2" from passing as a prefix match.
                if (!path.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The update has a bad file name in it.");
                }
                // Directory entries end with "/" after normalisation and are only created.
                if (name.EndsWith("/"))
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Existing files are overwritten, so an entry that appears twice ends with the
                    // last copy.
                    entry.ExtractToFile(path, true);
                }
            }
        }
    }

    /// <summary>
    /// Lists processes, other than this one, whose main executable lies under folder, for example
    /// to warn before installing. folder should have no trailing separator.
    /// </summary>
    public static List<string> RunningFrom(string folder)
    {
        List<string> names = new List<string>();
        int self = Process.GetCurrentProcess().Id;
        foreach (Process process in Process.GetProcesses())
        {
            try
            {
                if (process.Id != self
                    && process.MainModule?.FileName?.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) == true)
                {
                    names.Add(process.ProcessName);
                }
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        return names;
    }

    public static void Install(string staged, string target, string version, IProgress<(string, int)> progress)
    {
        // Backups go in a sibling of staged inside the per-update folder, so Cleanup removes them
        // too.
        string backup = Path.Combine(Path.GetDirectoryName(staged), "backup");
        string[] files = Directory.GetFiles(staged, "*", SearchOption.AllDirectories);
        List<(string Installed, string Saved)> replaced = new List<(string Installed, string Saved)>();
        try
        {
            for (int i = 0; i < files.Length; i++)
            {
                // This assumes staged has no trailing separator. The relative path keeps its
                // subfolders, for example "bin\a.dll".
                string relative = files[i].Substring(staged.Length + 1);
                string destination = Path.Combine(target, relative);
                // The updater's own file is not replaced in place. A copy that differs is left
                // beside it with a ".new" extension, and nothing is recorded for rollback.
                if (relative.Equals(SelfName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!SameFile(files[i], destination))
                    {
                        File.Copy(files[i], destination + ".new", true);
                    }
                    continue;
                }

                string saved = null;
                // Only existing files are backed up. A saved value of null marks a file that is
                // new to this install, and rollback deletes it.
                if (File.Exists(destination))
                {
                    saved = Path.Combine(backup, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved));
                    File.Copy(destination, saved, true);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // Copying to a temporary name first means the old file is deleted only after the
                // new bytes are fully on disk beside it.
                string temporary = destination + ".updating";
                File.Copy(files[i], temporary, true);
                try
                {
                    // A file is recorded before the old one is deleted, so rollback puts the old
                    // one back even when the move below fails.
                    replaced.Add((destination, saved));
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                    File.Move(temporary, destination);
                }
                finally
                {
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
                // Progress is reported every 25 files starting at file 0 and spans 90–99. For
                // example, file 50 of 100 gives 90 + 50 × 9 / 100 = 94.
                if (i % 25 == 0)
                {
                    progress.Report(("Installing...", 90 + i * 9 / Math.Max(1, files.Length)));
                }
            }
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Log("Install failed, restoring the old version: " + e.Message);
            // Rollback goes newest first. Each failed restore is logged and the rest still run.
            foreach ((string installed, string saved) in Enumerable.Reverse(replaced))
            {
                try
                {
                    if (saved != null)
                    {
                        File.Copy(saved, installed, true);
                    }
                    else
                    {
                        File.Delete(installed);
                    }
                }
                catch (Exception)
                {
                    Log("Couldn't restore " + installed);
                }
            }
            // The original error is kept as the inner exception. The registry version is not
            // changed on this path.
            throw new IOException("The update couldn't be copied in, so your previous version was kept. Close TalriVia and its games and try again.", e);
        }

        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKey, true))
        {
            // The registry version is updated only when the uninstall entry's InstallLocation is
            // this same target folder, compared case-insensitively.
            if (key != null && string.Equals(key.GetValue("InstallLocation") as string, target, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue("DisplayVersion", version);
            }
        }
        progress.Report(("Done!", 100));
    }

    private static bool SameFile(string source, string existing)
    {
        // Comparing lengths first avoids hashing both files when they obviously differ.
        if (!File.Exists(existing) || new FileInfo(source).Length != new FileInfo(existing).Length)
        {
            return false;
        }
        using (SHA256 sha = SHA256.Create())
        using (FileStream first = File.OpenRead(source))
        using (FileStream second = File.OpenRead(existing))
        {
            return sha.ComputeHash(first).SequenceEqual(sha.ComputeHash(second));
        }
    }

    public static void Cleanup(string staged)
    {
        try
        {
            // Deletes the whole per-update folder, including the staged files and backups.
            // Failures are ignored, so leftovers may remain.
            Directory.Delete(Path.GetDirectoryName(staged), true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }
}
