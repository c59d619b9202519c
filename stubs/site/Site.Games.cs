// Stands in for the game website's games: the list, play tickets, place files for owners and hosts, and place thumbnails.
using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace StubSite;

public sealed class Game {
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The owning account's name.</summary>
    public string Creator { get; set; } = "";
    public string Client { get; set; } = "2008";
    public long Visits { get; set; }
    public DateTime Created { get; set; }
    /// <summary>The place file under data/places, or null when the game has none.</summary>
    public string? Place { get; set; }
    /// <summary>The file of a published game, kept in memory; Place then only gives its extension.</summary>
    public byte[]? Upload { get; set; }
}

public sealed partial class Site {
    public List<Game> Games { get; }

    public Game GameWith(long id) => Games.FirstOrDefault(g => g.Id == id) ?? throw new SiteError(404, "No such game.");

    public byte[]? PlaceBytes(Game game) =>
        game.Upload ?? (game.Place == null ? null : File.ReadAllBytes(Path.Combine(DataFolder, "places", game.Place)));

    /// <summary>32 hex digits of the file's hash plus its extension: a new file gives a new revision.</summary>
    public string? Revision(Game game) {
        byte[]? bytes = PlaceBytes(game);
        if (bytes == null) return null;
        using MD5 md5 = MD5.Create();
        return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2"))) + Path.GetExtension(game.Place);
    }

    /// <summary>The name a host offers a published game under, in its heartbeat's places.</summary>
    public static string PublishedName(Game game) => "Published - " + game.Id;

    [Route("GET", "api/launcher/games")]
    static object GameList(Call c) {
        _ = c.Account;
        string search = c.Query("q").Trim(), client = c.Query("client");
        List<Server> live = c.Site.LiveServers().ToList();
        var games = c.Site.Games
            .Where(g => (client.Length == 0 || g.Client == client)
                && (search.Length == 0 || g.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || g.Creator.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
            .Select(g => new {
                id = g.Id, name = g.Name, creator = g.Creator, client = g.Client, visits = g.Visits,
                playing = c.Site.Accounts.Count(a => c.Site.PlayingNow(a)?.GameId == g.Id),
                available = live.Any(s => s.Client == g.Client),
                running = live.Any(s => s.Client == g.Client && s.Places.Contains(PublishedName(g))),
                created = g.Created,
            });
        games = c.Query("sort") switch {
            "popular" => games.OrderByDescending(g => g.visits),
            "recent" => games.OrderByDescending(g => g.created),
            _ => games.OrderByDescending(g => g.playing).ThenByDescending(g => g.running).ThenByDescending(g => g.visits),
        };
        return games.ToList();
    }

    sealed record PlayRequest(long PlaceId);

    /// <summary>
    /// A ticket to the live server that offers the game; while a host for its client is up but
    /// doesn't offer it yet, no ticket and "starting".
    /// </summary>
    [Route("POST", "api/launcher/play")]
    static object Play(Call c) {
        Account account = c.Account;
        Game game = c.Site.GameWith(c.Body<PlayRequest>().PlaceId);
        List<Server> hosts = c.Site.LiveServers().Where(s => s.Client == game.Client).ToList();
        if (hosts.Count == 0) throw new SiteError(409, $"No {game.Client} host is online.");
        Server? server = hosts.FirstOrDefault(s => s.Places.Contains(PublishedName(game)));
        if (server == null) return new { starting = true };
        game.Visits++;
        Ticket ticket = c.Site.NewTicket(account, server, Array.IndexOf(server.Places, PublishedName(game)));
        return new { ticket = ticket.Token, starting = false };
    }

    /// <summary>The signed-in player's own place file.</summary>
    [Route("GET", "api/places/file")]
    static object OwnPlace(Call c) {
        Account account = c.Account;
        Game? game = c.Site.Games.FirstOrDefault(g => g.Id == c.Number("id") && g.Creator == account.Name && g.Place != null);
        return new Reply(200, "application/octet-stream",
            (game == null ? null : c.Site.PlaceBytes(game)) ?? throw new SiteError(404, "This place isn't in your account."));
    }

    /// <summary>The games of a client that have a place file, for hosts to offer.</summary>
    [Route("GET", "api/host/places")]
    static object HostPlaces(Call c) {
        _ = c.Account;
        return c.Site.Games.Where(g => g.Client == c.Query("client") && g.Place != null)
            .Select(g => new { id = g.Id, revision = c.Site.Revision(g), name = g.Name }).ToList();
    }

    [Route("GET", "api/host/place/{id}")]
    static object HostPlace(Call c) {
        _ = c.Account;
        Game game = c.Site.GameWith(c.Number("id"));
        if (c.Site.Revision(game) is not { } revision || revision != c.Query("revision"))
            throw new SiteError(404, "That revision isn't this place's.");
        return new Reply(200, "application/octet-stream", c.Site.PlaceBytes(game)!);
    }

    /// <summary>The place seen from above: every part with a size and position, lowest first.</summary>
    [Route("GET", "Thumbs/UserPlace.ashx")]
    static object PlaceThumb(Call c) {
        Game game = c.Site.GameWith(c.Number("id"));
        byte[] bytes = c.Site.PlaceBytes(game) ?? throw new SiteError(404, "This game has no place yet.");
        var parts = XDocument.Load(new MemoryStream(bytes)).Descendants("Item")
            .Select(item => item.Element("Properties")?.Elements().ToList() ?? [])
            .Select(props => (At: Vector(props, "CFrame"), Size: Vector(props, "size"),
                Color: (int?)props.FirstOrDefault(p => (string?)p.Attribute("name") == "BrickColor") ?? 0))
            .Where(p => p.At != null && p.Size != null)
            .OrderBy(p => p.At![1] + p.Size![1] / 2).ToList();
        Bitmap picture = new(320, 200);
        using Graphics g = Graphics.FromImage(picture);
        g.Clear(Color.FromArgb(120, 170, 220));
        if (parts.Count > 0) {
            float left = parts.Min(p => p.At![0] - p.Size![0] / 2), right = parts.Max(p => p.At![0] + p.Size![0] / 2);
            float top = parts.Min(p => p.At![2] - p.Size![2] / 2), bottom = parts.Max(p => p.At![2] + p.Size![2] / 2);
            float scale = Math.Min(300 / Math.Max(right - left, 1), 180 / Math.Max(bottom - top, 1));
            foreach (var part in parts) {
                using SolidBrush brush = new(c.Site.ColorOf(part.Color));
                g.FillRectangle(brush, 160 + (part.At![0] - part.Size![0] / 2 - (left + right) / 2) * scale,
                    100 + (part.At[2] - part.Size[2] / 2 - (top + bottom) / 2) * scale,
                    Math.Max(part.Size[0] * scale, 1), Math.Max(part.Size[2] * scale, 1));
            }
        }
        return Reply.Png(picture);
    }

    /// <summary>X, Y, Z of the named Vector3 or CoordinateFrame property.</summary>
    static float[]? Vector(List<XElement> props, string name) =>
        props.FirstOrDefault(p => (string?)p.Attribute("name") == name) is { } prop
            ? new[] { "X", "Y", "Z" }.Select(axis => float.Parse((string?)prop.Element(axis) ?? "0", CultureInfo.InvariantCulture)).ToArray()
            : null;
}
