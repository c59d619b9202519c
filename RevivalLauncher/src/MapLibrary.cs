/*
 * Locates place files in a maps folder, unpacks bz2-compressed places into a temp cache, and
 * renders place previews by launching a hidden client and polling for the capture it writes. It
 * also adjusts launches on older Windows by swapping in an XP-specific DLL and routing site
 * traffic through a loopback relay. RenderAsync calls MapLibrary.Prepare to turn a map into a
 * plain .rbxl path before launching. SiteRelay keeps one listener per site origin, and its
 * registry and process list are shared through one lock.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.BZip2;

namespace RevivalLauncher;

// Place descriptions, Roblox-compatible bz2 files and filename-based search.
public static class MapLibrary {
    /// <summary>
    /// Matching ignores case, so "Town.RBXL.BZ2" counts as a map. A plain ".bz2" or any other
    /// extension does not.
    /// </summary>
    public static bool IsMap(string path) =>
        path.EndsWith(".rbxl", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".rbxl.bz2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first matching suffix is stripped, and the longer ".rbxl.bz2" is tried first so
    /// "town.rbxl.bz2" gives "town" rather than "town.rbxl". A name with neither suffix comes back
    /// whole, extension included.
    /// </summary>
    public static string DisplayName(string path) {
        string name = Path.GetFileName(path);
        foreach (string suffix in new[] { ".rbxl.bz2", ".rbxl" })
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return name.Substring(0, name.Length - suffix.Length);
        return name;
    }

    /// <summary>
    /// Walks every subfolder and returns the first map whose display name matches, ignoring case.
    /// If "a/town.rbxl" and "b/town.rbxl.bz2" both exist, enumeration order decides which is
    /// returned. A missing folder or no match gives null.
    /// </summary>
    public static string FindByName(string mapsFolder, string name) {
        if (!Directory.Exists(mapsFolder)) return null;
        return Directory.EnumerateFiles(
            mapsFolder, "*", SearchOption.AllDirectories).FirstOrDefault(
            f => IsMap(f) && string.Equals(
                DisplayName(f), name, StringComparison.OrdinalIgnoreCase));
    }

    // The project description sits next to the file with a `_desc` suffix.
    public static string Description(string path) {
        // For "maps/town.rbxl.bz2" the sidecar is "maps/town_desc.txt", so compressed and plain
        // copies of one place share a description. A missing sidecar yields an empty string, not
        // null.
        string sidecar = Path.Combine(
            Path.GetDirectoryName(path)!, DisplayName(path) + "_desc.txt");
        return File.Exists(sidecar) ? File.ReadAllText(sidecar).Trim() : "";
    }

    public static string Prepare(string path) {
        // Any path not ending in ".bz2" is returned unchanged, so a plain .rbxl is used where it
        // lies.
        if (!path.EndsWith(".bz2", StringComparison.OrdinalIgnoreCase)) return path;

        string folder = Path.Combine(Path.GetTempPath(), "LegacyBLOX", "maps");
        Directory.CreateDirectory(folder);
        // The cache is keyed by display name alone, so same-named archives in different subfolders
        // extract to the same file.
        string extracted = Path.Combine(folder, DisplayName(path) + ".rbxl");
        // Extraction happens only when no copy exists or the archive is newer than the copy. An
        // unchanged archive reuses the earlier result.
        if (!File.Exists(extracted) ||
            File.GetLastWriteTimeUtc(extracted) < File.GetLastWriteTimeUtc(path)) {
            using FileStream input = File.OpenRead(path), output = File.Create(extracted);
            // isStreamOwner false leaves both streams to the using declaration, which closes them
            // once the copy is written. A failed copy is deleted, so the next call extracts again.
            try { BZip2.Decompress(input, output, isStreamOwner: false); }
            catch { output.Dispose(); File.Delete(extracted); throw; }
        }
        return extracted;
    }

    public static string Import(string mapsFolder, string file) {
        Directory.CreateDirectory(mapsFolder);
        // The copy lands at the top of the maps folder and replaces any file of the same name,
        // whatever subfolder the source came from.
        string destination = Path.Combine(mapsFolder, Path.GetFileName(file));
        File.Copy(file, destination, overwrite: true);
        // Carry the project description along with the place so the library
        // keeps showing it.
        string sidecar = Path.Combine(
            Path.GetDirectoryName(file)!, DisplayName(file) + "_desc.txt");
        // The sidecar keeps its own name, "<display name>_desc.txt", so Description finds it
        // beside the copied place.
        if (File.Exists(sidecar))
            File.Copy(sidecar, Path.Combine(
                mapsFolder, Path.GetFileName(sidecar)), overwrite: true);
        return destination;
    }
}

// Compatibility helpers for old Windows versions.
internal static class OldWindows {
    /// <summary>
    /// Windows XP reports major version 5, so this is true for XP and anything older.
    /// </summary>
    public static bool IsXP =>
        Environment.OSVersion.Version.Major <= 5;

    /// <summary>
    /// Version 6.1 is Windows 7, so the relay is used on Vista and earlier.
    /// </summary>
    public static bool NeedsSiteRelay =>
        Environment.OSVersion.Version < new Version(6, 1);

    /// <summary>
    /// Serialises the compare-and-write below so two launches from this process never write the DLL
    /// at the same time.
    /// </summary>
    private static readonly object swapping = new object();

    /// <summary>
    /// On XP, overwrites revival.dll with the contents of revival-xp.dll. It does nothing on later
    /// systems and throws if the XP copy is absent.
    /// </summary>
    public static void UseCompatibleDll(string clientFolder) {
        if (!IsXP) return;
        string xpDll = Path.Combine(clientFolder, "revival-xp.dll");
        string wanted = Path.Combine(clientFolder, "revival.dll");
        if (!File.Exists(xpDll))
            throw new InvalidOperationException(
                "This client has no Windows XP version. Please update TalriVia.");
        lock (swapping) {
            // Only copy when the two differ.
            byte[] wantedBytes = File.ReadAllBytes(xpDll);
            // Skipping identical bytes avoids rewriting a DLL that is already the XP build. A
            // rewrite while a running game holds the file open fails with IOException, which the
            // catch turns into a message.
            if (File.Exists(wanted) && File.ReadAllBytes(wanted).SequenceEqual(wantedBytes)) return;
            try {
                File.WriteAllBytes(wanted, wantedBytes);
            } catch (IOException e) {
                throw new InvalidOperationException(
                    "Close your other TalriVia games and try again.", e);
            }
        }
    }


    // What a client actually requests: the relay's own address where the
    // relay is needed, the real site where it is not.
    public static string SiteForGames(string site) =>
        NeedsSiteRelay ? SiteRelay.Start(site) : site;

    /// <summary>
    /// Returns the same process so a launch call can be wrapped inline.
    /// </summary>
    public static Process Track(Process game) {
        if (NeedsSiteRelay) SiteRelay.Track(game);
        return game;
    }
}

// A loopback-only HTTP relay.
internal static partial class SiteRelay {
    /// <summary>
    /// Guards both the origin registry and the game list.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Maps a site origin to the loopback address of its relay.
    /// </summary>
    private static readonly Dictionary<string, string> started =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Process> games = new();
    private static readonly HttpClient http = new() {
        Timeout = TimeSpan.FromSeconds(60),
    };
    private const int MaxRequest = 32 * 1024 * 1024;
    private static readonly HashSet<string> Forwarded = new(
        StringComparer.OrdinalIgnoreCase) {
        "Authorization", "X-LegacyBLOX-Host-Key", "Accept",
    };

    public static string Start(string site) {
        // Only scheme, host and port are kept, so different paths on one site share a single
        // relay.
        string origin = new Uri(site).GetLeftPart(UriPartial.Authority);
        TcpListener listener;
        lock (gate) {
            if (started.TryGetValue(origin, out string existing)) return existing;
            // Port zero lets the system choose a free loopback port.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The lookup, start and registration all happen under the lock, so concurrent callers
            // for one origin get a single relay.
            existing = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            // A background thread does not keep the launcher process alive on exit.
            new Thread(() => Accept(listener, origin)) {
                IsBackground = true, Name = "Site relay",
            }.Start();
            started[origin] = existing;
            return existing;
        }
    }

    public static void Track(Process game) {
        lock (gate) games.Add(game);
    }

    /// <summary>
    /// Each connection goes to a pool thread so a slow request never blocks accepting. A
    /// SocketException is retried; disposal of the listener ends the loop.
    /// </summary>
    private static void Accept(TcpListener listener, string origin) {
        while (true) {
            TcpClient client;
            try {
                client = listener.AcceptTcpClient();
            } catch (SocketException) {
                continue;
            } catch (ObjectDisposedException) {
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Serve(client, origin));
        }
    }

    /// <summary>
    /// Any status other than 200 gets the reason phrase "Status". Content-Length always reflects
    /// the body, so a HEAD reply reports the size of the body it leaves out.
    /// </summary>
    private static void Answer(Stream stream, int status, string contentType, byte[] body, bool headOnly) {
        string header =
            $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Status")}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Connection: close\r\n\r\n";
        byte[] headerBytes = Encoding.ASCII.GetBytes(header);
        stream.Write(headerBytes, 0, headerBytes.Length);
        if (!headOnly) stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    /// <summary>
    /// Returns where the first CR LF CR LF sequence starts within the first length bytes, or -1.
    /// The body therefore begins at the result plus four. The i + 3 &lt; length bound keeps all
    /// four reads in range.
    /// </summary>
    private static int HeaderEnd(byte[] data, int length) {
        for (int i = 0; i + 3 < length; i++)
            if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
                return i;
        return -1;
    }

}

// Renders a preview image of a place by launching a patched client that
// writes a capture of the loaded map.
public static partial class PlaceRenderer {
    /// <summary>
    /// Returns true only once a scaled capture has been saved to output. It returns false at once
    /// if no available client matches the year, that client is unpatched, or the map is missing.
    /// </summary>
    public static async Task<bool> RenderAsync(string map, string output, string year = "2008", LauncherSettings settings = null) {
        settings ??= LauncherSettings.Load();
        ClientProfile client = ClientProfile.All.FirstOrDefault(c => c.Year == year && c.Available);
        if (client == null || !client.IsPatched(settings) || !File.Exists(map)) return false;

        // Port zero finds a free port for every run.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int reportPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A GUID name keeps concurrent renders from sharing one capture file.
        string scene = Path.Combine(Path.GetTempPath(),
            $"legacyblox-place-{Guid.NewGuid():N}.png");
        string prepared = Path.GetFullPath(MapLibrary.Prepare(map));
        // The tuple's first three items fill the FOCUS keys and the fourth fills DISTANCE. They
        // are formatted invariantly so a comma-decimal locale still writes points.
        var camera = CameraFor(prepared);
        string script = Revival.Content.LuaScript.Render(year, "place_render",
            new Dictionary<string, string> {
                ["CAPTUREPORT"] = Revival.Content.LuaScript.Int(reportPort, 1, 65535),
                ["FOCUSX"] = camera.Item1.ToString(CultureInfo.InvariantCulture),
                ["FOCUSY"] = camera.Item2.ToString(CultureInfo.InvariantCulture),
                ["FOCUSZ"] = camera.Item3.ToString(CultureInfo.InvariantCulture),
                ["DISTANCE"] = camera.Item4.ToString(CultureInfo.InvariantCulture) });

        try {
            using Process game = client.Launch(settings, "http://localhost:53600", script,
                prepared, ProcessWindowStyle.Hidden,
                new Dictionary<string, string> {
                    ["LEGACYBLOX_RENDER"] = scene,
                    ["LEGACYBLOX_RENDER_PORT"] = reportPort.ToString(),
                    ["LEGACYBLOX_RENDER_SCENE"] = "1",
                    ["LEGACYBLOX_PREVIEW"] = "1"
                }, false, true, true, null);
            try {
                using CancellationTokenSource giveUp = new CancellationTokenSource(TimeSpan.FromSeconds(75));
                // Polls every 200 ms for up to 75 seconds and stops early with false when the
                // client exits without a capture.
                while (!giveUp.IsCancellationRequested) {
                    if (File.Exists(scene)) {
                        try {
                            using var raw = new Bitmap(scene);
                            // The capture is stretched to a fixed 320x200 whatever its own aspect
                            // ratio.
                            using var snapshot = new Bitmap(320, 200, PixelFormat.Format32bppArgb);
                            using (Graphics graphics = Graphics.FromImage(snapshot)) {
                                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                                graphics.DrawImage(raw, 0, 0, 320, 200);
                            }
                            // Creates the destination folder first so Save does not fail on a new
                            // path.
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                            snapshot.Save(output, ImageFormat.Png);
                            return true;
                        } catch (Exception e) when (e is IOException or ArgumentException or ExternalException) {
                            // The capture may still be being written.
                        }
                    }
                    if (game.HasExited) return false;
                    await Task.Delay(200);
                }
                return false;
            } finally {
                // Runs on every exit, including success, so the hidden client never outlives the
                // render. InvalidOperationException covers a process that exits between the check
                // and the kill.
                if (!game.HasExited) {
                    try { game.Kill(); }
                    catch (InvalidOperationException) {}
                    try { await game.WaitForExitAsync(); }
                    catch (InvalidOperationException) {}
                }
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException
                or Win32Exception or ExternalException) {
            // Launch, file and image errors go to stderr and become false rather than propagating.
            Console.Error.WriteLine(e.Message);
            return false;
        } finally {
            // The temporary capture is removed whatever the outcome; a locked file is left behind.
            try { File.Delete(scene); } catch (IOException) {}
        }
    }

    /// <summary>
    /// Reads the named child element as an invariant-culture double. For example, a child X holding
    /// "1.5" gives 1.5, while a missing or unparsable element gives 0.
    /// </summary>
    internal static double Axis(XElement node, string axis) =>
        double.TryParse((string)node.Element(axis),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;
}
