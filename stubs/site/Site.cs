// Stands in for the game website: an HttpListener on 127.0.0.1 answering the launcher's calls from in-memory state.
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StubSite;

/// <summary>
/// Marks a static handler <c>object Name(Call call)</c> (or <c>Task&lt;object&gt;</c>); a path
/// segment written "{name}" is captured into <see cref="Call.Values"/>. Handlers are found by
/// reflection, so a new file with new handlers needs no edit elsewhere.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class RouteAttribute(string method, string path) : Attribute {
    public string Method { get; } = method;
    public string Path { get; } = path;
}

/// <summary>An answer with its own status and content type; any other handler result is sent as 200 JSON.</summary>
public sealed record Reply(int Status, string Type, byte[] Body) {
    public static Reply Json(int status, object body) =>
        new(status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body, Site.Json));

    public static Reply Png(Bitmap picture) {
        using (picture) {
            using MemoryStream stream = new();
            picture.Save(stream, ImageFormat.Png);
            return new(200, "image/png", stream.ToArray());
        }
    }
}

/// <summary>Thrown by handlers; answered as {"error": message} with the status.</summary>
public sealed class SiteError(int status, string message) : Exception(message) {
    public int Status { get; } = status;
}

/// <summary>One request as a handler sees it.</summary>
public sealed class Call(Site site, HttpListenerContext context) {
    public Site Site { get; } = site;
    public HttpListenerContext Context { get; } = context;
    public HttpListenerRequest Request => Context.Request;
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Set by a handler that wrote the response itself (a WebSocket, say).</summary>
    public bool Answered { get; set; }

    public string Query(string name) => Request.QueryString[name] ?? "";

    /// <summary>A number from the path's "{name}" segment or else the query.</summary>
    public long Number(string name) =>
        long.TryParse(Values.TryGetValue(name, out string? value) ? value : Query(name), out long number)
            ? number : throw new SiteError(400, $"'{name}' must be a number.");

