// Stands in for the game website's relay: a launcher's WebSocket whose binary messages are its game's datagrams, bridged over UDP to the game server's relay.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace StubSite;

public sealed partial class Site {
    /// <summary>
    /// Registers the relay token's player with its server's relay as a website player, then passes
    /// each binary message on as one datagram and each datagram back as one message, until either
    /// side closes.
    /// </summary>
    [Route("GET", "api/launcher/relay")]
    static object Relay(Call c) {
        Ticket ticket = c.Site.Relays.TryGetValue(c.Query("token"), out Ticket? found) ? found
            : throw new SiteError(403, "That relay token isn't valid. Click Play again.");
        string key = c.Request.Headers["Sec-WebSocket-Key"] ?? throw new SiteError(400, "This address takes a WebSocket.");
        return Task.Run<object>(() => Bridge(c, ticket, key));
    }

    static object Bridge(Call c, Ticket ticket, string key) {
        // The relay takes WEBJOIN only from its own machine, so the server is reached on loopback.
        IPEndPoint server = new(IPAddress.Loopback, ticket.Port);
        using UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        if (!Register(udp, server, ticket)) throw new SiteError(504, "The game server didn't take the player.");
        udp.Client.ReceiveTimeout = 0;

        // Mono's HttpListener has no WebSocket upgrade (AcceptWebSocketAsync isn't implemented), so
        // the answer goes out on the connection's own stream.
        object connection = typeof(HttpListenerContext).GetProperty("Connection", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(c.Context)!;
        Stream web = (Stream)connection.GetType().GetField("stream", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(connection)!;
        string accept;
        using (SHA1 sha = SHA1.Create())
            accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        c.Answered = true;
        byte[] upgrade = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        lock (web) web.Write(upgrade, 0, upgrade.Length);
        c.Site.Log?.Invoke($"  relay for user {ticket.UserId} to 127.0.0.1:{ticket.Port} place {ticket.Place}");

        Task down = Task.Run(() => {
            try {
                while (true) {
                    IPEndPoint from = new(IPAddress.Any, 0);
                    byte[] datagram = udp.Receive(ref from);
                    if (from.Equals(server)) Frame(web, 0x2, datagram);
                }
            } catch (Exception e) when (e is SocketException or ObjectDisposedException or IOException) { }
        });
        try {
            while (true) {
                (int opcode, byte[] payload) = ReadFrame(web);
                if (opcode == 0x2) udp.Send(payload, payload.Length, server);
                else if (opcode == 0x9) Frame(web, 0xA, payload);
                else if (opcode == 0x8) { Frame(web, 0x8, payload); break; }
            }
        } catch (Exception e) when (e is IOException or ObjectDisposedException) {
        } finally {
            udp.Close();
            c.Context.Response.Abort();
            down.Wait();
        }
        return new { };
    }

    /// <summary>
    /// WEBJOIN with the ticket's place, player and client, marked proven (V) since the site knows
    /// who redeemed it; true on the relay's WEBOK for that place. A place still starting answers
    /// WAIT first.
    /// </summary>
    static bool Register(UdpClient udp, IPEndPoint server, Ticket ticket) {
        byte[] join = Encoding.ASCII.GetBytes($"LBX1 WEBJOIN {ticket.Place} {ticket.UserId} {ticket.Client} V");
        udp.Client.ReceiveTimeout = 1000;
        DateTime until = DateTime.UtcNow.AddSeconds(3);
        bool waiting = false;
        while (DateTime.UtcNow < until) {
            if (!waiting) udp.Send(join, join.Length, server);
            try {
                IPEndPoint from = new(IPAddress.Any, 0);
                string answer = Encoding.ASCII.GetString(udp.Receive(ref from));
                if (answer == "LBX1 WAIT" && !waiting) {
                    waiting = true;
                    until = DateTime.UtcNow.AddSeconds(90);
                } else if (answer.StartsWith("LBX1 WEBOK "))
                    return answer == $"LBX1 WEBOK {ticket.Place}" || answer == $"LBX1 WEBOK {ticket.Place} BAN";
            } catch (SocketException) {
                // No answer within the second: ask again.
            }
        }
        return false;
    }

    /// <summary>One frame from the launcher, unmasked.</summary>
    static (int Opcode, byte[] Payload) ReadFrame(Stream web) {
        byte[] head = ReadExactly(web, 2);
        long size = head[1] & 0x7F;
        if (size >= 126) size = ReadExactly(web, size == 126 ? 2 : 8).Aggregate(0L, (n, b) => n << 8 | b);
        byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(web, 4) : new byte[4];
        byte[] payload = ReadExactly(web, (int)size);
        for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i & 3];
        return (head[0] & 0x0F, payload);
    }

    static byte[] ReadExactly(Stream web, int count) {
        byte[] bytes = new byte[count];
        for (int at = 0; at < count;) {
            int read = web.Read(bytes, at, count - at);
            if (read == 0) throw new EndOfStreamException();
            at += read;
        }
        return bytes;
    }

    /// <summary>One final, unmasked frame; a datagram (at most 65507 bytes) always fits the 16-bit length.</summary>
    static void Frame(Stream web, int opcode, byte[] payload) {
        byte[] head = payload.Length < 126
            ? [(byte)(0x80 | opcode), (byte)payload.Length]
            : [(byte)(0x80 | opcode), 126, (byte)(payload.Length >> 8), (byte)payload.Length];
        lock (web) {
            web.Write(head, 0, head.Length);
            web.Write(payload, 0, payload.Length);
        }
    }
}
