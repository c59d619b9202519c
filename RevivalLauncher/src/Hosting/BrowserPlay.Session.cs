using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting;

internal sealed partial class BrowserPlay
{
    /// <summary>The hello telegram ('H'), the first thing the website sends for a viewer.</summary>
    private const byte HelloType = 0x48;

    /// <summary>One viewer: the hello, the key check, a player's or a guest's slot, then the game
    /// streamed until either side stops. Every refusal goes back as an "ended" state with its reason.</summary>
    private async Task Session(TcpClient connection)
    {
        using var _ = connection;
        // Telegrams go out as a header write and a payload write; without this the payload can
        // wait for the header's acknowledgement.
        connection.NoDelay = true;
        var link = new Link(connection.GetStream());
        Hello? hello;
        try { hello = await link.ReceiveAsync(stop.Token) is { Item1: HelloType, Item2: var payload } ? JsonSerializer.Deserialize<Hello>(payload, Json) : null; }
        catch (Exception e) when (e is JsonException or IOException or OperationCanceledException) { return; }
        if (hello is null) return;

        var client = ClientProfile.Find(hello.Client);
        var slot = hello.Guest ? guestSlots : slots;
        var refusal = string.IsNullOrEmpty(hello.Key) || hello.Key != options.HostKey ? "This server doesn't take players from that website."
            : client is null ? $"This server can't run the {hello.Client} client."
            : !Sizes.Contains((hello.Width, hello.Height)) || hello.Fps is < 1 or > 60 ? "That picture size or frame rate isn't offered."
            : !slot.Wait(0) ? (hello.Guest ? "There's no room for guests right now. Try again in a moment." : "The server is full. Try again in a moment.")
            : null;
        if (refusal is not null)
        {
            options.Log($"Browser play: {hello.UserName} was turned away: {refusal}");
            await Try(() => link.SendJsonAsync(83, new { state = "ended", reason = refusal }, stop.Token));
            return;
        }

        Interlocked.Increment(ref playing);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        try { await Stream(hello, client!, link, cancel); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or IOException or Win32Exception)
        {
            // The game or its encoder couldn't start; their messages are written for the player.
            options.Log($"Browser play: {hello.UserName}'s game failed: {e.Message}");
            await Try(() => link.SendJsonAsync(83, new { state = "ended", reason = e.Message }, stop.Token));
        }
        catch (OperationCanceledException) { }
        finally
        {
            Interlocked.Decrement(ref playing);
            slot.Release();
        }
    }
}