    public string Text() {
        using StreamReader reader = new(Request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public T Body<T>() where T : class {
        try {
            return JsonSerializer.Deserialize<T>(Text(), Site.Json) ?? throw new JsonException();
        } catch (JsonException) {
            throw new SiteError(400, "The request body isn't the JSON this call takes.");
        }
    }

    /// <summary>The account of the bearer token: one from a sign-in or link, or an account's host key.</summary>
    public Account Account {
        get {
            string header = Request.Headers["Authorization"] ?? "";
            string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
            return Site.AccountFor(token) ?? throw new SiteError(401, "Your sign-in has expired. Log in again (ACCOUNT).");
        }
    }
}

public sealed partial class Site {
    /// <summary>Web JSON both ways: camelCase out, any case in; nulls are left out, so a missing field reads as its default.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    static readonly List<(string Method, string[] Path, Func<Call, object> Handler)> Routes =
        typeof(Site).Assembly.GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .SelectMany(m => m.GetCustomAttributes<RouteAttribute>().Select(r => (r.Method, r.Path.Split('/'),
                (Func<Call, object>)Delegate.CreateDelegate(typeof(Func<Call, object>), m))))
            .ToList();

    /// <summary>Every handler runs holding this lock; an async one holds it only up to its first await.</summary>
    public readonly object Gate = new();
    public string DataFolder { get; }
    public int Port { get; }
    /// <summary>Gets one line per request.</summary>
    public Action<string>? Log { get; set; }
    public List<Account> Accounts { get; }
    /// <summary>Sign-in token → account id.</summary>
    public Dictionary<string, long> Tokens { get; } = [];
    readonly HttpListener listener = new();

    Site(int port, string dataFolder) {
        Port = port;
        DataFolder = dataFolder;
        Accounts = Read<List<Account>>("accounts.json");
        Games = Read<List<Game>>("games.json");
        Wardrobe = Read<AvatarBasics>("avatar.json");
    }

    /// <summary>Listens on http://127.0.0.1:port/ with state seeded from the data folder.</summary>
    public static Site Start(int port, string dataFolder) {
        Site site = new(port, dataFolder);
        site.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        site.listener.Start();
        Task.Run(site.Listen);
        return site;
    }

    public void Stop() => listener.Close();

    /// <summary>StubSite.exe &lt;port&gt; [dataFolder]</summary>
    static void Main(string[] args) {
        if (args.Length < 1 || !int.TryParse(args[0], out int port)) {
            Console.Error.WriteLine("usage: StubSite.exe <port> [dataFolder]");
            Environment.Exit(2);
            return;
        }
        string data = args.Length > 1 ? args[1] : DefaultData();
        Site site = Start(port, data);
        site.Log = Console.WriteLine;
        Console.WriteLine($"Site on http://127.0.0.1:{port}/ with data from {data}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>stubs/site/data, found above the exe (which is built under stubs/site/bin).</summary>
    static string DefaultData() {
        for (DirectoryInfo? dir = new(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "data", "accounts.json")))
                return Path.Combine(dir.FullName, "data");
        throw new DirectoryNotFoundException("No data/accounts.json above " + AppDomain.CurrentDomain.BaseDirectory);
    }

    public T Read<T>(string file) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(DataFolder, file)), Json)!;

    /// <summary>43 URL-safe characters from 32 random bytes: the shape tickets must have.</summary>
    public static string NewToken() {
        byte[] bytes = new byte[32];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public Account? AccountFor(string token) =>
        token.Length == 0 ? null
            : Tokens.TryGetValue(token, out long id) ? Accounts.FirstOrDefault(a => a.Id == id)
            : Accounts.FirstOrDefault(a => a.HostKey.Length > 0 && a.HostKey == token);

    async Task Listen() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try {
                context = await listener.GetContextAsync();
            } catch (Exception) when (!listener.IsListening) {
                return;
            }
            _ = Task.Run(() => Serve(context));
        }
    }

    async Task Serve(HttpListenerContext context) {
        Call call = new(this, context);
        Reply reply;
        try {
            reply = await Dispatch(call);
        } catch (SiteError e) {
            reply = Reply.Json(e.Status, new { error = e.Message });
        } catch (Exception e) {
            Log?.Invoke(e.ToString());
            reply = Reply.Json(500, new { error = e.Message });
        }
        Log?.Invoke($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {(call.Answered ? "answered" : reply.Status.ToString())}");
        if (call.Answered) return;
        try {
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.Type;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
        } catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) {
            // The caller went away first.
        }
    }

    async Task<Reply> Dispatch(Call call) {
        string[] path = call.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        foreach ((string method, string[] pattern, Func<Call, object> handler) in Routes) {
            if (!method.Equals(call.Request.HttpMethod, StringComparison.OrdinalIgnoreCase) || !Match(pattern, path, call.Values))
                continue;
            object result;
            lock (Gate) result = handler(call);
            if (result is Task<object> pending) result = await pending;
            return result as Reply ?? Reply.Json(200, result ?? new { });
        }
        throw new SiteError(404, "There's nothing at " + call.Request.Url.AbsolutePath);
    }

    static bool Match(string[] pattern, string[] path, Dictionary<string, string> values) {
        values.Clear();
        if (pattern.Length != path.Length) return false;
        for (int i = 0; i < path.Length; i++) {
            if (pattern[i].StartsWith("{") && pattern[i].EndsWith("}"))
                values[pattern[i].Trim('{', '}')] = path[i];
            else if (!pattern[i].Equals(path[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>A palette colour by id (grey for ids the palette lacks).</summary>
    public Color ColorOf(int id) {
        Swatch? swatch = Wardrobe.Palette.FirstOrDefault(s => s.Id == id);
        return swatch == null ? Color.FromArgb(163, 162, 165) : ColorTranslator.FromHtml(swatch.Rgb);
    }
}
