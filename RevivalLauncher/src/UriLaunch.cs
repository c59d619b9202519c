using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using RevivalLauncher.Hosting;

namespace RevivalLauncher
{
    // legacyblox: links -- the website opens these after a click on one of its launch
    // buttons. A link is a list of name:value fields joined by '+', values percent-escaped.
    //
    //   launchmode  "play" (default), "solo", "studio", "join", "open", "host" or "publish"
    //   client      "2007", "2008" or "2011" -- which client launches (2007 and 2011 beta-only)
    //   site        the website origin to redeem a ticket at
    //   beta        "1" to run on the beta release
    //   ticket      (play) a ticket token, 43 characters of [A-Za-z0-9_-]
    //   place       (solo) the name of a map to start in
    //   placeid     (studio) the id of the user's own place to open
    //   address     (join) host[:port]
    //   page        (open) the launcher page to show
    //   places      (host) '|'-separated places to host
    //   draft, kind (publish) the draft file and whether it is a model or a place
    //
    // The flow gets its own small window, so a download or a redemption that takes a while
    // shows what is happening.
    public static class UriLaunch
    {
        public const string Scheme = "legacyblox";

        // A ticket: 43 URL-safe Base64 characters. Validated because it goes into a request below.
        static Regex Ticket() { return TicketRegex; }
        static readonly Regex TicketRegex = new Regex(@"^[A-Za-z0-9_-]{43}$");

        // A server host from a join link. Shapes only; validated because it goes into a
        // request below.
        static Regex HostName() { return HostNameRegex; }
        static readonly Regex HostNameRegex = new Regex(@"^[A-Za-z0-9.-]{1,253}$");

        public static bool IsLink(string arg) { return arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase); }

        // The website origins a link may name: the configured site or the beta site.
        static readonly Uri BetaSite = new Uri("https://beta.launcher-site.example/");

