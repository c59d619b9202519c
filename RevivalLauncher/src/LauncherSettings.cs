/*
 * Holds the launcher's settings as one JSON-serialized object and derives runtime values from
 * them: frame rates for game and server, the environment handed to a game process, the data root
 * folder and the base URL for a site or the local offline server. Load chooses between a beta and
 * a release settings.json under ApplicationData, using the beta-release.txt marker beside the
 * executable and each file's stored BetaMode flag, and falls back to defaults when the JSON is
 * malformed. Save writes to the folder matching IsBeta, copies BetaMode into the other channel's
 * file when this is not a beta build, and then writes out the selected client's appearance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RevivalLauncher
{
    public sealed class LauncherSettings
    {
        public LauncherSettings() { }

        public string PlayerName { get; set; } = "Player";
        public int UserId { get; set; } = 1;
        public string ServerAddress { get; set; } = "127.0.0.1:53640";
        public List<string> SavedServers { get; set; } = new List<string>();
        public int HostPort { get; set; } = 53640;
        public int MaxPlayers { get; set; } = 12;
        public List<long> BannedIds { get; set; } = new List<long>();
        public List<string> HostPlaces { get; set; } = new List<string>();
        public string SelectedClient { get; set; } = "2008";
        public string SelectedMap { get; set; } = "";
        public Appearance Appearance { get; set; } = new Appearance();
        public Appearance Appearance2007 { get; set; } = new Appearance();
        public bool LowLatencyInput { get; set; } = true;
        public int MaxFps { get; set; } = 60;
        public bool SmoothMotion { get; set; } = true;
        public int ServerFpsSetting { get; set; } = 60;
        public bool FreeCursor { get; set; } = true;
        public string Shadows { get; set; } = "Automatic";
        public string FullscreenResolution { get; set; } = "";
        public bool DiscordStatus { get; set; } = true;
        public string OnlineUrl { get; set; } = "";
        /// <summary>
        /// The initializer runs for every new instance, including before deserialization, so a file
        /// without this field takes the current build's beta state.
        /// </summary>
        public bool BetaMode { get; set; } = IsBetaRelease;
        public string SiteToken { get; set; } = "";
        public string SiteUserName { get; set; } = "";
        public bool SyncSettings { get; set; } = true;
        public string PublicAddress { get; set; } = "";
        public string RootFolder { get; set; } = "";

        public const string OfflineBaseUrl = "http://localhost:53600";
        private string siteUrl;
        /// <summary>
        /// Read once when the type is first used; a value set before launch makes ApplyShaderSwitch
        /// leave the variable untouched.
        /// </summary>
        private static readonly string ShadersFromOutside = Environment.GetEnvironmentVariable("LEGACYBLOX_SHADERS");

        /// <summary>
        /// Only client "2007" has its own appearance; every other client name shares Appearance.
        /// </summary>
        public Appearance AppearanceFor(string client) { return client == "2007" ? Appearance2007 : Appearance; }

        public bool OnlineMode { get; set; }

        public int GameFps
        {
            get
            {
                // Zero or a negative value means no cap and gives the highest tier.
                if (MaxFps <= 0) return 120;
                // Picks the highest tier not above the cap, with 30 as the floor: MaxFps 100 gives
                // 80, and MaxFps 10 gives 30.
                foreach (int f in new[] { 120, 80, 60, 30 })
                    if (f <= Math.Max(30, MaxFps)) return f;
                return 120;
            }
        }

        /// <summary>
        /// The game rate is the snapped tier, while the draw rate is the raw setting, so MaxFps 100
        /// sends 80 and 100.
        /// </summary>
        public Dictionary<string, string> PlayEnvironment()
        {
            return new Dictionary<string, string>
            {
                ["LEGACYBLOX_FPS"] = GameFps.ToString(),
                ["LEGACYBLOX_DRAW_FPS"] = MaxFps.ToString(),
                ["LEGACYBLOX_SMOOTH"] = SmoothMotion ? "1" : "0",
            };
        }

        public int ServerFps
        {
            get
            {
                // Unlike GameFps there is no special case for zero, so ServerFpsSetting 0 gives 30
                // and 200 gives 120.
                foreach (int f in new[] { 120, 80, 60, 30 })
                    if (f <= Math.Max(30, ServerFpsSetting)) return f;
                return 120;
            }
        }

        public int Antialiasing { get; set; } = 0;
        public bool ModernMemoryMode { get; set; }
        public bool Shaders { get; set; }

        public void ApplyShaderSwitch()
        {
            if (ShadersFromOutside != null) return;
            // Setting null removes the variable, so shaders stay on only while both the beta state
            // and Shaders hold.
            Environment.SetEnvironmentVariable("LEGACYBLOX_SHADERS", IsBeta && Shaders ? "1" : null);
        }

        public bool IsBeta { get { return IsBetaRelease || BetaMode; } }

        public string SiteUrl
        {
            get { return String.IsNullOrEmpty(siteUrl) ? "https://game-site.example" : siteUrl; }
            set { siteUrl = value; }
        }

        public bool ListServersOnSite { get; set; }

        public static bool IsBetaRelease
        {
            // Checks the file system again on every read, so adding or removing the marker file
            // changes the result without a restart.
            get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beta-release.txt")); }
        }

        public static string SettingsFolder(bool isBeta)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                isBeta ? "RobloxRevivalBeta" : "RobloxRevival");
        }

        public string Root
        {
            // An empty or null RootFolder makes the root come from the executable's location each
            // time it is read.
            get { return !String.IsNullOrEmpty(RootFolder) ? RootFolder : DetectRoot(); }
        }

        public string MapsFolder { get { return Path.Combine(Root, "maps"); } }

        public string ClientFolder(ClientProfile client)
        {
            return Path.Combine(Root, "clients", client.FolderName);
        }

        public string BaseUrl
        {
            get
            {
                Uri uri;
                // The online URL is used only in online mode and only if it parses as an absolute
                // http or https URI; anything else falls back to the offline server.
                bool validUrl = OnlineMode && Uri.TryCreate(OnlineUrl, UriKind.Absolute, out uri)
                    && (uri.Scheme == "http" || uri.Scheme == "https");
                // Trailing slashes are removed from the online URL before it is returned.
                return validUrl ? OnlineUrl.TrimEnd('/') : OfflineBaseUrl;
            }
        }

        private static string DetectRoot()
        {
            // Walks up from the executable's folder and stops at the first ancestor that contains
            // a "clients" folder; if none does, the executable's own folder is used.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "clients"))) return dir.FullName;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// The text as one command-line value: bare when it has no space, tab or quote, else in
        /// quotes with inner quotes escaped, so "a b" becomes "\"a b\"".
        /// </summary>
        public static string Quote(string text)
        {
            // Empty text fails the length test, so it comes back as a pair of quotes and still
            // counts as an argument.
            return text.Length > 0 && text.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? text
                : "\"" + text.Replace("\"", "\\\"") + "\"";
        }

        public static LauncherSettings Load()
        {
            try
            {
                string betaPath = Path.Combine(SettingsFolder(true), "settings.json");
                string releasePath = Path.Combine(SettingsFolder(false), "settings.json");
                // Beta builds prefer the beta file; a JSON "null" there yields defaults that are
                // marked as beta.
                if (IsBetaRelease && File.Exists(betaPath))
                {
                    var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(betaPath));
                    if (settings == null) { settings = new LauncherSettings(); settings.BetaMode = true; }
                    return settings;
                }
                if (File.Exists(releasePath))
                {
                    var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(releasePath));
                    if (settings != null)
                    {
                        // A release file flagged BetaMode redirects to the beta file when that
                        // file exists, and the result is forced to BetaMode true.
                        if (settings.BetaMode && File.Exists(betaPath))
                        {
                            var other = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(betaPath));
                            if (other != null) { other.BetaMode = true; return other; }
                        }
                        return settings;
                    }
                }
                // When no usable release file exists, even a release build falls back to the beta
                // file.
                if (File.Exists(betaPath))
                {
                    var settings = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(betaPath));
                    if (settings != null) return settings;
                }
            }
            catch (JsonException) { }
            // Reached after a JsonException or when no file produced settings; other exceptions,
            // such as I/O errors, still propagate to the caller.
            var settingsDefault = new LauncherSettings();
            settingsDefault.BetaMode = IsBetaRelease;
            return settingsDefault;
        }
        public void Save()
        {
            try
            {
                // The target folder follows IsBeta, so turning BetaMode on moves future saves to
                // the beta folder.
                string path = Path.Combine(SettingsFolder(IsBeta), "settings.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                // Keep the other channel's beta flag in sync with this one.
                if (!IsBetaRelease)
                {
                    // The other channel is the opposite of IsBeta; its load or write errors are
                    // swallowed so the main save still stands.
                    string othersPath = Path.Combine(SettingsFolder(!IsBeta), "settings.json");
                    if (File.Exists(othersPath))
                    {
                        try
                        {
                            var others = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(othersPath));
                            if (others != null) { others.BetaMode = BetaMode; File.WriteAllText(othersPath, JsonSerializer.Serialize(others, new JsonSerializerOptions { WriteIndented = true })); }
                        }
                        catch { }
                    }
                }
                // Runs only after the settings writes succeed, because an IOException thrown
                // earlier jumps to the catch and skips this step.
                AppearanceFor(SelectedClient).WriteForClients();
            }
            catch (IOException) { }
        }
    }
}
