/*
 * Builds the window for a linked website account, where a column of section buttons switches among
 * three pages that share one rectangle; clicking a button both shows its page and reloads it.
 * Every website call goes through SiteCall, which puts errors on the status line and unlinks on an
 * Unauthorized answer, after which later calls do nothing. On first show the form refreshes games,
 * reads the player name, pulls the synced settings and fetches the portrait, in that order.
 * Settings are pulled once when the window opens and pushed when a window owned by this form
 * closes after Advanced. Each avatar change is sent to the site first, and then the look and the
 * portrait are read back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RevivalLauncher
{
    /// <summary>
    /// The window of a player with a linked website account: the site's games, friends and
    /// wardrobe, the synced settings, and the classic window one click away (Advanced).
    /// </summary>
    internal sealed class AppForm : Form
    {
        /// <summary>
        /// The Advanced button raises this; any forms owned by this window right after it returns
        /// get AdvancedClosed hooked to their close.
        /// </summary>
        public Action OpenAdvanced { get; set; }
        /// <summary>
        /// Raised at most once, after the token and user name are cleared and saved.
        /// </summary>
        public Action Unlinked { get; set; }

        /// <summary>
        /// GamesView receives this same instance at construction, so when Unlink later assigns a
        /// new object to this field, GamesView keeps the old one.
        /// </summary>
        private LauncherSettings settings = LauncherSettings.Load();
        private readonly Label playerName = new Label { Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoEllipsis = true };
        private readonly Label status = new Label { ForeColor = Color.DimGray, AutoEllipsis = true };
        private readonly PictureBox portrait = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Gainsboro };
        /// <summary>
        /// Keyed by the same section names as sectionButtons; ShowSection relies on the keys
        /// matching.
        /// </summary>
        private readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
        private readonly Dictionary<string, Button> sectionButtons = new Dictionary<string, Button>();
        private readonly GamesView games;
        private readonly ListView friends = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly Label requests = new Label();
        /// <summary>
        /// Index n shows avatar.Parts[n] and avatar.Colors[n], and is the slot SetColor changes
        /// when selectedPart is n.
        /// </summary>
        private readonly Button[] partButtons = new Button[6];
        private readonly FlowLayoutPanel palette = new FlowLayoutPanel { WrapContents = true };
        private readonly ComboBox kinds = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ListBox items = new ListBox();
        private readonly ListBox outfits = new ListBox { DisplayMember = "Name" };
        /// <summary>
        /// Holds the items of the chosen kind in the same order as the rows of items, so a ListBox
        /// index maps straight into it, as Wear relies on.
        /// </summary>
        private readonly List<SiteClient.OwnedItem> shownItems = new List<SiteClient.OwnedItem>();
        private SiteClient.AvatarInfo avatar;
        /// <summary>
        /// Index into partButtons and into the colour array SetColor sends; starts on the second
        /// part.
        /// </summary>
        private int selectedPart = 1;
        /// <summary>The synced settings as last taken from or sent to the site; null when not synced.</summary>
        private SiteClient.AppSettings synced;
        /// <summary>
        /// Set once by Unlink and never cleared; SiteCall and PushSettings do nothing once it is
        /// true.
        /// </summary>
        private bool unlinked;

        public AppForm()
        {
            Text = "TalriVia";
            ClientSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            Icon = Ui.AppIcon() ?? Icon;

            playerName.Text = settings.SiteUserName;
            Controls.Add(Ui.At(playerName, 16, 12, 500, 32));
            Controls.Add(Ui.At(Ui.Button("Advanced", delegate
            {
                OpenAdvanced?.Invoke();
                // The classic window is where the synced settings change: they go to the site
                // when it closes.
                foreach (var owned in OwnedForms) { owned.FormClosed -= AdvancedClosed; owned.FormClosed += AdvancedClosed; }
            }), 700, 14, 90, 28));
            Controls.Add(Ui.At(Ui.Button("Unlink", delegate { Unlink(); }), 796, 14, 90, 28));
            Controls.Add(Ui.At(status, 16, 574, 868, 20));

            string[] names = { "GAMES", "FRIENDS", "AVATAR" };
            for (int i = 0; i < names.Length; i++)
            {
                // Copied into a local inside the loop body, so each button's delegate keeps its
                // own section name.
                string name = names[i];
                // Buttons sit 38 px apart from y = 64: GAMES at 64, FRIENDS at 102, AVATAR at 140.
                var button = Ui.At(Ui.Button(name, delegate { ShowSection(name); LoadSection(name); }), 16, 64 + i * 38, 110, 34);
                sectionButtons[name] = button;
                Controls.Add(button);
            }
            // Placed under the last button with a 6 px gap: 64 + 3 × 38 + 6 = 184.
            Controls.Add(Ui.At(portrait, 16, 64 + names.Length * 38 + 6, 110, 110));

            games = new GamesView(settings, 172, false);
            games.Status += Say;
            AddPage("GAMES", games);
            AddPage("FRIENDS", FriendsPage());
            AddPage("AVATAR", AvatarPage());
            // GAMES is shown without loading here; Open refreshes it once the window appears.
            ShowSection("GAMES");

            // Site work starts only when the window is first shown, so the form is on screen
            // before any network call.
            Shown += async delegate { await Open(); };
        }

        private void Say(string text) { status.Text = text; }

        private void AddPage(string name, Control page)
        {
            // Every page gets the same rectangle to the right of the section column, and
            // ShowSection keeps only one of them visible.
            Ui.At(page, 140, 64, 744, 500);
            page.Visible = false;
            pages[name] = page;
            Controls.Add(page);
        }

        private void ShowSection(string name)
        {
            // Only the page whose key equals name stays visible; a name not in pages hides them
            // all.
            foreach (var page in pages) page.Value.Visible = page.Key == name;
            foreach (var button in sectionButtons)
            {
                var active = button.Key == name;
                button.Value.BackColor = active ? Ui.Accent : SystemColors.Control;
                button.Value.ForeColor = active ? Color.White : SystemColors.ControlText;
                // Visual styles are turned off for the active button only, so its Accent back
                // colour is drawn.
                button.Value.UseVisualStyleBackColor = !active;
            }
        }

        private void LoadSection(string section)
        {
            // Games refresh directly; friends and avatar loads go through SiteCall and are not
            // awaited, so the click returns at once and any failure ends up on the status line.
            if (section == "GAMES") games.Refresh();
            else if (section == "FRIENDS") _ = SiteCall(LoadFriends);
            else _ = SiteCall(LoadAvatar);
        }

        /// <summary>
        /// Runs one website call: its error goes to the status line, and an answer that the token
        /// is no longer taken unlinks, as the Unlink button does.
        /// </summary>
        private async Task SiteCall(Func<Task> call)
        {
            // Any call that comes after an unlink, or after the form is disposed, returns without
            // reaching the site.
            if (unlinked || IsDisposed) return;
            // An Unauthorized SiteException unlinks, other SiteExceptions and Win32Exceptions show
            // their message, and any other exception passes to the caller.
            try { await call(); }
            catch (SiteClient.SiteException ex) when (ex.Status == HttpStatusCode.Unauthorized) { Unlink(); }
            catch (Exception ex) when (ex is SiteClient.SiteException || ex is Win32Exception) { Say(ex.Message); }
        }

        private async Task Open()
        {
            games.Refresh(true);
            // These run one after another; a handled failure in one still lets the next run, but
            // after an Unauthorized answer the later SiteCalls return at once.
            await SiteCall(async () => playerName.Text = (await SiteClient.MeAsync(settings)).Name);
            await SiteCall(PullSettings);
            await SiteCall(LoadPortrait);
        }

        private void Unlink()
        {
            // Makes Unlink run once, so Unlinked fires at most once even when several calls get
            // Unauthorized.
            if (unlinked) return;
            unlinked = true;
            // Loaded again so what the classic window saved meanwhile is kept.
            settings = LauncherSettings.Load();
            // Only the token and user name are cleared; every other setting stays as saved.
            settings.SiteToken = "";
            settings.SiteUserName = "";
            settings.Save();
            Unlinked?.Invoke();
        }

        // --- settings sync --------------------------------------------------------

        private static SiteClient.AppSettings Synced(LauncherSettings from) =>
            new SiteClient.AppSettings(from.MaxFps, from.SmoothMotion, from.FreeCursor, from.Antialiasing,
                                       from.Shadows, from.LowLatencyInput, from.ModernMemoryMode);

        private async Task PullSettings()
        {
            // With sync off nothing is read and synced stays null, which also keeps PushSettings
            // from sending anything while the window is open.
            if (!settings.SyncSettings) return;
            var app = await SiteClient.GetAppSettingsAsync(settings);
            settings.MaxFps = app.MaxFps;
            settings.SmoothMotion = app.SmoothMotion;
            settings.FreeCursor = app.FreeCursor;
            settings.Antialiasing = app.Antialiasing;
            settings.Shadows = app.Shadows;
            settings.LowLatencyInput = app.LowLatencyInput;
            settings.ModernMemoryMode = app.ModernMemoryMode;
            // The site's seven values overwrite the local ones and are saved before synced is set.
            settings.Save();
            // The pulled values become the baseline that PushSettings compares against.
            synced = app;
        }

        /// <summary>
        /// An event handler, hence async void; site errors inside PushSettings are handled by its
        /// SiteCall.
        /// </summary>
        private async void AdvancedClosed(object sender, FormClosedEventArgs e) { await PushSettings(); }

        private async Task PushSettings()
        {
            if (synced == null || unlinked) return;
            // Reads the settings file again rather than this.settings, since the classic window
            // saves its changes to disk and not into this object.
            var saved = LauncherSettings.Load();
            var app = Synced(saved);
            // Nothing is sent if sync was switched off in the classic window, or if the values
            // compare equal to the last synced ones.
            if (!saved.SyncSettings || app == synced) return;
            // The baseline moves before the upload, so after a failed upload the same values
            // aren't sent again on a later close.
            synced = app;
            // The form's settings supply the account; the values sent come from the file just
            // read.
            await SiteCall(() => SiteClient.PutAppSettingsAsync(settings, app));
        }

        // --- friends --------------------------------------------------------------

        private Control FriendsPage()
        {
            var page = new Panel();
            page.Controls.Add(Ui.At(requests, 0, 0, 500, 20));
            friends.Columns.Add("Friend", 240);
            friends.Columns.Add("Playing", 480);
            page.Controls.Add(Ui.At(friends, 0, 24, 744, 420));
            var join = Ui.At(GamesView.PlayButton("Join"), 0, 452, 120, 30);
            join.Click += async delegate { await SiteCall(JoinFriend); };
            page.Controls.Add(join);
            page.Controls.Add(Ui.At(Ui.Button("Refresh", async delegate { await SiteCall(LoadFriends); }), 126, 452, 90, 30));
            return page;
        }

        private async Task LoadFriends()
        {
            // The whole list is replaced on every load.
            var list = await SiteClient.FriendsAsync(settings);
            friends.Items.Clear();
            foreach (var friend in list.Friends)
                friends.Items.Add(new ListViewItem(new[] { friend.Name, friend.Playing ?? "" }) { Tag = friend });
            // For example, 1 gives the singular sentence, while 0 gives "0 friend requests are
            // waiting on the website."
            requests.Text = list.Requests == 1 ? "1 friend request is waiting on the website."
                : list.Requests + " friend requests are waiting on the website.";
        }

        private async Task JoinFriend()
        {
            // No selection, or a Tag that isn't a Friend, only asks the user to choose.
            if (friends.SelectedItems.Count == 0 || !(friends.SelectedItems[0].Tag is SiteClient.Friend friend))
            {
                Say("Choose a friend who is playing.");
                return;
            }
            Say("Joining " + friend.Name + "...");
            // The site returns a ticket for the friend's id, and StartTicket receives it along
            // with the form's settings.
            string ticket = await SiteClient.JoinFriendAsync(settings, friend.Id);
            GamesView.StartTicket(ticket, settings);
            // Names the friend's game when Playing is set, and the friend otherwise.
            Say("Starting " + (friend.Playing ?? friend.Name) + "...");
        }

        // --- avatar ---------------------------------------------------------------

        /// <summary>The 2007 client keeps its own look on the site; every later one shares 2008's.</summary>
        private string Wardrobe => settings.SelectedClient == "2007" ? "2007" : "2008";

        private Control AvatarPage()
        {
            var page = new Panel();
            page.Controls.Add(Ui.At(Ui.Label("BODY COLORS", true), 0, 0, 220, 18));
            // Six buttons in two columns 110 px apart and three rows 30 px apart: part 0 at (0,
            // 22), part 1 at (110, 22), part 5 at (110, 82).
            for (int part = 0; part < partButtons.Length; part++)
            {
                // A copy of the loop counter, so each button's delegate sets its own part.
                int id = part;
                partButtons[part] = Ui.At(Ui.Button("", delegate { selectedPart = id; ShowAvatar(); }),
                    part % 2 * 110, 22 + part / 2 * 30, 104, 26);
                page.Controls.Add(partButtons[part]);
            }
            page.Controls.Add(Ui.At(Ui.Label("Click a body part, then a colour.", false), 0, 116, 220, 18));
            page.Controls.Add(Ui.At(palette, 0, 138, 220, 240));

            page.Controls.Add(Ui.At(Ui.Label("YOUR ITEMS", true), 240, 0, 240, 18));
            // Changing the kind only filters the cached avatar again; it makes no site call.
            kinds.SelectedIndexChanged += delegate { ShowItems(); };
            page.Controls.Add(Ui.At(kinds, 240, 22, 240, 24));
            page.Controls.Add(Ui.At(items, 240, 52, 240, 360));
            page.Controls.Add(Ui.At(Ui.Button("Wear", async delegate { await SiteCall(() => Wear(false)); }), 240, 420, 116, 28));
            page.Controls.Add(Ui.At(Ui.Button("Take off", async delegate { await SiteCall(() => Wear(true)); }), 364, 420, 116, 28));

            page.Controls.Add(Ui.At(Ui.Label("OUTFITS", true), 500, 0, 240, 18));
            page.Controls.Add(Ui.At(outfits, 500, 22, 240, 390));
            page.Controls.Add(Ui.At(Ui.Button("Wear", async delegate { await SiteCall(() => Outfit("apply")); }), 500, 420, 76, 28));
            page.Controls.Add(Ui.At(Ui.Button("Save look", async delegate { await SiteCall(() => Outfit("save")); }), 582, 420, 76, 28));
            page.Controls.Add(Ui.At(Ui.Button("Delete", async delegate { await SiteCall(() => Outfit("delete")); }), 664, 420, 76, 28));
            return page;
        }

        private async Task LoadAvatar()
        {
            // Loading and every change use the same Wardrobe value, so they read and write the
            // same look.
            avatar = await SiteClient.AvatarAsync(settings, Wardrobe);
            ShowAvatar();
        }

        private Color ColorOf(int id)
        {
            // A swatch in the site's palette wins; any other id falls back to BrickColors.ToColor,
            // which maps unknown ids to Medium stone grey.
            var swatch = avatar.Palette.FirstOrDefault(s => s.Id == id);
            return swatch != null ? ColorTranslator.FromHtml(swatch.Rgb) : BrickColors.ToColor(id);
        }

        private void ShowAvatar()
        {
            // Nothing is drawn before the first LoadAvatar.
            if (avatar == null) return;
            // The palette and the kinds are the site's and don't change while the window is open.
            if (palette.Controls.Count == 0)
            {
                // One ToolTip serves every swatch in the palette.
                var tip = new ToolTip();
                foreach (var entry in avatar.Palette)
                {
                    var swatch = new Button { BackColor = ColorOf(entry.Id), FlatStyle = FlatStyle.Flat, Size = new Size(24, 24), Margin = new Padding(1), Cursor = Cursors.Hand };
                    // entry is a fresh variable each iteration, so each swatch sends its own id.
                    swatch.Click += async delegate { await SiteCall(() => SetColor(entry.Id)); };
                    tip.SetToolTip(swatch, entry.Name);
                    palette.Controls.Add(swatch);
                }
            }
            // Filled only once; setting SelectedIndex to 0 raises SelectedIndexChanged, which runs
            // ShowItems.
            if (kinds.Items.Count == 0 && avatar.Kinds.Length > 0)
            {
                kinds.Items.AddRange(avatar.Kinds.Select(k => (object)k.Title).ToArray());
                kinds.SelectedIndex = 0;
            }
            for (int part = 0; part < partButtons.Length; part++)
            {
                var button = partButtons[part];
                // If the site returns fewer than six parts or colours, the remaining buttons get
                // no text and the default control colour.
                button.Text = part < avatar.Parts.Length ? avatar.Parts[part] : "";
                button.BackColor = part < avatar.Colors.Length ? ColorOf(avatar.Colors[part]) : SystemColors.Control;
                // GetBrightness is the HSL lightness; Black (27, 42, 53) gives (53 + 27) / 2 / 255
                // ≈ 0.16, so its label is white.
                button.ForeColor = button.BackColor.GetBrightness() < 0.5f ? Color.White : Color.Black;
                button.Font = new Font(Font, part == selectedPart ? FontStyle.Bold | FontStyle.Underline : FontStyle.Regular);
            }
            // The outfit list is rebuilt after every reload, so any outfit selection is lost.
            ShowItems();
            outfits.Items.Clear();
            outfits.Items.AddRange(avatar.Outfits);
        }

        private void ShowItems()
        {
            if (avatar == null || kinds.SelectedIndex < 0) return;
            // kinds was filled from avatar.Kinds in the same order, so its index picks the
            // matching kind.
            string kind = avatar.Kinds[kinds.SelectedIndex].Kind;
            shownItems.Clear();
            shownItems.AddRange(avatar.Items.Where(i => i.Kind == kind));
            items.Items.Clear();
            // Worn items are prefixed with "(worn) ", and rows stay in the same order as
            // shownItems.
            items.Items.AddRange(shownItems.Select(i => (object)((i.Worn ? "(worn) " : "") + i.Title)).ToArray());
        }

        /// <summary>Each change is made on the site, then the look and the portrait are read back.</summary>
        private async Task Changed()
        {
            // The look is read back first and then the portrait; the message appears only if both
            // succeed, since a failure in either goes up to SiteCall before it.
            await LoadAvatar();
            await LoadPortrait();
            Say("Your look is saved on the website.");
        }

        private async Task SetColor(int id)
        {
            if (avatar == null) return;
            // The site's colours are copied when there are exactly six; any other length starts
            // from Appearance.Default.
            var colors = avatar.Colors.Length == 6 ? avatar.Colors.ToArray() : Appearance.Default;
            // Only the selected part changes: with selectedPart 1 and swatch 24, colors[1] becomes
            // 24 and the other five are sent as they were.
            colors[selectedPart] = id;
            await SiteClient.ColorsAsync(settings, colors, Wardrobe);
            await Changed();
        }

        private async Task Wear(bool remove)
        {
            if (avatar == null || kinds.SelectedIndex < 0) return;
            // "remove" empties the slot of the kind shown.
            var item = remove ? new SiteClient.OwnedItem(avatar.Kinds[kinds.SelectedIndex].Kind, "remove", "", false)
                : items.SelectedIndex >= 0 ? shownItems[items.SelectedIndex] : null;
            if (item == null)
            {
                Say("Choose an item first.");
                return;
            }
            await SiteClient.WearAsync(settings, item, Wardrobe);
            await Changed();
        }

        private async Task Outfit(string action)
        {
            // Nothing selected gives null.
            var outfit = outfits.SelectedItem as SiteClient.OutfitInfo;
            // Saving always makes a new outfit; the others need the one chosen.
            if (action == "save") outfit = null;
            else if (outfit == null)
            {
                Say("Choose an outfit first.");
                return;
            }
            // Saving sends id 0 and an empty name.
            await SiteClient.OutfitAsync(settings, action, outfit?.Id ?? 0, outfit?.Name ?? "", Wardrobe);
            await Changed();
        }

        private async Task LoadPortrait()
        {
            // 202 means the site is still drawing it: asked again a few times.
            for (int tries = 0; tries < 10; tries++)
            {
                // Up to ten answers with 2 s between them, about 18 s of waiting; if all ten are
                // still pending it stops and the old portrait stays.
                var (bytes, pending) = await SiteClient.PortraitAsync(settings);
                if (!pending)
                {
                    // No bytes, or a window already closed, leaves the portrait as it was.
                    if (bytes == null || IsDisposed) return;
                    try
                    {
                        using var stream = new MemoryStream(bytes);
                        // Image.FromStream needs its stream for the image's whole life, so the
                        // picture is copied into a new Bitmap before both are disposed.
                        using var image = Image.FromStream(stream);
                        // The previous image is disposed before it is replaced.
                        portrait.Image?.Dispose();
                        portrait.Image = new Bitmap(image);
                    }
                    catch (ArgumentException)
                    {
                        // Not a picture this program can read.
                    }
                    return;
                }
                await Task.Delay(2000);
            }
        }
    }
}
