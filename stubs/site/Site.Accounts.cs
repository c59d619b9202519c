// Stands in for the game website's accounts: sign-in, linking a launcher, friends and the synced app settings.
using System.Security.Cryptography;

namespace StubSite;

public sealed class Account {
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>A dedicated host's key, taken as a bearer token like a sign-in's.</summary>
    public string HostKey { get; set; } = "";
    public List<string> Friends { get; set; } = [];
    /// <summary>Names that asked to be friends and wait for an answer.</summary>
    public List<string> Requests { get; set; } = [];
    /// <summary>What the player wears, by client key ("2007" or "2008").</summary>
    public Dictionary<string, Look> Looks { get; set; } = [];
    public List<Item> Items { get; set; } = [];
    public List<SavedOutfit> Outfits { get; set; } = [];
    public AppSettings Settings { get; set; } = new();
}

/// <summary>The launcher's AppSettings record; defaults are a new account's.</summary>
public sealed class AppSettings {
    public int MaxFps { get; set; } = 60;
    public bool SmoothMotion { get; set; } = true;
    public bool FreeCursor { get; set; } = true;
    public int Antialiasing { get; set; }
    public string Shadows { get; set; } = "Automatic";
    public bool LowLatencyInput { get; set; } = true;
    public bool ModernMemoryMode { get; set; }
}

/// <summary>A link code a launcher waits on until a signed-in visitor opens its page.</summary>
public sealed class LinkCode {
    public string Code { get; set; } = "";
    public string Secret { get; set; } = "";
    public DateTime Expires { get; set; }
    public long UserId { get; set; }
    public string Token { get; set; } = "";
}

public sealed partial class Site {
    public List<LinkCode> Links { get; } = [];

    public Account? AccountNamed(string name) =>
        Accounts.FirstOrDefault(a => a.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A fresh sign-in token for the account.</summary>
    public string SignIn(Account account) {
        string token = NewToken();
        Tokens[token] = account.Id;
        return token;
    }

    sealed record LoginRequest(string Name, string Password);

    [Route("POST", "api/launcher/login")]
    static object Login(Call c) {
        LoginRequest request = c.Body<LoginRequest>();
        Account account = c.Site.AccountNamed(request.Name ?? "") is { } found && found.Password == request.Password
            ? found : throw new SiteError(401, "Wrong name or password.");
        return new { token = c.Site.SignIn(account), userId = account.Id, name = account.Name };
    }

    [Route("GET", "api/launcher/me")]
    static object Me(Call c) {
        Account account = c.Account;
        return new { userId = account.Id, name = account.Name, outfit = LookFor(account, c.Query("client")) };
    }

    [Route("POST", "api/launcher/link/start")]
    static object LinkStart(Call c) {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        byte[] bytes = new byte[8];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        LinkCode link = new() {
            Code = new string(bytes.Select(b => letters[b % letters.Length]).ToArray()),
            Secret = NewToken(),
            Expires = DateTime.UtcNow.AddMinutes(10),
        };
        c.Site.Links.Add(link);
        return new { code = link.Code, secret = link.Secret, url = "/link?code=" + link.Code };
    }

    /// <summary>
    /// The page a link start names, opened in a browser. The signed-in visitor is whoever
    /// "user" names; visiting links the code to that account.
    /// </summary>
    [Route("GET", "link")]
    static object LinkPage(Call c) {
        LinkCode link = c.Site.Links.FirstOrDefault(l => l.Code == c.Query("code").Replace("-", "").ToUpperInvariant() && l.Expires > DateTime.UtcNow)
            ?? throw new SiteError(404, "That code is unknown or has expired.");
        Account account = c.Site.AccountNamed(c.Query("user"))
            ?? throw new SiteError(401, "Log in first: add &user=<your name> to this address.");
        link.UserId = account.Id;
        return new { linked = true, code = link.Code, name = account.Name };
    }

    sealed record LinkPollRequest(string Code, string Secret);

    [Route("POST", "api/launcher/link/poll")]
    static object LinkPoll(Call c) {
        LinkPollRequest request = c.Body<LinkPollRequest>();
        LinkCode link = c.Site.Links.FirstOrDefault(l => l.Code == request.Code && l.Secret == request.Secret)
            ?? throw new SiteError(404, "That code is unknown.");
        if (link.Expires <= DateTime.UtcNow && link.UserId == 0) return new { status = "expired" };
        Account? account = c.Site.Accounts.FirstOrDefault(a => a.Id == link.UserId);
        if (account == null) return new { status = "pending" };
        // The token is made once, so every poll after linking hands out the same one.
        if (link.Token.Length == 0) link.Token = c.Site.SignIn(account);
        return new { status = "linked", token = link.Token, userId = account.Id, name = account.Name };
    }

    [Route("GET", "api/launcher/friends")]
    static object Friends(Call c) {
        Account account = c.Account;
        return new {
            friends = account.Friends.Select(c.Site.AccountNamed).OfType<Account>()
                .Select(f => new { id = f.Id, name = f.Name, playing = c.Site.PlayingNow(f)?.PlaceName }),
            requests = account.Requests.Count,
        };
    }

    [Route("GET", "api/launcher/settings")]
    static object GetSettings(Call c) => c.Account.Settings;

    [Route("POST", "api/launcher/settings")]
    static object PutSettings(Call c) {
        Account account = c.Account;
        account.Settings = c.Body<AppSettings>();
        return new { };
    }
}
