// Stands in for the game website's server list: host heartbeats, join tickets to those servers, and in-game presence.
namespace StubSite;

/// <summary>A game server as its last heartbeat described it.</summary>
public sealed class Server {
    public long Owner { get; set; }
    public string Name { get; set; } = "";
    public string Client { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string[] Places { get; set; } = [];
    public int Players { get; set; }
    public int MaxPlayers { get; set; }
    public DateTime Seen { get; set; }
}

/// <summary>A join ticket: who may join which place (index into the server's places) of which server.</summary>
public sealed class Ticket {
    public string Token { get; set; } = "";
    public long UserId { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public int Place { get; set; }
    public string PlaceName { get; set; } = "";
    /// <summary>The site game the place is, or 0 for a place the site doesn't list.</summary>
    public long GameId { get; set; }
    public string Client { get; set; } = "";
    public string Server { get; set; } = "";
    /// <summary>What the game reports its presence with, once the ticket is redeemed.</summary>
    public string PresenceToken { get; set; } = "";
    public DateTime Created { get; set; }
    public bool Playing { get; set; }
    public DateTime PlayingSeen { get; set; }
}

public sealed partial class Site {
    /// <summary>Servers by "host:port".</summary>
    public Dictionary<string, Server> Servers { get; } = [];
    public Dictionary<string, Ticket> Tickets { get; } = [];
    /// <summary>A server without a heartbeat for this long is gone.</summary>
    static readonly TimeSpan ServerTimeout = TimeSpan.FromMinutes(2);
    /// <summary>Presence beats come every 15 seconds.</summary>
    static readonly TimeSpan PresenceTimeout = TimeSpan.FromSeconds(45);

    public IEnumerable<Server> LiveServers() => Servers.Values.Where(s => DateTime.UtcNow - s.Seen < ServerTimeout);

    public Ticket NewTicket(Account account, Server server, int place) {
        string placeName = server.Places[place];
        Game? game = Games.FirstOrDefault(g => PublishedName(g) == placeName);
        Ticket ticket = new() {
            Token = NewToken(), UserId = account.Id, Host = server.Host, Port = server.Port, Place = place,
            PlaceName = game?.Name ?? placeName, GameId = game?.Id ?? 0, Client = server.Client, Server = server.Name,
            PresenceToken = NewToken(), Created = DateTime.UtcNow,
        };
        Tickets[ticket.Token] = ticket;
        return ticket;
    }

    /// <summary>The ticket of the game the account reports playing now, if any.</summary>
    public Ticket? PlayingNow(Account account) =>
        Tickets.Values.Where(t => t.UserId == account.Id && t.Playing && DateTime.UtcNow - t.PlayingSeen < PresenceTimeout)
            .OrderByDescending(t => t.PlayingSeen).FirstOrDefault();

    sealed record Heartbeat(string Name, string Client, string? Host, int Port, string[] Places, int Players, int MaxPlayers);

    /// <summary>Keeps the server; with no host given it is the address the heartbeat came from.</summary>
    [Route("POST", "api/servers/heartbeat")]
    static object ServerHeartbeat(Call c) {
        Account account = c.Account;
        Heartbeat beat = c.Body<Heartbeat>();
        string host = string.IsNullOrWhiteSpace(beat.Host) ? c.Request.RemoteEndPoint.Address.ToString() : beat.Host!.Trim();
        c.Site.Servers[host + ":" + beat.Port] = new Server {
            Owner = account.Id, Name = beat.Name ?? "", Client = beat.Client ?? "", Host = host, Port = beat.Port,
            Places = beat.Places ?? [], Players = beat.Players, MaxPlayers = beat.MaxPlayers, Seen = DateTime.UtcNow,
        };
        return new { };
    }

    sealed record StopRequest(int Port);

    [Route("POST", "api/servers/stop")]
    static object ServerStop(Call c) {
        Account account = c.Account;
        int port = c.Body<StopRequest>().Port;
        foreach (string key in c.Site.Servers.Where(s => s.Value.Owner == account.Id && s.Value.Port == port).Select(s => s.Key).ToList())
            c.Site.Servers.Remove(key);
        return new { };
    }

    sealed record JoinRequest(string Host, int Port, int Place);

    /// <summary>A ticket to a place of a live server named by address. Its answer's values are all strings.</summary>
    [Route("POST", "api/join/request")]
    static object JoinServer(Call c) {
        Account account = c.Account;
        JoinRequest request = c.Body<JoinRequest>();
        Server server = c.Site.LiveServers().FirstOrDefault(s => s.Host == request.Host && s.Port == request.Port)
            ?? throw new SiteError(404, "That server isn't online.");
        if (request.Place < 0 || request.Place >= server.Places.Length)
            throw new SiteError(404, "That server has no such place.");
        return new Dictionary<string, string> { ["ticket"] = c.Site.NewTicket(account, server, request.Place).Token };
    }

    sealed record FriendJoinRequest(long FriendId);

    /// <summary>A ticket to where a friend plays now; no ticket once their game has ended.</summary>
    [Route("POST", "api/launcher/friends/join")]
    static object JoinFriend(Call c) {
        Account account = c.Account;
        long id = c.Body<FriendJoinRequest>().FriendId;
        Account friend = c.Site.Accounts.FirstOrDefault(a => a.Id == id && account.Friends.Contains(a.Name, StringComparer.OrdinalIgnoreCase))
            ?? throw new SiteError(404, "That player isn't your friend.");
        Ticket? theirs = c.Site.PlayingNow(friend);
        Server? server = theirs == null ? null : c.Site.LiveServers().FirstOrDefault(s => s.Host == theirs.Host && s.Port == theirs.Port);
        return server == null || theirs!.Place >= server.Places.Length
            ? new { } : (object)new { ticket = c.Site.NewTicket(account, server, theirs.Place).Token };
    }

    sealed record PresenceBeat(string Token, bool Playing);

    /// <summary>The game's "still playing" beat, sent with its ticket's presence token and no sign-in.</summary>
    [Route("POST", "api/presence/game")]
    static object Presence(Call c) {
        PresenceBeat beat = c.Body<PresenceBeat>();
        Ticket ticket = c.Site.Tickets.Values.FirstOrDefault(t => t.PresenceToken.Length > 0 && t.PresenceToken == beat.Token)
            ?? throw new SiteError(404, "Unknown presence token.");
        ticket.Playing = beat.Playing;
        ticket.PlayingSeen = DateTime.UtcNow;
        return new { };
    }
}
