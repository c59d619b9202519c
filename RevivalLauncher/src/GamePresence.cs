using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher;

// Keeps the site's "In game" presence fresh while the game runs.
// Each beat reports the launch token and whether the game is still being played.
sealed class GamePresence : IAsyncDisposable
{
    readonly Uri url;
    readonly string token;
    /// <summary>
    /// An 8 second timeout keeps each beat shorter than the 15 second interval.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    readonly CancellationTokenSource stop = new();
    readonly Task loop;

    public GamePresence(LauncherSettings settings, string token, Uri? site = null)
    {
        this.token = token ?? "";
        url = new Uri(site ?? SiteClient.Base(settings), "api/presence/game");
        loop = Task.Run(async () =>
        {
            // An empty or null token never enters the loop, so no beat is ever sent.
            while (!stop.IsCancellationRequested && this.token.Length > 0)
            {
                await Send(true);
                try
                {
                    // Cancelling the wait ends the loop at once instead of after up to 15 seconds.
                    await Task.Delay(15_000, stop.Token);
                }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    async Task Send(bool playing)
    {
        try
        {
            // The response is disposed unread; a failed status code is not checked.
            using var r = await http.PostAsJsonAsync(url, new { token, playing });
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    // Stop the loop, then report that the game is no longer being played.
    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        // Waiting for the loop first means no playing=true beat can be sent after the
        // playing=false report below.
        await loop;
        if (token.Length > 0) await Send(false);
        http.Dispose();
        stop.Dispose();
    }
}
