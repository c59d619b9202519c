/*
 * Drives BrowserPlay over loopback TCP as the website's server would: each viewer sends a hello
 * frame and reads state frames back, while a UDP socket stands in for the game server's relay to
 * see and answer registrations. The tests check refusals for a wrong key, a picture size, a full
 * slot and guests, and that a refused registration frees the slot. A last check covers the guest
 * chat phrase filter.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RevivalLauncher;
using RevivalLauncher.Hosting;
using Revival.Content;

public class BrowserPlayTests
{
    const string Key = "browser-host-key";

    static int FreePort()
    {
        // Binding port 0 makes the OS pick an unused loopback port, which is released again for
        // BrowserPlay to listen on.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A viewer as the website's server is one: connects, sends its hello, and reads the
    /// first state telegram back.</summary>
    static (TcpClient Viewer, JsonElement State) Hello(int port, string key, int gamePort, bool guest = false, int width = 800)
    {
        var viewer = new TcpClient();
        viewer.Connect(IPAddress.Loopback, port);
        var stream = viewer.GetStream();
        stream.ReadTimeout = 10000;
        var hello = JsonSerializer.SerializeToUtf8Bytes(new
        {
            key, userId = 42, userName = "Builder_7", client = "2008", gamePort, place = 3,
            width, height = 600, fps = 30, codec = "jpeg", quality = 2, guest,
        });
        // A frame is one type byte, then the payload length as four BitConverter bytes, then the
        // JSON.
        stream.Write(new byte[] { 0x48 }, 0, 1);
        stream.Write(BitConverter.GetBytes(hello.Length), 0, 4);
        stream.Write(hello, 0, hello.Length);
        return (viewer, State(viewer));
    }

    static JsonElement State(TcpClient viewer)
    {
        var stream = viewer.GetStream();
        var head = Read(stream, 5);
        // Every frame read back must carry this type byte; bytes 1 to 4 of the head give the JSON
        // length.
        Assert.Equal(83, head[0]);
        return JsonDocument.Parse(Read(stream, BitConverter.ToInt32(head, 1))).RootElement;
    }

    static byte[] Read(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        // NetworkStream.Read may return fewer bytes than asked, so this loops until count bytes
        // arrive; a zero read means the host closed the socket and fails the test.
        for (int read = 0, n; read < count; read += n)
            Assert.True((n = stream.Read(buffer, read, count - read)) > 0, "the host closed the connection");
        return buffer;
    }

    [Fact]
    public void HelloIsCheckedForKeySizeAndAFreeSlotAndTheSlotComesBack()
    {
        int port = FreePort();
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        game.Client.ReceiveTimeout = 10000;
        int gamePort = ((IPEndPoint)game.Client.LocalEndPoint).Port;
        using var play = new BrowserPlay(new BrowserPlay.Options(new LauncherSettings(), port, 1, Key, "ffmpeg", _ => { }));

        var (wrongKey, refused) = Hello(port, "another-key", gamePort);
        Assert.Equal("ended", refused.GetProperty("state").GetString());
        Assert.Contains("website", refused.GetProperty("reason").GetString());
        wrongKey.Dispose();
        // Same key, but a width of 801 instead of the default 800 is refused on the picture size.
        Assert.Contains("picture size", Hello(port, Key, gamePort, width: 801).State.GetProperty("reason").GetString());

        // The first player takes the only slot and registers with the game server's relay.
        var (first, starting) = Hello(port, Key, gamePort);
        Assert.Equal("starting", starting.GetProperty("state").GetString());
        var from = new IPEndPoint(IPAddress.Any, 0);
        // The registration echoes the hello: place 3, user 42 and client 2008.
        Assert.Equal("LBX1 WEBJOIN 3 42 2008", Encoding.ASCII.GetString(game.Receive(ref from)));
        Assert.Equal(1, play.Playing);

        // With the one slot taken, a further hello is refused as full.
        Assert.Contains("full", Hello(port, Key, gamePort).State.GetProperty("reason").GetString());
        // A guest hello is refused with a reason naming guests.
        Assert.Contains("guests", Hello(port, Key, gamePort, guest: true).State.GetProperty("reason").GetString());

        // A refused registration ends the first player's game and frees the slot for the next one.
        var no = Encoding.ASCII.GetBytes("LBX1 NO");
        // Answers the registration at the address it came from, and BrowserPlay treats this answer
        // as a refusal.
        game.Send(no, no.Length, from);
        Assert.Contains("didn't answer", State(first).GetProperty("reason").GetString());
        // The host closes the connection once the slot is free again.
        Assert.Equal(0, first.GetStream().Read(new byte[1], 0, 1));
        first.Dispose();
        var (next, again) = Hello(port, Key, gamePort);
        Assert.Equal("starting", again.GetProperty("state").GetString());
        next.Dispose();
    }

    [Fact]
    public void GuestChatTakesOnlyTheSafePhrases()
    {
        Assert.True(SafeChat.IsPhrase("Want to be friends?"));
        Assert.False(SafeChat.IsPhrase("meet me on the other server, my name is"));
        Assert.False(SafeChat.IsPhrase(null));
    }
}
