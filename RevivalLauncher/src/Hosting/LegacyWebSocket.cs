using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    /// <summary>
    /// A WebSocket client (RFC 6455) with only what the website relay needs: one game datagram per
    /// binary message, a ping every KeepAlive, and the site's close answered. Written out rather than
    /// ClientWebSocket, which needs Windows 8 under .NET Framework.
    /// </summary>
    public sealed class LegacyWebSocket : IDisposable
    {
        const string AcceptSuffix = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        const int Continuation = 0x0, Binary = 0x2, Close = 0x8, Ping = 0x9, Pong = 0xA;
        static readonly RandomNumberGenerator Random = RandomNumberGenerator.Create();

        public TimeSpan KeepAlive { get; set; }

        readonly TcpClient tcp = new TcpClient();
        // Sends and receives may start before Open is done (WebsiteConnection starts its pump
        // first); they wait here. Cancelled when the open fails or the socket is aborted.
        readonly TaskCompletionSource<Stream> opened = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        // One frame at a time: the game's datagrams, pings and the close answer share the stream.
        readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);
        System.Threading.Timer pinger;

        /// <summary>Connects to the site's relay (ws:// or wss:// as the site is http or https) with the join's relay token.</summary>
        public async Task Open(Uri site, string token)
        {
            try
            {
                Uri address = new Uri(site, "api/launcher/relay?token=" + Uri.EscapeDataString(token));
                await tcp.ConnectAsync(address.Host, address.Port);
                Stream stream = tcp.GetStream();
                if (address.Scheme == Uri.UriSchemeHttps)
                {
                    SslStream secure = new SslStream(stream);
                    await secure.AuthenticateAsClientAsync(address.Host);
                    stream = secure;
                }
                byte[] nonce = new byte[16];
                lock (Random) Random.GetBytes(nonce);
                string key = Convert.ToBase64String(nonce);
                byte[] request = Encoding.ASCII.GetBytes("GET " + address.PathAndQuery + " HTTP/1.1\r\nHost: " + address.Authority +
                    "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
                await stream.WriteAsync(request, 0, request.Length);

                string head = await ReadHead(stream);
                string accept;
                using (SHA1 sha = SHA1.Create())
                    accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptSuffix)));
                // Only a 101 carrying the hash of our key is the site's relay taking us.
                if (!head.StartsWith("HTTP/1.1 101 ") || head.IndexOf("\r\nSec-WebSocket-Accept: " + accept + "\r\n", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // A refusal's body carries the site's JSON "error" text, as its other answers do.
                    Match length = Regex.Match(head, @"\r\nContent-Length: *(\d{1,4})\r\n", RegexOptions.IgnoreCase);
                    byte[] body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                    await Fill(stream, body, 0, body.Length, CancellationToken.None);
                    SiteClient.Error refusal = null;
                    try { refusal = System.Text.Json.JsonSerializer.Deserialize<SiteClient.Error>(body); } catch { }
                    if (refusal?.error != null) throw new SiteClient.SiteException(refusal.error);
                    throw new IOException("The website relay answered: " + head.Split('\r')[0]);
                }
                opened.TrySetResult(stream);
                if (KeepAlive > TimeSpan.Zero)
                    pinger = new System.Threading.Timer(delegate
                    {
                        // A dead connection shows in the next send or receive; the ping's own failure is only observed.
                        Send(Ping, new byte[0], 0, CancellationToken.None).ContinueWith(failed => failed.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    }, null, KeepAlive, KeepAlive);
            }
            catch
            {
                opened.TrySetCanceled();
                throw;
            }
        }

        /// <summary>The answer's status line and headers, read a byte at a time so no frame after them is taken.</summary>
        static async Task<string> ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            byte[] one = new byte[1];
            while (head.Length < 8192)
            {
                if (await stream.ReadAsync(one, 0, 1) == 0) break;
                head.Append((char)one[0]);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") return head.ToString();
            }
            throw new IOException("The website closed the relay connection.");
        }

        /// <summary>One message of count bytes. A datagram is at most 65507 bytes, so the 16-bit length always fits.</summary>
        public Task SendBinaryAsync(byte[] buffer, int count, CancellationToken cancel) => Send(Binary, buffer, count, cancel);

        async Task Send(int opcode, byte[] payload, int count, CancellationToken cancel)
        {
            Stream stream = await opened.Task;
            int head = count < 126 ? 2 : 4;
            byte[] frame = new byte[head + 4 + count];
            frame[0] = (byte)(0x80 | opcode);
            frame[1] = (byte)(0x80 | (count < 126 ? count : 126));
            if (count >= 126) { frame[2] = (byte)(count >> 8); frame[3] = (byte)count; }
            // Every frame a client sends is masked with a fresh key.
            byte[] mask = new byte[4];
            lock (Random) Random.GetBytes(mask);
            Buffer.BlockCopy(mask, 0, frame, head, 4);
            for (int i = 0; i < count; i++) frame[head + 4 + i] = (byte)(payload[i] ^ mask[i & 3]);
            await sending.WaitAsync(cancel);
            try { await stream.WriteAsync(frame, 0, frame.Length, cancel); }
            finally { sending.Release(); }
        }

        /// <summary>
        /// The next binary message into buffer, returning its length; -1 once the site has closed.
        /// Pings are answered on the way.
        /// </summary>
        public async Task<int> ReceiveBinaryAsync(byte[] buffer, CancellationToken cancel)
        {
            Stream stream = await opened.Task;
            byte[] head = new byte[8];
            int length = 0;
            while (true)
            {
                if (!await Fill(stream, head, 0, 2, cancel)) return -1;
                bool final = (head[0] & 0x80) != 0;
                int opcode = head[0] & 0x0F;
                long size = head[1] & 0x7F;
                if (size >= 126)
                {
                    int bytes = size == 126 ? 2 : 8;
                    if (!await Fill(stream, head, 0, bytes, cancel)) return -1;
                    size = 0;
                    for (int i = 0; i < bytes; i++) size = size << 8 | head[i];
                }
                // Control frames are read aside so they don't land inside a fragmented message.
                byte[] into = opcode >= Close ? new byte[Math.Min(size, 125)] : buffer;
                int at = opcode >= Close ? 0 : length;
                if (size > into.Length - at) throw new IOException("The website sent a message larger than a game datagram.");
                if (!await Fill(stream, into, at, (int)size, cancel)) return -1;
                if (opcode == Close)
                {
                    await Send(Close, into, (int)size, cancel);
                    return -1;
                }
                if (opcode == Ping) await Send(Pong, into, (int)size, cancel);
                else if (opcode == Binary || opcode == Continuation)
                {
                    length += (int)size;
                    if (final) return length;
                }
            }
        }

        static async Task<bool> Fill(Stream stream, byte[] into, int at, int count, CancellationToken cancel)
        {
            while (count > 0)
            {
                int read = await stream.ReadAsync(into, at, count, cancel);
                if (read == 0) return false;
                at += read;
                count -= read;
            }
            return true;
        }

        /// <summary>Drops the connection at once, which also ends a receive in progress.</summary>
        public void Abort()
        {
            opened.TrySetCanceled();
            pinger?.Dispose();
            tcp.Close();
        }

        public void Dispose() => Abort();
    }
}
