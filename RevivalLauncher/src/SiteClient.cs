using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace RevivalLauncher;

/// <summary>
/// Backend client for the TalriVia website (/api/launcher/*).
/// The website address comes from the launcher's own SiteUrl setting (the
/// ACCOUNT box in Settings), with WELMEVO_SITE able to override it for
/// local testing.
/// </summary>
public static partial class SiteClient {
    /// <summary>
    /// One client is shared by every call so connections are reused; the 15-second timeout surfaces
    /// as TaskCanceledException, which the callers turn into SiteException.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// An empty or unset WELMEVO_SITE falls back to the saved SiteUrl; only http and https
    /// addresses are accepted.
    /// </summary>
    public static Uri Base(LauncherSettings settings) {
        string? env = Environment.GetEnvironmentVariable("WELMEVO_SITE");
        string raw = string.IsNullOrEmpty(env) ? settings.SiteUrl : env;
        if (!Uri.TryCreate(raw.Trim().TrimEnd('/') + "/", UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new SiteException("The website address in ACCOUNT isn't valid.");
        return uri;
    }

    public sealed record Login(string Token, long UserId, string Name);
    public sealed record Outfit(string[] Hats, string? Face, string? Head, string? TShirt, string? Shirt, string? Pants, int[] Colors, string? Pose = null);
    public sealed record Me(long UserId, string Name, Outfit? Outfit);
    public sealed record Join(string Host, int Port, string Client, string Server, int Place, string PlaceName,
                              long UserId, string UserName, Outfit? Outfit,
                              string? RelayToken = null, string? PresenceToken = null,
                              string? Proof = null);
    internal sealed record Error(string error);

    /// <summary>Status is the website's answer when it gave one (401: the token is no longer taken).</summary>
    public sealed class SiteException(string message, System.Net.HttpStatusCode? status = null) : Exception(message) {
        public System.Net.HttpStatusCode? Status { get; } = status;
    }

    public sealed record LinkStart(string Code, string Secret, string Url);
    public sealed record LinkPoll(string Status, string Token, long UserId, string Name);

    /// <summary>
    /// Sign-in is sent without a token, since this is how one is obtained.
    /// </summary>
    public static Task<Login> LogInAsync(LauncherSettings settings, string name, string password) =>
        SendAsync<Login>(settings, HttpMethod.Post, "api/launcher/login",
            new { name, password }, auth: false);

    /// <summary>
    /// Tells the website this launcher has a live session on host:port, so the
    /// game list and friends can show it.
    /// </summary>
    /// <param name="name">
    /// What the game calls itself (Sky.rbxl, etc.) rather than the job
    /// ("Game").
    /// </param>
    /// <param name="host">
    /// The address other players should connect to.
    /// </param>
    public static Task HeartbeatAsync(LauncherSettings settings, string name, string client, string host, int port, IEnumerable<string> places, int players, int maxPlayers) =>
        SendAsync<object>(settings, HttpMethod.Post, "api/servers/heartbeat",
            new { name, client, host = string.IsNullOrWhiteSpace(host) ? null : host.Trim(), port, places = places.ToArray(), players, maxPlayers });

    public static Task StopAsync(LauncherSettings settings, int port) =>
        SendAsync<object>(settings, HttpMethod.Post, "api/servers/stop", new { port });

    /// <summary>
    /// The signed-in player's portrait, shown beside the AVATAR button.
    /// Pending is true when the website answers 202 (picture not ready yet).
    /// </summary>
    public static async Task<(byte[]? Bytes, bool Pending)> PortraitAsync(LauncherSettings settings) {
        // MeAsync runs first to learn the user id; it throws SiteException when signed out or
        // unreachable.
        Me me = await MeAsync(settings).ConfigureAwait(false);
        HttpResponseMessage response;
        try {
            response = await Http.GetAsync(new Uri(Base(settings), $"Thumbs/Avatar.ashx?id={me.UserId}")).ConfigureAwait(false);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            throw new SiteException("Couldn't reach the TalriVia website.");
        }
        using (response) {
            // 202 is checked before the success test because it counts as success but carries no
            // picture yet.
            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                return (null, true);
            // Anything that isn't a PNG, including HTML error pages, is treated as no portrait
            // rather than an error.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "image/png")
                return (null, false);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            return (bytes, false);
        }
    }

    public static Task<Me> MeAsync(LauncherSettings settings, string? client = null) =>
        SendAsync<Me>(settings, HttpMethod.Get, "api/launcher/me" + (client == "2007" ? "?client=2007" : ""));

    /// <summary>
    /// A copy of the local appearance wearing the website outfit. Body colours
    /// are only taken when all six are valid palette indexes.
    /// </summary>
    public static Appearance Dress(Appearance local, Outfit? outfit) {
        // Always returns a copy, even with no outfit, so callers can change the result without
        // touching local.
        Appearance dressed = local.Copy();
        if (outfit == null) return dressed;
        // A null hat list becomes empty, so hats from the local appearance are never kept.
        dressed.Hats = outfit.Hats ?? Array.Empty<string>();
        dressed.Face = outfit.Face;
        dressed.Head = outfit.Head;
        dressed.TShirt = outfit.TShirt;
        dressed.Shirt = outfit.Shirt;
        dressed.Pants = outfit.Pants;
        int[]? colors = outfit.Colors;
        // Colours are taken only as a complete set of six, each between 1 and 1032; otherwise the
        // local body colours stay.
        if (colors != null && colors.Length == 6 && colors.All(c => c >= 1 && c <= 1032))
            dressed.BodyColors = colors.ToArray();
        return dressed;
    }

    public static async Task<Join> RequestJoinAsync(LauncherSettings settings, string host, int port, int place) {
        string ticket = await RequestTicketAsync(settings, host, port, place);
        return await RedeemAsync(settings, ticket);
    }

    public static async Task<string> RequestTicketAsync(LauncherSettings settings, string host, int port, int place) {
        Dictionary<string, string> answer = await SendAsync<Dictionary<string, string>>(settings, HttpMethod.Post,
            "api/join/request", new { host, port, place });
        // Throws KeyNotFoundException, not SiteException, if the answer has no "ticket" entry.
        return answer["ticket"];
    }

    public static Task<LinkStart> LinkStartAsync(LauncherSettings settings) =>
        SendAsync<LinkStart>(settings, HttpMethod.Post, "api/launcher/link/start", new { }, auth: false);

    /// <summary>
    /// Polling sends back the code and secret from LinkStartAsync; it also needs no saved token.
    /// </summary>
    public static Task<LinkPoll> LinkPollAsync(LauncherSettings settings, LinkStart start) =>
        SendAsync<LinkPoll>(settings, HttpMethod.Post, "api/launcher/link/poll",
            new { code = start.Code, secret = start.Secret }, auth: false);

    /// <summary>Thumbnail PNG bytes from the website, or null when there is none.</summary>
    public static async Task<byte[]?> PictureAsync(LauncherSettings settings, string path) {
        try {
            using HttpResponseMessage response = await Http
                .GetAsync(new Uri(Base(settings), path))
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "image/png")
                return null;
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or SiteException) {
            return null;
        }
    }

    public static Task<byte[]?> PlacePictureAsync(LauncherSettings settings, long placeId)
        => PictureAsync(settings, $"Thumbs/UserPlace.ashx?id={placeId}");

    /// <summary>The player's own body colours, as palette indexes.</summary>
    public static async Task ColorsAsync(LauncherSettings settings, int[] colors, string client = "2008") =>
        await SendAsync<object>(settings, HttpMethod.Post, "api/launcher/avatar/colors",
            new { colors, client });

    /// <summary>Apply / save / delete one of the player's saved outfits.</summary>
    public static async Task OutfitAsync(LauncherSettings settings, string action, long id, string name = "", string client = "2008") =>
        await SendAsync<object>(settings, HttpMethod.Post, "api/launcher/avatar/outfit",
            new { action, id, name, client });

    public sealed record Swatch(int Id, string Name, string Rgb);
    public sealed record ItemKind(string Kind, string Title);
    public sealed record OwnedItem(string Kind, string Name, string Title, bool Worn);
    public sealed record OutfitInfo(long Id, string Name);
    public sealed record AvatarInfo(int[] Colors, Swatch[] Palette, string[] Parts,
                                    ItemKind[] Kinds, OwnedItem[] Items, OutfitInfo[] Outfits);
    public sealed record Friend(long Id, string Name, string? Playing);
    public sealed record FriendList(Friend[] Friends, long Requests);
    public sealed record AppSettings(int MaxFps, bool SmoothMotion, bool FreeCursor,
                                     int Antialiasing, string Shadows, bool LowLatencyInput,
                                     bool ModernMemoryMode);

    public static Task<AvatarInfo> AvatarAsync(LauncherSettings settings, string client = "2008") =>
        SendAsync<AvatarInfo>(settings, HttpMethod.Get, "api/launcher/avatar?client=" + (client == "2007" ? "2007" : "2008"));

    /// <summary>Put on one of the player's clothes items (or "remove" a slot).</summary>
    public static Task WearAsync(LauncherSettings settings, OwnedItem item, string client = "2008") =>
        SendAsync<object>(settings, HttpMethod.Post, "api/launcher/avatar/wear",
            new { kind = item.Kind, name = item.Name, client });

    /// <summary>The website's own friend list (empty when signed out → FRIENDS shows setup).</summary>
    public static Task<FriendList> FriendsAsync(LauncherSettings settings) =>
        SendAsync<FriendList>(settings, HttpMethod.Get, "api/launcher/friends");

    /// <summary>Ask the website where a friend is playing and redeem that as a join.</summary>
    public static async Task<string> JoinFriendAsync(LauncherSettings settings, long friendId) {
        TicketAnswer answer = await SendAsync<TicketAnswer>(settings, HttpMethod.Post,
            "api/launcher/friends/join", new { friendId });
        // A missing ticket means the friend is no longer in a game.
        return answer.Ticket ?? throw new SiteException("Your friend's game has ended.");
    }

    sealed record TicketAnswer(string? Ticket);

    public static Task<AppSettings> GetAppSettingsAsync(LauncherSettings settings) =>
        SendAsync<AppSettings>(settings, HttpMethod.Get, "api/launcher/settings");

    public static Task PutAppSettingsAsync(LauncherSettings settings, AppSettings app) =>
        SendAsync<object>(settings, HttpMethod.Post, "api/launcher/settings", app);

    public sealed record Game(long Id, string Name, string Creator, string Client,
                              long Visits, int Playing, bool? Available = null, bool Running = false);

    sealed record PlayAnswer(string Ticket, bool Starting);

    public static async Task<List<Game>> GamesAsync(LauncherSettings settings,
                                                    string sort, string search,
                                                    string client = "") =>
        await SendAsync<List<Game>>(settings, HttpMethod.Get,
            $"api/launcher/games?sort={Uri.EscapeDataString(sort)}&q={Uri.EscapeDataString(search)}&client={Uri.EscapeDataString(client)}");

    /// <summary>
    /// Redeems one of the signed-in player's own place IDs at
    /// /api/launcher/play; the website answers with a join ticket.
    /// </summary>
    public static async Task<string> PlayTicketAsync(LauncherSettings settings, long placeId)
    {
        PlayAnswer answer = await SendAsync<PlayAnswer>(
            settings,
            HttpMethod.Post,
            "api/launcher/play",
            new { placeId });
        return answer.Ticket;
    }

    /// <summary>
    /// Download one of the player's own uploaded `.rbxl` places and return
    /// its local path, creating/updating a small site cache so no arbitrary
    /// file path enters launch arguments.
    /// </summary>
    public static async Task<string> DownloadOwnPlaceAsync(LauncherSettings settings, long id) {
        // Ids below 1 and a missing token are rejected up front with the same message, before any
        // request is built.
        if (id < 1 || settings.SiteToken.Length == 0)
            throw new SiteException("Log in to the website in ACCOUNT first.");
        using HttpRequestMessage request = new(HttpMethod.Get,
            new Uri(Base(settings), $"api/places/file?id={id}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.SiteToken);
        HttpResponseMessage response;
        try {
            response = await Http.SendAsync(request).ConfigureAwait(false);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            throw new SiteException("Couldn't reach the TalriVia website. Check your internet connection.");
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw new SiteException("This place isn't in your account. Log in again in ACCOUNT.");
            byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Empty bodies and bodies over 90,000,000 bytes are refused before anything is written
            // to disk.
            if (bytes.Length < 1 || bytes.Length > 90_000_000)
                throw new SiteException("This place could not be opened.");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RobloxRevival", "site-places");
            Directory.CreateDirectory(folder);
            // The file name comes only from the numeric id, so the cached path stays inside the
            // site-places folder.
            string path = Path.Combine(folder, $"{id}.rbxl");
            // Writing to a .tmp file and then moving it over the target means the .rbxl path is
            // only ever replaced by a fully written download.
            string temp = path + ".tmp";
            await FileAsync.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
            // Overwrite is true so downloading the same id again replaces the earlier copy.
            FileEx.Move(temp, path, true);
            return path;
        }
    }

    /// <summary>
    /// Every website call funnels through here: a failed connection or timeout becomes
    /// SiteException, and a non-success status becomes SiteException carrying the website's JSON
    /// "error" text when it can be read.
    /// </summary>
    static async Task<T> SendAsync<T>(LauncherSettings settings, HttpMethod method,
                                             string path, object? body = null, bool auth = true,
                                             Uri? baseUri = null) {
        using HttpRequestMessage request = new(method, new Uri(baseUri ?? Base(settings), path));
        if (body != null) request.Content = JsonContent.Create(body);
        // Authenticated calls fail before any network traffic when no token is saved.
        if (auth) {
            if (string.IsNullOrEmpty(settings.SiteToken))
                throw new SiteException("Log in to the website first (ACCOUNT).");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.SiteToken);
        }
        HttpResponseMessage response;
        try {
            response = await Http.SendAsync(request).ConfigureAwait(false);
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) {
            throw new SiteException("Couldn't reach the TalriVia website. Check your internet connection.");
        }
        using (response) {
            if (!response.IsSuccessStatusCode) {
                Error? err = null;
                // A failure body that isn't the expected JSON is ignored so the status-code
                // message is used instead.
                try { err = await response.Content.ReadFromJsonAsync<Error>().ConfigureAwait(false); } catch { }
                throw new SiteException(err?.error ?? $"The website answered {(int)response.StatusCode}.", response.StatusCode);
            }
            // For SendAsync<object> callers the parsed body is discarded; only the success check
            // matters.
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }
    }
}