        static bool IsSiteOrigin(LauncherSettings settings, Uri site)
        {
            // Any scheme other than http or https is refused before the origin comparison.
            if (site.Scheme != Uri.UriSchemeHttps && site.Scheme != Uri.UriSchemeHttp) return false;
            Uri main = SiteClient.Base(settings);
            return (main != null && Uri.Compare(site, main, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                || Uri.Compare(site, BetaSite, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }

        // HKCU\Software\Classes\legacyblox -> this executable. Per-user and no administrator
        // rights needed. Safe to call repeatedly.
        public static void Register()
        {
            string exe = Application.ExecutablePath;
            // With no executable path there is nothing to point the handler at, so nothing is
            // written, including the migration steps.
            if (exe == null) return;
            Rebrand.Migrate();
            Rebrand.RegisterUninstall();
            try
            {
                using (RegistryKey root = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme))
                {
                    root.SetValue("", "URL:TalriVia Protocol");
                    // The empty "URL Protocol" value marks the key as a URL link handler.
                    root.SetValue("URL Protocol", "");
                    using (RegistryKey icon = root.CreateSubKey("DefaultIcon"))
                        icon.SetValue("", "\"" + exe + "\",0");
                    using (RegistryKey cmd = root.CreateSubKey(@"shell\open\command"))
                        cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }
            catch (Exception ex)
            when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException) { }
        }

        // legacyblox:client:2008+launchmode:play+ticket:<43 chars>+site:https%3A%2F%2F...
        static Dictionary<string, string> Fields(string link)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Skips the scheme and its colon, so the link must already have passed IsLink. A pair
            // with no ':' or with an empty name is dropped. A repeated name keeps its last value.
            foreach (string pair in link.Substring(Scheme.Length + 1).Split('+'))
            {
                int sep = pair.IndexOf(':');
                // Values are unescaped only after the split on '+', so an escaped plus (%2B) stays
                // inside its value instead of starting a new field.
                if (sep > 0) fields[pair.Substring(0, sep)] = Uri.UnescapeDataString(pair.Substring(sep + 1));
            }
            return fields;
        }

        public static void Run(string link)
        {
            var settings = LauncherSettings.Load();
            var fields = Fields(link);

            // A website link can ask for the beta release directly.
            if ((fields.GetValueOrDefault("beta") == "1" || fields.GetValueOrDefault("site", "").Contains("beta.launcher-site.example", StringComparison.OrdinalIgnoreCase)) && !settings.IsBeta)
                settings.BetaMode = true;

            // The 2007/2011 clients are beta-only; a stray link doesn't get them either.
            string clientYear = fields.GetValueOrDefault("client", "");
            if ((clientYear == "2007" || clientYear == "2011") && !settings.IsBeta)
            {
                MessageBox.Show("The " + clientYear + " client is available only in the beta release.",
                    "TalriVia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Publish belongs to the launcher itself rather than to a game session.
            string mode = fields.GetValueOrDefault("launchmode", "play").ToLowerInvariant();
            if (mode == "publish")
            {
                string path = null;
                string draft = fields.GetValueOrDefault("draft", "");
                string kind = fields.GetValueOrDefault("kind", "model");
                // The draft must be exactly 32 hex digits and kind must be model or place. This
                // keeps the file name inside the publish folder. Any other draft leaves path null.
                if (draft.Length == 32 && draft.All(Uri.IsHexDigit) && (kind == "model" || kind == "place"))
                    path = Path.Combine(LauncherSettings.SettingsFolder(settings.IsBeta), "publish",
                        draft + (kind == "place" ? ".rbxl" : ".rbxm"));
                Application.Run(new PublishForm(settings, path, fields.GetValueOrDefault("client", "2008")));
                return;
            }

            // An unknown or unavailable client year falls back to the non-beta 2008 client.
            var client = ClientProfile.Find(fields.GetValueOrDefault("client", "2008"), settings.IsBeta)
                      ?? ClientProfile.Find("2008", false);

            // OPEN/HOST: the launcher's own windows come up; the website is only the doorway in.
            if (mode == "open" || mode == "host")
            {
                // Host mode always opens the HOST page. Open mode uses the page field, defaulting
                // to PLAY.
                string page = mode == "host" ? "HOST" : fields.GetValueOrDefault("page", "PLAY").ToUpperInvariant();
                Application.Run(new LauncherWindows(page,
                    mode == "host" ? (client, fields.GetValueOrDefault("places", "").Split('|', StringSplitOptions.RemoveEmptyEntries)) : ((ClientProfile, string[])?)null));
                return;
            }

            // A join link names an arbitrary server, so it states the address and asks first.
            if (mode == "join")
            {
                string addrText = fields.GetValueOrDefault("address", "");
                // The address is shown as typed. It is checked against HostName only later, in
                // JoinAddressAsync.
                if (MessageBox.Show("Join the " + client.Year + " server at " + addrText + "?\n\nOnly join servers you trust.",
                    "TalriVia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            Func<Action<string>, Action, Task<string>> work;
            switch (mode)
            {
                case "play":
                    work = (progress, hide) => PlayAsync(settings, fields, progress, hide);
                    break;
                case "solo":
                    work = (progress, hide) => SoloAsync(settings, client, fields, false, progress);
                    break;
                case "studio":
                    work = (progress, hide) => StudioAsync(settings, client, fields, progress);
                    break;
                case "join":
                    work = (progress, hide) => JoinAddressAsync(settings, client, fields, progress);
                    break;
                default:
                    // An unknown mode throws inside RunWithStatus, so the message appears in the
                    // status window instead of ending the process.
                    work = (progress, hide) => { throw new ArgumentException("That link isn't a TalriVia link this launcher knows. Update TalriVia."); };
                    break;
            }
            RunWithStatus(settings, work);
        }

        static void RunWithStatus(LauncherSettings settings, Func<Action<string>, Action, Task<string>> work)
        {
            Form form = new Form { Text = "TalriVia", FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(360, 90), TopMost = true };
            form.Icon = Ui.AppIcon() ?? form.Icon;
            Label status = Ui.At(new Label { Text = "Getting your game ready...", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter }, 10, 10, 340, 44);
            Button close = Ui.At(new Button { Text = "Close", Visible = false }, 140, 58, 80, 24);
            close.Click += delegate { form.Close(); };
            form.Controls.Add(status);
            form.Controls.Add(close);
            // The whole flow -- including any client download -- runs inside a running
            // message loop, so "installing" can actually paint.
            form.Shown += async delegate
            {
                try
                {
                    // Progress may be reported from other threads, so each update is posted to the
                    // form's thread with BeginInvoke. The hide callback lets a flow take the
                    // window away once the game is up.
                    status.Text = await work(delegate (string text) { form.BeginInvoke(new Func<string>(() => status.Text = text)); },
                                             delegate { form.Hide(); });
                    // Leaves the final message on screen for 2.5 seconds before the window closes.
                    await Task.Delay(2500);
                    form.Close();
                }
                catch (Exception ex)
                when (ex is SiteClient.SiteException || ex is InvalidOperationException || ex is ArgumentException || ex is IOException || ex is System.ComponentModel.Win32Exception)
                {
                    // On failure the window is shown again even if hide() ran, so the message and
                    // the Close button are visible.
                    status.Text = ex.Message;
                    form.Show();
                    close.Visible = true;
                }
            };
            Application.Run(form);
        }

        // Installs/updates the client if it isn't there.
        internal static async Task CheckClient(LauncherSettings settings, ClientProfile client, Action<string> progress)
        {
            await ClientInstaller.EnsureAsync(settings, client, progress);
            // EnsureAsync returning is not enough. The client must also report itself patched.
            if (!client.IsPatched(settings))
                throw new InvalidOperationException("The " + client.Year + " game couldn't be set up. Check your internet connection and try again.");
        }

        // The identity and clothes a session's player is dressed in: the site's
        // logged-in account (MeAsync), or the launcher's own profile for an install that
        // has no site token.
        static async Task<(long UserId, string Name, Appearance Outfit)> WhoAsync(LauncherSettings settings, string client)
        {
            // An empty site token means the launcher's own profile is used, with no site request.
            if (settings.SiteToken.Length == 0)
                return (settings.UserId, settings.PlayerName, settings.AppearanceFor(client));
            var me = await SiteClient.MeAsync(settings, client);
            // Site clothes are layered onto the local appearance for this client year.
            return (me.UserId, me.Name, SiteClient.Dress(settings.AppearanceFor(client), me.Outfit));
        }

        internal static string MapFor(LauncherSettings settings, Dictionary<string, string> fields)
        {
            string name = fields.GetValueOrDefault("place", "");
            // No place field means null, which SoloAsync shows as a baseplate. A named map that
            // isn't installed is an error.
            if (name.Length == 0) return null;
            return MapLibrary.FindByName(settings.MapsFolder, name)
                ?? throw new InvalidOperationException("You don't have the map \"" + name + "\" yet. Update TalriVia to get it.");
        }

        // Play: redeem the link's ticket at the site, make sure the client the game needs is
        // installed, register with the game server and start the client. When the server
        // gives no place and the site named a relay, the game goes through the website instead.
        static async Task<string> PlayAsync(LauncherSettings settings, Dictionary<string, string> fields, Action<string> progress, Action hide)
        {
            // The ticket is checked before anything is sent. fields["ticket"] below is therefore
            // known to be present.
            if (!Ticket().IsMatch(fields.GetValueOrDefault("ticket", "")))
                throw new ArgumentException("That link isn't a TalriVia game link.");
            Uri site = null;
            // A site field is used only when it parses and names the configured or beta origin.
            // Otherwise beta=1 selects the beta site, and with neither, site stays null for
            // RedeemAsync to handle.
            if (fields.TryGetValue("site", out string siteText) && Uri.TryCreate(siteText, UriKind.Absolute, out Uri siteParsed)
                && IsSiteOrigin(settings, siteParsed))
                site = siteParsed;
            else if (fields.GetValueOrDefault("beta") == "1")
                site = BetaSite;
            SiteClient.Join join = await SiteClient.RedeemAsync(settings, fields["ticket"], site);
            // The ticket's client decides the release as well. A 2007 or 2011 game is looked up
            // among beta clients even when the launcher is not in beta mode.
            bool beta = settings.IsBeta || join.Client == "2007" || join.Client == "2011";
            ClientProfile client = ClientProfile.Find(join.Client, beta)
                ?? throw new InvalidOperationException("This game uses the " + join.Client + " client, which isn't installed in TalriVia yet.");
            await CheckClient(settings, client, progress);
            progress("Joining " + join.Server + "...");
            int port = await RevivalLauncher.Hosting.PlaceQuery.RegisterAsync(
                join.Host, join.Port, join.Place, join.UserId, client.Year, delegate { progress("Starting " + join.PlaceName + ", just a moment..."); }, join.Proof);

            string relayToken = join.RelayToken;
            // The relay is tried only when registration gave no port and the site supplied a relay
            // token. A zero port without a token falls through to the error below.
            if (port == 0 && relayToken != null && relayToken.Length > 0)
            {
                progress("Connecting through the website...");
                RevivalLauncher.Hosting.WebsiteConnection relay = await RevivalLauncher.Hosting.WebsiteConnection.OpenAsync(site ?? SiteClient.Base(settings), relayToken);
                try
                {
                    using (Process game = GameJoin.Launch(settings, client, "127.0.0.1", relay.Port, relay.ClientPort,
                        join.UserId, join.UserName, SiteClient.Dress(settings.AppearanceFor(client.Year), join.Outfit), true, join.PlaceName))
                    {
                        // The player is registered before the client starts. ConfirmStarted then
                        // turns an early exit into an error before presence begins.
                        await ConfirmStarted(game);
                        // Every reason to leave ends the session: the client closing on its
                        // own or the relay collapsing.
                        GamePresence presence = new GamePresence(settings, join.PresenceToken, site);
                        try
                        {
                            // The status window goes away only after the client is confirmed
                            // running.
                            hide();
                            Task exited = game.WaitForExitAsync();
                            Task died = await Task.WhenAny(exited, relay.Completion);
                            // The relay ending counts as a failure only while the game is still
                            // running. If both finish together, the session ends normally.
                            if (died == relay.Completion && !game.HasExited)
                                throw new InvalidOperationException("The website connection was interrupted. Close the game and click Play again.");
                            // Awaited so a fault in the exit wait still surfaces after the relay
                            // check.
                            await exited;
                            return "Game closed.";
                        }
                        finally
                        {
                            if (presence != null) await presence.DisposeAsync();
                        }
                    }
                }
                finally
                {
                    if (relay != null) await relay.DisposeAsync();
                }
            }

            if (port == 0)
                throw new InvalidOperationException("The game server didn't confirm your place. Try Play again in a moment.");
            using (Process direct = GameJoin.Launch(settings, client, join.Host, join.Port, port, join.UserId,
                join.UserName, SiteClient.Dress(settings.AppearanceFor(client.Year), join.Outfit), false, join.PlaceName))
            {
                await ConfirmStarted(direct);
                GamePresence directPresence = new GamePresence(settings, join.PresenceToken, site);
                try
                {
                    hide();
                    await direct.WaitForExitAsync();
                    return "Game closed.";
                }
                finally
                {
                    if (directPresence != null) await directPresence.DisposeAsync();
                }
            }
        }

        // Gives the client seven seconds; one that has already exited by then failed to start.
        static async Task ConfirmStarted(Process game)
        {
            // The wait is capped at 7000 ms. A client that exits within that time counts as a
            // failed start.
            await Task.WhenAny(game.WaitForExitAsync(), Task.Delay(7000));
            if (game.HasExited)
                throw new InvalidOperationException("The game closed while starting. Its diagnostic log was saved in RobloxRevival/logs. Try Play again.");
        }

        internal static async Task<string> SoloAsync(LauncherSettings settings, ClientProfile client, Dictionary<string, string> fields, bool studio, Action<string> progress)
        {
            await CheckClient(settings, client, progress);
            string map = MapFor(settings, fields);
            string name = map == null ? "a baseplate" : MapLibrary.DisplayName(map);
            if (studio) { GameJoin.Studio(settings, client, map); return "Opening Studio with " + name + "..."; }
            var who = await WhoAsync(settings, client.Year);
            GameJoin.Solo(settings, client, map, who.UserId, who.Name, who.Outfit);
            return "Starting Play Solo in " + name + "...";
        }

        // Studio in edit mode on one of the user's own places, downloaded from the site.
        static async Task<string> StudioAsync(LauncherSettings settings, ClientProfile client, Dictionary<string, string> fields, Action<string> progress)
        {
            await CheckClient(settings, client, progress);
            // A missing, non-numeric, zero or negative placeid is rejected before any download.
            if (!long.TryParse(fields.GetValueOrDefault("placeid"), out long placeId) || placeId < 1)
                throw new ArgumentException("Open your place from My Places on the website.");
            GameJoin.Studio(settings, client, await SiteClient.DownloadOwnPlaceAsync(settings, placeId));
            return "Opening your place in Studio...";
        }

        // Join a server by address (host[:port], port 53640 if none is given), registering
        // the player with it first.
        internal static async Task<string> JoinAddressAsync(LauncherSettings settings, ClientProfile client, Dictionary<string, string> fields, Action<string> progress, int place = 0)
        {
            await CheckClient(settings, client, progress);
            var (host, port) = Address(fields.GetValueOrDefault("address", ""));
            var who = await WhoAsync(settings, client.Year);
            progress(string.Format("Joining {0}:{1}...", host, port));
            int gamePort = await RevivalLauncher.Hosting.PlaceQuery.RegisterAsync(
                host, port, place, who.UserId, client.Year, delegate { progress("Starting the place, just a moment..."); }, null);
            if (gamePort == 0)
                throw new InvalidOperationException("The game server didn't answer. Check its address and try again.");
            GameJoin.Launch(settings, client, host, port, gamePort, who.UserId, who.Name, who.Outfit, false, null);
            return string.Format("Joining {0}:{1}!", host, port);
        }

        internal static (string Host, int Port) Address(string address)
        {
            int colon = address.LastIndexOf(':');
            // A colon at index 0 is not treated as a separator, so the whole text becomes the host
            // and fails the HostName check.
            string host = colon > 0 ? address.Substring(0, colon) : address;
            // A missing, unparsable or out-of-range port means 53640. "example.org:70000" and
            // "example.org:" both connect to example.org on 53640.
            int port = colon > 0 && int.TryParse(address.Substring(colon + 1), out int parsed) && parsed > 0 && parsed < 65536 ? parsed : 53640;
            // The host is checked after splitting off the port, so IPv6 literals (which contain
            // ':') never pass.
            if (!HostName().IsMatch(host))
                throw new ArgumentException("That server address doesn't look right.");
            return (host, port);
        }
    }
}
