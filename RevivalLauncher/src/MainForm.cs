/*
 * Builds a five-page launcher window in which nearly every control writes straight into one shared
 * LauncherSettings object and saves it on each change, through the Field, Check, Number and Choice
 * helpers that wrap Save. Buttons run launches, site calls and hosting through Try, which turns
 * the expected exceptions into a status-line message via Say. Say sends text from other threads
 * back to the UI thread. The constructor builds every page, and OnLoad then applies any host link
 * and opens the requested page, so LinkPage and LinkHost must be set after construction and before
 * the window first loads. At most one GameService is held at a time; the HOST page's button starts
 * and stops it.
 */
using System.ComponentModel;
using RevivalLauncher.Hosting;

namespace RevivalLauncher;

/// <summary>
/// The classic launcher window, one page per job. Every setting is saved as soon as it changes;
/// nothing is fetched or started until a button asks, so the window can be drawn off-screen.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Loaded once and shared by every page and by the games view; all handlers change this one
    /// instance.
    /// </summary>
    private readonly LauncherSettings settings = LauncherSettings.Load();
    /// <summary>
    /// Keyed by page name, like pageButtons; ShowPage walks both to toggle visibility and
    /// highlighting.
    /// </summary>
    private readonly Dictionary<string, Control> pages = new();
    private readonly Dictionary<string, Button> pageButtons = new();
    private readonly Label status = new() { AutoSize = false };
    private readonly PictureBox look = new() { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
    private readonly Label lookFor = new() { AutoSize = false };
    /// <summary>
    /// Items are place names as strings, because StorePlaces casts every item to string.
    /// </summary>
    private readonly ListBox hostPlaces = new();
    private readonly TextBox hostLog = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly GamesView games;
    /// <summary>
    /// Assigned while the pages are built; HostPage copies client's items, so PlayPage must run
    /// before it.
    /// </summary>
    private ComboBox client, hostClient, map, hostMap;
    /// <summary>
    /// Null while nothing is hosted.
    /// </summary>
    private GameService? service;

    public string LinkPage { get; set; }
    /// <summary>
    /// Read only in OnLoad.
    /// </summary>
    public (ClientProfile Client, string[] Args)? LinkHost { get; set; }
    /// <summary>
    /// Invoked after a successful log in or link; it may be left null.
    /// </summary>
    public Action SwitchToApp { get; set; }
    public IEnumerable<string> PageNames => pages.Keys;

    public MainForm()
    {
        Text = "TalriVia";
        Size = new Size(800, 600);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Keeps the default icon when AppIcon returns null.
        Icon = Ui.AppIcon() ?? Icon;
        games = new GamesView(settings);
        // Hooked before the pages are added, so the games view's messages reach the status line.
        games.Status += Say;

        // Order matters: each button's x position comes from the page count, so GAMES, the third
        // page, sits at 12 + 2 * 112 = 236, and HOST needs PLAY's client list.
        AddPage("PLAY", PlayPage());
        AddPage("HOST", HostPage());
        AddPage("GAMES", games);
        AddPage("CHARACTER", CharacterPage());
        AddPage("SETTINGS", SettingsPage());
        Controls.Add(Ui.At(status, 12, 530, 760, 20));
        // Runs after PlayPage, because it reads Client from the client box.
        ShowLook();
        // Closing the window, also to switch to the app, ends the server it hosts.
        FormClosed += (_, _) => service?.Dispose();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        settings.ApplyShaderSwitch();
        // A host link's client and places are set after the constructor, so they are filled in here.
        if (LinkHost is { } host)
        {
            hostClient.SelectedItem = host.Client;
            hostPlaces.Items.Clear();
            hostPlaces.Items.AddRange(host.Args);
            // Saves the link's places over the previously saved host places.
            StorePlaces();
        }
        // Without a link page, PLAY opens.
        ShowPage(LinkPage ?? "PLAY");
    }

    private void AddPage(string name, Control page)
    {
        // pages.Count is read before this page is added, so the first button sits at x = 12 and
        // each later one 112 further right.
        var button = Ui.At(Ui.Button(name, (_, _) => ShowPage(name)), 12 + pages.Count * 112, 8, 108, 30);
        pageButtons[name] = button;
        pages[name] = Ui.At(page, 12, 46, 760, 476);
        Controls.Add(button);
        Controls.Add(page);
    }

    public void ShowPage(string name)
    {
        // A link can name any page; one this window doesn't have opens PLAY.
        if (!pages.ContainsKey(name)) name = "PLAY";
        // Exactly one page stays visible, and only its button gets the accent colours.
        foreach (var page in pages) page.Value.Visible = page.Key == name;
        foreach (var button in pageButtons)
        {
            button.Value.BackColor = button.Key == name ? Ui.Accent : SystemColors.Control;
            button.Value.ForeColor = button.Key == name ? Color.White : SystemColors.ControlText;
        }
        // Only GAMES loads anything on show; without a site token it just points the user to
        // SETTINGS.
        if (name != "GAMES") return;
        if (settings.SiteToken.Length == 0) Say("Log in under SETTINGS to see the website's games.");
        else games.Refresh(false);
    }

    private Panel PlayPage()
    {
        var page = new Panel();
        // Only years that Find resolves under the current beta setting are offered. A saved year
        // with no match leaves Choice on the first entry. Picking a client saves its Year and
        // redraws the look.
        client = Choice(ClientProfile.All.Where(c => ClientProfile.Find(c.Year, settings.IsBeta) != null),
            ClientProfile.Find(settings.SelectedClient, settings.IsBeta), v => { settings.SelectedClient = ((ClientProfile)v).Year; ShowLook(); });
        var description = Ui.At(new Label { ForeColor = Color.DimGray }, 110, 108, 560, 36);
        // The store sets SelectedMap before Description runs, because Description reads the
        // setting and not the box.
        map = Maps(settings.SelectedMap, v => { settings.SelectedMap = (string)v; description.Text = Description(); });
        description.Text = Description();
        var server = new ComboBox();
        // The box stays editable, so a typed address is saved on each keystroke and the saved ones
        // are offered in the drop-down.
        server.Items.AddRange(settings.SavedServers.ToArray());
        server.Text = settings.ServerAddress;
        server.TextChanged += (_, _) => Save(() => settings.ServerAddress = server.Text);
        var places = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        var onlineUrl = Field(settings.OnlineUrl, v => settings.OnlineUrl = v);
        onlineUrl.PlaceholderText = "https://your-site.example";
        page.Controls.AddRange(new Control[]
        {
            Ui.At(new Label { Text = "Player name" }, 12, 12, 90, 18),
            Ui.At(Field(settings.PlayerName, v => settings.PlayerName = v), 110, 8, 160, 24),
            Ui.At(new Label { Text = "User ID" }, 290, 12, 60, 18),
            Ui.At(Number(1, int.MaxValue, settings.UserId, v => settings.UserId = v), 350, 8, 100, 24),
            Ui.At(new Label { Text = "Client" }, 12, 48, 90, 18),
            Ui.At(client, 110, 44, 200, 24),
            Ui.At(new Label { Text = "Map" }, 12, 84, 90, 18),
            Ui.At(map, 110, 80, 260, 24),
            Ui.At(Ui.Button("Import...", (_, _) => Import()), 378, 79, 80, 26),
            description,
            Ui.At(Ui.Button("Play Solo", async (_, _) => await Solo(false)), 110, 150, 120, 32),
            Ui.At(Ui.Button("Studio", async (_, _) => await Solo(true)), 240, 150, 100, 32),
            Ui.At(Ui.Separator(), 12, 200, 736, 2),
            Ui.At(new Label { Text = "Server" }, 12, 216, 90, 18),
            Ui.At(server, 110, 212, 200, 24),
            Ui.At(Ui.Button("Places", async (_, _) => await Try(async () =>
            {
                // Host and port both come from the typed text.
                var (host, port) = UriLaunch.Address(server.Text);
                // A null answer becomes an InvalidOperationException, which Try shows in the
                // status line.
                var list = await PlaceQuery.ListAsync(host, port)
                    ?? throw new InvalidOperationException("The game server didn't answer. Check its address and try again.");
                places.Items.Clear();
                places.Items.AddRange(list.ToArray());
                places.SelectedIndex = 0;
                Say(list.Count == 1 ? "The server hosts one place." : "The server hosts " + list.Count + " places.");
            })), 318, 211, 70, 26),
            Ui.At(places, 396, 212, 100, 24),
            Ui.At(Ui.Button("Join", async (_, _) => await Try(async () =>
            {
                // Without a place list the server's first place is joined.
                int.TryParse(places.Text, out int place);
                // Only after the join call returns is the address remembered as a saved server.
                Say(await UriLaunch.JoinAddressAsync(settings, Client, new() { ["address"] = server.Text }, Say, place));
                // An address already saved is not added again.
                if (settings.SavedServers.Contains(server.Text)) return;
                server.Items.Add(server.Text);
                Save(() => settings.SavedServers.Add(server.Text));
            })), 504, 211, 80, 26),
            Ui.At(Ui.Separator(), 12, 256, 736, 2),
            Ui.At(Check("Online mode", settings.OnlineMode, v => settings.OnlineMode = v), 12, 270, 100, 24),
            Ui.At(onlineUrl, 110, 270, 300, 24),
        });
        return page;
    }

    private Panel HostPage()
    {
        var page = new Panel();
        // Starts with the same clients and selection as PLAY, but the no-op store means a choice
        // here is never saved.
        hostClient = Choice(client.Items.Cast<object>(), client.SelectedItem, _ => { });
        // Starts on the baseplate and stores nothing; it only feeds the Add button.
        hostMap = Maps("", _ => { });
        hostPlaces.Items.AddRange(settings.HostPlaces.ToArray());
        hostPlaces.FormattingEnabled = true;
        hostPlaces.Format += Baseplate;
        // Saved on each keystroke; tokens that don't parse as long are dropped, so "12, x 34"
        // saves [12, 34].
        var banned = Field(string.Join(", ", settings.BannedIds), v => settings.BannedIds =
            v.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(id => long.TryParse(id, out _)).Select(long.Parse).ToList());
        banned.PlaceholderText = "User IDs, separated by commas";
        var publicAddress = Field(settings.PublicAddress, v => settings.PublicAddress = v);
        publicAddress.PlaceholderText = "The address the website sees";
        var start = GamesView.PlayButton("Start");
        // The same button starts and stops the server.
        start.Click += async (_, _) => await StartOrStop(start);
        page.Controls.AddRange(new Control[]
        {
            Ui.At(new Label { Text = "Client" }, 12, 12, 90, 18),
            Ui.At(hostClient, 110, 8, 200, 24),
            Ui.At(new Label { Text = "Port" }, 330, 12, 40, 18),
            Ui.At(Number(1, 65535, settings.HostPort, v => settings.HostPort = v), 374, 8, 80, 24),
            Ui.At(new Label { Text = "Max players" }, 474, 12, 80, 18),
            Ui.At(Number(1, 100, settings.MaxPlayers, v => settings.MaxPlayers = v), 558, 8, 60, 24),
            Ui.At(new Label { Text = "Banned IDs" }, 12, 48, 90, 18),
            Ui.At(banned, 110, 44, 344, 24),
            Ui.At(new Label { Text = "Places" }, 12, 84, 90, 18),
            Ui.At(hostPlaces, 110, 80, 260, 112),
            Ui.At(hostMap, 378, 80, 200, 24),
            Ui.At(Ui.Button("Add", (_, _) => { hostPlaces.Items.Add(hostMap.SelectedItem); StorePlaces(); }), 586, 79, 70, 26),
            Ui.At(Ui.Button("Remove", (_, _) =>
            {
                // Without a selection nothing is removed.
                if (hostPlaces.SelectedIndex < 0) return;
                hostPlaces.Items.RemoveAt(hostPlaces.SelectedIndex);
                StorePlaces();
            }), 378, 110, 80, 26),
            Ui.At(new Label { Text = "Public address" }, 12, 208, 96, 18),
            Ui.At(publicAddress, 110, 204, 200, 24),
            Ui.At(new Label { Text = "Server FPS" }, 12, 244, 90, 18),
            Ui.At(Choice(new object[] { 30, 60, 80, 120 }, settings.ServerFpsSetting, v => settings.ServerFpsSetting = (int)v), 110, 240, 80, 24),
            Ui.At(Check("List on the website", settings.ListServersOnSite, v => settings.ListServersOnSite = v), 210, 240, 200, 24),
            Ui.At(start, 110, 278, 120, 32),
            Ui.At(hostLog, 110, 320, 640, 150),
        });
        return page;
    }

    private Panel CharacterPage()
    {
        var page = new Panel();
        page.Controls.AddRange(new Control[]
        {
            Ui.At(look, 12, 8, 240, 360),
            Ui.At(lookFor, 270, 12, 400, 18),
            Ui.At(Ui.Button("Customize...", (_, _) => Customize()), 270, 40, 120, 30),
        });
        return page;
    }

    private Panel SettingsPage()
    {
        var page = new Panel();
        // The leading empty choice is shown as "Screen size" by the Format handler.
        var resolution = Choice(new[] { "" }.Concat(GraphicsSettings.ResolutionChoices()), settings.FullscreenResolution, v => settings.FullscreenResolution = (string)v);
        resolution.FormattingEnabled = true;
        resolution.Format += (_, e) => { if ((string)e.ListItem == "") e.Value = "Screen size"; };
        var name = new TextBox { Text = settings.SiteUserName };
        // The password is never saved; it is only passed to LogInAsync.
        var password = new TextBox { UseSystemPasswordChar = true };
        page.Controls.AddRange(new Control[]
        {
            Ui.At(Ui.Label("GRAPHICS", true), 12, 8, 200, 18),
            Ui.At(new Label { Text = "Max FPS (0: no cap)" }, 12, 36, 130, 18),
            Ui.At(Number(0, 240, settings.MaxFps, v => settings.MaxFps = v), 150, 32, 70, 24),
            Ui.At(Check("Smooth motion", settings.SmoothMotion, v => settings.SmoothMotion = v), 12, 62, 250, 22),
            Ui.At(Check("Free cursor", settings.FreeCursor, v => settings.FreeCursor = v), 12, 86, 250, 22),
            Ui.At(Check("Low-latency input", settings.LowLatencyInput, v => settings.LowLatencyInput = v), 12, 110, 250, 22),
            Ui.At(new Label { Text = "Antialiasing" }, 12, 144, 130, 18),
            Ui.At(Choice(GraphicsSettings.AntialiasingChoices.Cast<object>(), settings.Antialiasing, v => settings.Antialiasing = (int)v), 150, 140, 80, 24),
            Ui.At(new Label { Text = "Shadows" }, 12, 176, 130, 18),
            Ui.At(Choice(GraphicsSettings.ShadowChoices, settings.Shadows, v => settings.Shadows = (string)v), 150, 172, 100, 24),
            Ui.At(new Label { Text = "Fullscreen size" }, 12, 208, 130, 18),
            Ui.At(resolution, 150, 204, 120, 24),
            Ui.At(Check("Modern memory mode", settings.ModernMemoryMode, v => settings.ModernMemoryMode = v), 12, 238, 250, 22),
            Ui.At(Check("Shaders (beta)", settings.Shaders, v => { settings.Shaders = v; settings.ApplyShaderSwitch(); }), 12, 262, 250, 22),
            Ui.At(Check("Show what I play in Discord", settings.DiscordStatus, v => settings.DiscordStatus = v), 12, 286, 250, 22),
            Ui.At(Check("Beta mode", settings.BetaMode, v => settings.BetaMode = v), 12, 310, 250, 22),
            Ui.At(Ui.Label("ACCOUNT", true), 400, 8, 200, 18),
            Ui.At(new Label { Text = "Website" }, 400, 36, 76, 18),
            Ui.At(Field(settings.SiteUrl, v => settings.SiteUrl = v), 480, 32, 270, 24),
            Ui.At(new Label { Text = "Name" }, 400, 72, 76, 18),
            Ui.At(name, 480, 68, 160, 24),
            Ui.At(new Label { Text = "Password" }, 400, 104, 76, 18),
            Ui.At(password, 480, 100, 160, 24),
            Ui.At(Ui.Button("Log in", async (_, _) => await Try(async () =>
            {
                var login = await SiteClient.LogInAsync(settings, name.Text, password.Text);
                // Token and name are set inside one Save, so both are written together.
                Save(() => { settings.SiteToken = login.Token; settings.SiteUserName = login.Name; });
                SwitchToApp?.Invoke();
            })), 480, 134, 80, 28),
            Ui.At(Ui.Button("Link...", (_, _) => { if (AppLink.Run(this, settings)) SwitchToApp?.Invoke(); }), 570, 134, 80, 28),
            Ui.At(new Label { Text = settings.SiteToken.Length > 0 ? "Linked as " + settings.SiteUserName + "." : "Not linked.", ForeColor = Color.DimGray }, 400, 172, 350, 18),
        });
        return page;
    }

    /// <summary>
    /// The PLAY page's selection, used by Solo, Join, Customize and the look.
    /// </summary>
    private ClientProfile Client => (ClientProfile)client.SelectedItem;

    /// <summary>
    /// Launches the saved map as "place"; studio tells Studio apart from Play Solo.
    /// </summary>
    private Task Solo(bool studio) => Try(async () =>
        Say(await UriLaunch.SoloAsync(settings, Client, new() { ["place"] = settings.SelectedMap }, studio, Say)));

    private string Description()
    {
        // A map not found in the library gives an empty description.
        string path = MapLibrary.FindByName(settings.MapsFolder, settings.SelectedMap);
        return path == null ? "" : MapLibrary.Description(path);
    }

    private void Import()
    {
        using var dialog = new OpenFileDialog { Filter = "Places|*.rbxl;*.rbxl.bz2" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            string name = MapLibrary.DisplayName(MapLibrary.Import(settings.MapsFolder, dialog.FileName));
            // Both map lists are rebuilt so the new map appears on PLAY and on HOST.
            foreach (var list in new[] { map, hostMap }) { list.Items.Clear(); list.Items.AddRange(MapNames()); }
            // Selecting the name raises the box's change handler, which saves it as SelectedMap
            // and refreshes the description.
            map.SelectedItem = name;
            Say("Imported " + name + ".");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say(ex.Message); }
    }

    // The map library by name; the empty name stands for a baseplate.
    private object[] MapNames() => new[] { "" }.Concat(Directory.Exists(settings.MapsFolder)
        ? Directory.EnumerateFiles(settings.MapsFolder, "*", SearchOption.AllDirectories).Where(MapLibrary.IsMap)
            .Select(MapLibrary.DisplayName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n)
        : Enumerable.Empty<string>()).ToArray();

    private ComboBox Maps(string value, Action<object> store)
    {
        var box = Choice(MapNames(), value, store);
        box.FormattingEnabled = true;
        box.Format += Baseplate;
        return box;
    }

    private static void Baseplate(object sender, ListControlConvertEventArgs e)
    { if ((string)e.ListItem == "") e.Value = "Baseplate"; }

    /// <summary>
    /// Replaces the saved host places with the list box's current contents, in their order.
    /// </summary>
    private void StorePlaces() => Save(() => settings.HostPlaces = hostPlaces.Items.Cast<string>().ToList());

    private async Task StartOrStop(Button button)
    {
        // A running server means this click is a stop.
        if (service != null)
        {
            service.Dispose();
            service = null;
            button.Text = "Start";
            Say("The server stopped.");
            return;
        }
        // Disabled while starting, so a second click can't start a second server.
        button.Enabled = false;
        await Try(async () =>
        {
            var profile = (ClientProfile)hostClient.SelectedItem;
            await UriLaunch.CheckClient(settings, profile, Say);
            // Each saved place name is turned into a map through MapFor, the same way links name
            // places.
            var maps = settings.HostPlaces.Select(name => UriLaunch.MapFor(settings, new() { ["place"] = name })).ToList();
            // Listed on the website under its first place's name.
            var hosting = new GameService(new GameService.Options(profile, settings, settings.HostPort, settings.MaxPlayers, settings.BannedIds)
            { SiteName = settings.ListServersOnSite ? (maps.FirstOrDefault() is { } first ? MapLibrary.DisplayName(first) : "Baseplate") : null });
            // Log lines are posted to the UI thread before they are appended to the text box.
            hosting.Log += line => BeginInvoke(new Action(() => hostLog.AppendText(line + Environment.NewLine)));
            // A host that fails to start is disposed before the error goes on to Try, so no
            // half-started service is kept.
            try { hosting.Host(maps); }
            catch { hosting.Dispose(); throw; }
            // The service is kept only once Host has returned.
            service = hosting;
            button.Text = "Stop";
            Say("Hosting on port " + settings.HostPort + ".");
        });
        button.Enabled = true;
    }

    private void Customize()
    {
        var profile = Client;
        using var form = new CustomizeForm(settings, profile, settings.PlayerName);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // The 2007 client keeps its own appearance; every other year shares one.
        if (profile.Year == "2007") settings.Appearance2007 = form.Result;
        else settings.Appearance = form.Result;
        settings.Save();
        // The dialog's portrait is shown as it is rather than redrawn.
        ShowLook(form.Portrait);
    }

    // The portrait from Customize when there is one, else the look drawn in its body colours.
    private void ShowLook(Image? portrait = null)
    {
        // The old image is disposed only after the new one is in place.
        var old = look.Image;
        look.Image = portrait ?? Avatar.Draw(240, 360, settings.AppearanceFor(Client.Year));
        old?.Dispose();
        lookFor.Text = "Your look in the " + Client + " client";
    }

    // A launch or a site call: what goes wrong is shown in the status line, and the window stays.
    private async Task Try(Func<Task> work)
    {
        // Exception types not listed here are not caught and reach the caller.
        try { await work(); }
        catch (Exception ex) when (ex is SiteClient.SiteException or InvalidOperationException or ArgumentException
            or IOException or Win32Exception) { Say(ex.Message); }
    }

    // Progress can come from other threads.
    private void Say(string text)
    {
        // A call from another thread posts itself back to the UI thread and returns at once.
        if (InvokeRequired) BeginInvoke(new Action<string>(Say), text);
        else status.Text = text;
    }

    private void Save(Action change)
    {
        // The change is applied first, and then all of the settings are saved.
        change();
        settings.Save();
    }

    private TextBox Field(string text, Action<string> store)
    {
        var box = new TextBox { Text = text };
        box.TextChanged += (_, _) => Save(() => store(box.Text));
        return box;
    }

    private CheckBox Check(string text, bool value, Action<bool> store)
    {
        var box = new CheckBox { Text = text, Checked = value };
        box.CheckedChanged += (_, _) => Save(() => store(box.Checked));
        return box;
    }

    private NumericUpDown Number(int min, int max, int value, Action<int> store)
    {
        // The saved value is clamped so the box accepts it; a saved port of 0 shows 1 but is
        // stored only when the value changes.
        var box = new NumericUpDown { Minimum = min, Maximum = max, Value = MathEx.Clamp(value, min, max) };
        box.ValueChanged += (_, _) => Save(() => store((int)box.Value));
        return box;
    }

    // A value not among the choices shows the first one.
    private ComboBox Choice(IEnumerable<object> items, object value, Action<object> store)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items.ToArray());
        box.SelectedItem = value;
        // Empty item lists leave nothing selected.
        if (box.SelectedIndex < 0 && box.Items.Count > 0) box.SelectedIndex = 0;
        box.SelectedIndexChanged += (_, _) => Save(() => store(box.SelectedItem));
        return box;
    }
}
