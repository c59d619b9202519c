/*
 * Shows the site's games as tiles in a scrolling grid, with a toolbar for sort order, client year
 * and search text. Refresh fetches the list through SiteClient.GamesAsync, drops responses that a
 * newer request has overtaken, and rebuilds every tile. Each tile loads its thumbnail
 * asynchronously into a cache shared across refreshes. Play polls the site for a join ticket until
 * one arrives or 90 seconds pass, then StartTicket relaunches the launcher executable in play
 * mode. Progress and errors are reported through the Status event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RevivalLauncher;

public sealed class GamesView : UserControl
{
    private readonly FlowLayoutPanel grid = new() { AutoScroll = true, BackColor = Color.White };
    private readonly ComboBox sort = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox year = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox search = new() { PlaceholderText = "Search games" };
    private readonly Label summary = new() { ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// Thumbnails keyed by game id, already scaled to tile size, so rebuilt tiles reuse them
    /// without downloading again; emptied wholesale once it holds more than 200.
    /// </summary>
    private readonly Dictionary<long, Image> pictures = [];
    private readonly LauncherSettings settings;
    /// <summary>
    /// Key is what the site receives and Label is what the combo box shows; the constructor adds
    /// labels in this order, so the combo index selects the matching key.
    /// </summary>
    private static readonly (string Key, string Label)[] Sorts =
    [
        ("activity", "Popular now"), ("popular", "Most visited"), ("recent", "Newest"),
    ];
    /// <summary>
    /// Each Refresh takes the next number from this counter, and its result is applied only if the
    /// number is still the latest, so a slow earlier response cannot overwrite a newer one.
    /// </summary>
    private int requests;
    /// <summary>
    /// Time of the last load attempt; MinValue marks the list as stale so the next unforced Refresh
    /// loads.
    /// </summary>
    private DateTime loaded = DateTime.MinValue;
    /// <summary>
    /// True while any tile's Play is polling, so clicks on other tiles are ignored until it
    /// finishes.
    /// </summary>
    private bool joining;
    public event Action<string>? Status;
    private readonly int tileWidth;

    public GamesView(LauncherSettings settings, int tileWidth = 150, bool bordered = true)
    {
        this.settings = settings;
        this.tileWidth = tileWidth;
        foreach (var choice in Sorts)
        {
            sort.Items.Add(choice.Label);
        }

        sort.SelectedIndex = 0;
        sort.SelectedIndexChanged += (_, _) => Refresh(true);
        // The 2007 and 2011 entries appear only in beta mode and only when ClientProfile.Find
        // returns a profile for that year.
        List<string> years = ["All years"];
        if (settings.IsBeta && ClientProfile.Find("2007", true) != null)
        {
            years.Add("2007");
        }

        years.AddRange(["2008", "2009", "2010"]);
        if (settings.IsBeta && ClientProfile.Find("2011", true) != null)
        {
            years.Add("2011");
        }

        year.Items.AddRange([.. years]);
        year.SelectedIndex = 0;
        year.SelectedIndexChanged += (_, _) => Refresh(true);
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                Refresh(true);
            }
        };

        Panel bar = new() { Dock = DockStyle.Top, Height = 30 };
        bar.Controls.Add(Ui.At(sort, 0, 3, 120, 22));
        bar.Controls.Add(Ui.At(year, 126, 3, 90, 22));
        bar.Controls.Add(Ui.At(search, 222, 3, 150, 22));
        bar.Controls.Add(Ui.At(Ui.Button("Search", (_, _) => Refresh(true)), 376, 2, 60, 24));
        bar.Controls.Add(Ui.At(Ui.Button("Refresh", (_, _) => Refresh(true)), 440, 2, 60, 24));
        summary.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bar.Controls.Add(Ui.At(summary, 504, 6, 140, 18));
        // Keeps the summary label pinned 4 pixels from the bar's right edge as the bar resizes.
        bar.Resize += (_, _) => summary.Left = bar.Width - summary.Width - 4;
        grid.Dock = DockStyle.Fill;
        if (bordered)
        {
            grid.BorderStyle = BorderStyle.FixedSingle;
        }

        // The grid is added before the bar because docking processes later-added controls first,
        // letting the bar claim the top before the grid fills the rest.
        Controls.Add(grid);
        Controls.Add(bar);
    }

    private void Say(string text) => Status?.Invoke(text);

    /// <summary>
    /// Does nothing without a site token; unforced calls are also skipped within 30 seconds of the
    /// last attempt.
    /// </summary>
    public async void Refresh(bool force = false)
    {
        if (settings.SiteToken.Length == 0 || (!force && DateTime.UtcNow - loaded < TimeSpan.FromSeconds(30)))
        {
            return;
        }

        // Stamped before awaiting so unforced calls made during the download are skipped too.
        loaded = DateTime.UtcNow;
        int request = ++requests;
        summary.Text = "Loading games...";
        // Maps the year label to the site's client version: "2009" becomes "2009M", and "All
        // years" sends an empty string.
        string version = year.SelectedItem?.ToString() switch
        {
            "2007" => "2007", "2008" => "2008", "2009" => "2009M", "2010" => "2010", "2011" => "2011", _ => "",
        };
        List<SiteClient.Game> games;
        try
        {
            // Math.Max turns a SelectedIndex of -1 into the first sort.
            games = await SiteClient.GamesAsync(settings, Sorts[Math.Max(0, sort.SelectedIndex)].Key, search.Text.Trim(), version);
        }
        catch (SiteClient.SiteException ex)
        {
            // Only the latest request may show its error; clearing loaded lets the next unforced
            // Refresh retry at once.
            if (request == requests)
            {
                summary.Text = ex.Message;
                loaded = DateTime.MinValue;
            }
            return;
        }

        // Tiles are left alone if a newer request started or the control was disposed during the
        // await.
        if (request != requests || IsDisposed)
        {
            return;
        }

        // For games with 2, 0 and 1 playing this shows "3 people playing"; exactly 1 uses the
        // singular.
        int playing = games.Sum(g => g.Playing);
        summary.Text = playing == 1 ? "1 person playing" : $"{playing} people playing";
        grid.SuspendLayout();
        foreach (Control tile in grid.Controls.Cast<Control>().ToList())
        {
            grid.Controls.Remove(tile);
            tile.Dispose();
        }

        if (games.Count == 0)
        {
            grid.Controls.Add(Ui.At(Ui.Label("No games found.", false), 0, 0, 300, 20));
        }

        foreach (SiteClient.Game game in games)
        {
            grid.Controls.Add(Tile(game));
        }

        grid.ResumeLayout();
    }

    /// <summary>
    /// Removes and disposes all tiles and marks the list stale, so the next Refresh loads even
    /// without force.
    /// </summary>
    public void Reset()
    {
        loaded = DateTime.MinValue;
        foreach (Control tile in grid.Controls.Cast<Control>().ToList())
        {
            grid.Controls.Remove(tile);
            tile.Dispose();
        }
    }

    private Control Tile(SiteClient.Game game)
    {
        int width = tileWidth;
        // Keeps a 150:94 thumbnail ratio with integer division: width 150 gives 94, width 200
        // gives 125.
        int thumbHeight = width * 94 / 150;
        // 74 extra pixels hold the name (+2), status (+18) and creator (+33) lines and the
        // 24-pixel button at +49.
        Panel tile = Ui.At(new Panel { Margin = new Padding(5) }, 0, 0, width, thumbHeight + 74);
        PictureBox thumb = Ui.At(new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Gainsboro,
            Cursor = Cursors.Hand,
        }, 0, 0, width, thumbHeight);
        thumb.Click += (_, _) => OpenWebsite(settings, $"Place.aspx?id={game.Id}", Say);
        ToolTip tip = new ToolTip();
        tip.SetToolTip(thumb, "See this game on the website");
        // The tile's tooltip goes with it when a refresh disposes the tile.
        thumb.Disposed += (_, _) => tip.Dispose();
        if (pictures.TryGetValue(game.Id, out Image? existing))
        {
            thumb.Image = existing;
        }
        else
        {
            LoadPicture(game.Id, thumb);
        }

        tile.Controls.Add(thumb);
        tile.Controls.Add(Ui.At(new Label { Text = game.Name, Font = new Font("Segoe UI", 8.25F, FontStyle.Bold), AutoEllipsis = true }, 0, thumbHeight + 2, width, 16));
        // Only an explicit Available of false shows the red host-offline text; otherwise players
        // take precedence, then a running server, then the visit count with thousands separators.
        tile.Controls.Add(Ui.At(new Label { Text = game.Available == false ? $"No {game.Client} host online" : game.Playing > 0 ? $"{game.Playing} playing" : game.Running ? "Server online" : $"{game.Visits:N0} visits", ForeColor = game.Available == false ? Color.DarkRed : game.Playing > 0 || game.Running ? Color.FromArgb(26, 138, 26) : Color.DimGray, AutoEllipsis = true }, 0, thumbHeight + 18, width, 15));
        tile.Controls.Add(Ui.At(new Label { Text = $"By {game.Creator} · {game.Client}", ForeColor = Color.DimGray, AutoEllipsis = true }, 0, thumbHeight + 33, width, 15));
        Button play = Ui.At(PlayButton("Play"), 0, thumbHeight + 49, width, 24);
        if (game.Available == false)
        {
            play.Enabled = false;
            play.Text = "Host offline";
        }

        play.Click += async (_, _) => await Play(game, play);
        tile.Controls.Add(play);
        return tile;
    }

    /// <summary>The green play button.</summary>
    public static Button PlayButton(string text) => new()
    {
        Text = text,
        BackColor = Color.FromArgb(2, 161, 2),
        ForeColor = Color.White,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderColor = Color.FromArgb(1, 120, 1) },
    };

    private async void LoadPicture(long id, PictureBox box)
    {
        // A null result means no picture; the box may also have been disposed by a refresh while
        // downloading.
        byte[]? bytes = await SiteClient.PlacePictureAsync(settings, id);
        if (bytes == null || box.IsDisposed)
        {
            return;
        }

        try
        {
            using MemoryStream stream = new(bytes);
            using Image image = Image.FromStream(stream);
            // Scaled to the box's size once, so cached copies match tiles of this width.
            Bitmap thumb = new(image, box.Width, box.Height);
            if (pictures.Count > 200)
            {
                pictures.Clear();
            }

            pictures[id] = thumb;
            box.Image = thumb;
        }
        catch (ArgumentException)
        {
            // The downloaded data could not be decoded as an image.
        }
    }

    private async Task Play(SiteClient.Game game, Button button)
    {
        // Stops a second join from starting while one is still polling.
        if (joining)
        {
            return;
        }

        joining = true;
        button.Enabled = false;
        try
        {
            Say($"Joining {game.Name}...");
            DateTime started = DateTime.UtcNow;
            string? ticket;
            // A null ticket means no server is ready yet: it polls every 2 seconds, reporting
            // elapsed seconds, and gives up once more than 90 seconds have passed since the first
            // attempt.
            while ((ticket = await SiteClient.PlayTicketAsync(settings, game.Id)) == null)
            {
                if (DateTime.UtcNow - started > TimeSpan.FromSeconds(90))
                {
                    Say("The server didn't start in time. Please try again in a moment.");
                    return;
                }

                Say($"Starting a server for {game.Name}... ({(int)(DateTime.UtcNow - started).TotalSeconds} s)");
                await Task.Delay(2000);
            }

            StartTicket(ticket, settings);
            Say($"Starting {game.Name}...");
        }
        catch (Exception ex) when (ex is SiteClient.SiteException or System.ComponentModel.Win32Exception)
        {
            Say(ex.Message);
        }
        finally
        {
            // Runs on success, error and timeout alike, so the button is always re-enabled.
            joining = false;
            button.Enabled = true;
        }
    }

    /// <summary>Start a ticket by relaunching the launcher in play mode.</summary>
    public static void StartTicket(string ticket, LauncherSettings? settings = null)
    {
        // In beta mode the arguments also carry the beta flag and the URL-escaped site address;
        // otherwise only the ticket is passed.
        string profile = settings?.IsBeta == true ? $"+beta:1+site:{Uri.EscapeDataString(settings.SiteUrl)}" : "";
        ProcessStartInfo info = new(Application.ExecutablePath, $"legacyblox:1+launchmode:play+ticket:{ticket}{profile}")
        {
            UseShellExecute = false,
        };
        // Disposing the Process object only releases the handle; the started launcher keeps
        // running.
        Process.Start(info)?.Dispose();
    }

    /// <summary>Open a page on the website in the default browser.</summary>
    public static void OpenWebsite(LauncherSettings settings, string path, Action<string> onError)
    {
        try
        {
            // Resolves the relative path against the site's base address, and shell execution
            // opens it in the default browser; only SiteException and Win32Exception are passed to
            // onError.
            ProcessStartInfo info = new(new Uri(SiteClient.Base(settings), path).ToString()) { UseShellExecute = true };
            Process.Start(info)?.Dispose();
        }
        catch (Exception ex) when (ex is SiteClient.SiteException or System.ComponentModel.Win32Exception)
        {
            onError(ex.Message);
        }
    }
}
