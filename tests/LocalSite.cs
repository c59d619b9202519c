using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

/// <summary>
/// A local HTTP answer standing in for the website in tests: WELMEVO_SITE points at it while it
/// lives, and it records each request as "METHOD path body".
/// </summary>
sealed class LocalSite : IDisposable
{
    readonly HttpListener listener = new();
    readonly string? before = Environment.GetEnvironmentVariable("WELMEVO_SITE");
    public List<string> Requests { get; } = [];

    public LocalSite(Func<string, (int Status, string Json)> answer)
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Environment.SetEnvironmentVariable("WELMEVO_SITE", $"http://127.0.0.1:{port}/");
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (Requests) Requests.Add($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {body}");
                (int status, string json) = answer(context.Request.Url.AbsolutePath);
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        listener.Close();
        Environment.SetEnvironmentVariable("WELMEVO_SITE", before);
    }
}

/// <summary>A window's private parts, as the window's own code reaches them.</summary>
static class Inside
{
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Runs a private method of a window to its end, pumping the window messages its awaits
    /// come back through.
    /// </summary>
    public static void Run(object owner, string name)
    {
        if (owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, null) is not Task task) return;
        DateTime until = DateTime.UtcNow.AddSeconds(20);
        while (!task.IsCompleted && DateTime.UtcNow < until) System.Windows.Forms.Application.DoEvents();
        task.GetAwaiter().GetResult();
    }
}

/// <summary>Tests that point WELMEVO_SITE somewhere run one at a time.</summary>
[CollectionDefinition("site", DisableParallelization = true)]
public class SiteCollection { }
