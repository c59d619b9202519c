/*
 * Relays datagrams between a local loopback UDP socket and a websocket to a site. A free loopback
 * port is picked at construction for the game, and only datagrams from that endpoint are uploaded.
 * Download writes each websocket message back to that endpoint. Pump runs both loops and stops
 * both once either ends, and OpenAsync starts it before the websocket open completes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting;

internal sealed class WebsiteConnection : IAsyncDisposable
{
    /// <summary>
    /// This is the largest UDP payload over IPv4: 65535 minus an 8-byte UDP header and a 20-byte IP
    /// header.
    /// </summary>
    private const int MaxDatagram = 65507;
    private readonly IPEndPoint game;
    public int Port => ((IPEndPoint) local.Client.LocalEndPoint!).Port;
    public int ClientPort => game.Port;

    private readonly LegacyWebSocket web = new() { KeepAlive = TimeSpan.FromSeconds(20) };

    private readonly UdpClient local =
        new(new IPEndPoint(IPAddress.Loopback, 0));

    private readonly CancellationTokenSource stop = new();
    public Task Completion { get; private set; } = Task.CompletedTask;

    private WebsiteConnection()
    {
        // Binding the probe borrows an unused ephemeral port, and disposing it frees that port for
        // the game.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        game = (IPEndPoint) probe.Client.LocalEndPoint!;
        // Data sent before the game binds that port must not end Upload's next receive.
        Relay.IgnoreConnectionResets(local.Client);
    }

    public static async Task<WebsiteConnection> OpenAsync(Uri site, string token)
    {
        WebsiteConnection connection = new();

        try
        {
            connection.Completion = connection.Pump();
            Task open = connection.web.Open(site, token);
            // Whichever ends first, awaiting the open reports its outcome: a failed open throws
            // into the catch below.
            await Task.WhenAny(connection.Completion, open);
            await open;
            return connection;
        }
        catch (Exception failure)
        {
            try
            {
                await connection.DisposeAsync();
            }
            catch (Exception closeFailure) when (closeFailure is not OutOfMemoryException)
            {
            }

            // Errors from the cleanup are swallowed so that the wrapped open failure is what the
            // caller sees.
            throw ConnectionFailure.Site(failure);
        }
    }

    private async Task Pump()
    {
        Task upload = Upload(), download = Download();
        // Whichever loop ends first, normally or by fault, triggers the cancel and abort that end
        // the other loop.
        await Task.WhenAny(upload, download);

        stop.Cancel();
        web.Abort();
        try
        {
            // Errors typical of a cancelled or closed socket are dropped, while any other fault
            // surfaces through Completion.
            await Task.WhenAll(upload, download);
        }
        catch (Exception failure) when (failure is OperationCanceledException or ObjectDisposedException or System.Net.Sockets.SocketException or System.IO.IOException)
        {
        }
    }

    private async Task Upload()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult received = await local.ReceiveAsync(stop.Token);
            // Datagrams from any other sender are dropped.
            if (!received.RemoteEndPoint.Equals(game)) continue;
            await web.SendBinaryAsync(received.Buffer, received.Buffer.Length, stop.Token);
        }
    }

    private async Task Download()
    {
        byte[] buffer = new byte[MaxDatagram];
        while (!stop.IsCancellationRequested)
        {
            int length = await web.ReceiveBinaryAsync(buffer, stop.Token);
            // A negative length ends this loop, and Pump then stops Upload.
            if (length < 0) return;
            await local.SendAsync(buffer, length, game, stop.Token);
        }
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        web.Abort();
        // Both loops must finish before the socket they use is closed, and it is closed even when
        // a loop failed.
        try { await Completion; }
        finally
        {
            local.Close();
            web.Dispose();
            stop.Dispose();
        }
    }
}
