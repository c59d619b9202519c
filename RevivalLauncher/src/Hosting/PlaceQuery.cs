using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    // Asks a game host over its LBX1 UDP socket. "LIST" is answered with
    // "PLACES id|id|...". "JOIN place user client" is answered with
    // "OK place", or with "WAIT" while the place starts, in which case the
    // final answer follows later. No answer reads as nothing.
    internal static class PlaceQuery
    {
        /// <summary>
        /// Returns null when nothing answers or the answer isn't PLACES. "PLACES 1|2" gives
        /// ["1","2"], and a bare "PLACES " gives one empty id, not an empty list.
        /// </summary>
        public static async Task<IList<string>> ListAsync(string host, int port)
        {
            using (var socket = SocketHandles.NotInherited(new UdpClient(AddressFamily.InterNetwork)))
            {
                // With the "LBX1 " prefix, the request is 5 + 4 + 488 = 497 bytes, and the host
                // sees the trailing spaces.
                var answer = await AskAsync(socket, host, port, "LIST" + new string(' ', 488));
                return answer != null && answer.StartsWith("PLACES ")
                    ? answer.Substring("PLACES ".Length).Split('|') : null;
            }
        }

        // A starting place answers WAIT; the final answer may take this long.
        private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(240);

        // Returns the local port the join went out from once the host
        // answers OK, else 0. A host that asks for another client throws
        // WrongClientException.
        public static int Register(string host, int port, int place, long userId, string client = "2008") =>
            Task.Run(() => RegisterAsync(host, port, place, userId, client)).GetAwaiter().GetResult();

        /// <summary>
        /// A proof that doesn't match the pattern is dropped, and the join goes out without it. The
        /// waiting callback runs at most once, only on WAIT.
        /// </summary>
        public static async Task<int> RegisterAsync(string host, int port, int place, long userId,
            string client = "2008", Action waiting = null, string proof = null)
        {
            // Bound up front to an ephemeral port, so the port is known before sending and the
            // later answer reaches this same socket.
            using (var socket = SocketHandles.NotInherited(new UdpClient(new IPEndPoint(IPAddress.Any, 0))))
            {
                int myPort = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
                string message = $"JOIN {place} {userId} {client}"
                    // Optional proof: a number and a 64-digit hex hash.
                    + (proof != null && System.Text.RegularExpressions.Regex.IsMatch(proof, "^\\d{1,12} [0-9A-Fa-f]{64}$")
                        ? " " + proof : "");
                string answer = await AskAsync(socket, host, port, message).ConfigureAwait(false);
                if (answer == "WAIT")
                {
                    // The host sends the final answer to this socket once
                    // the place has started.
                    waiting?.Invoke();
                    // Null after 240 s of silence, which makes the join return 0.
                    answer = await ListenAsync(socket, StartWait).ConfigureAwait(false);
                }
                // Checked for both the direct answer and the one after WAIT.
                if (answer != null && answer.StartsWith("CLIENT "))
                    throw new WrongClientException(answer.Substring("CLIENT ".Length).Trim());
                // Only an answer naming exactly this place counts. For place 5, "OK 50" gives 0.
                return answer == "OK " + place || answer == "OK " + place + " BAN" ? myPort : 0;
            }
        }

        /// <summary>
        /// Null on timeout or socket error. Repeated "LBX1 WAIT" packets don't end the wait.
        /// </summary>
        private static async Task<string> ListenAsync(UdpClient socket, TimeSpan timeout)
        {
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
                    while (true)
                    {
                        UdpReceiveResult packet = await socket.ReceiveAsync(cts.Token).ConfigureAwait(false);
                        // Bytes above 127 decode as '?'.
                        string text = Encoding.ASCII.GetString(packet.Buffer);
                        if (!text.StartsWith("LBX1 ") || text == "LBX1 WAIT") continue;
                        return text.Substring("LBX1 ".Length);
                    }
            }
            catch (OperationCanceledException) { return null; }
            catch (SocketException) { return null; }
        }

        private static async Task<string> AskAsync(UdpClient socket, string host, int port, string message)
        {
            IPAddress address;
            try
            {
                // Only an IPv4 address fits the socket. With none, the query answers null.
                if (!IPAddress.TryParse(host, out address))
                    address = (await Dns.GetHostAddressesAsync(host))
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException) { return null; }
            if (address == null) return null;

            byte[] request = Encoding.ASCII.GetBytes("LBX1 " + message);
            var endpoint = new IPEndPoint(address, port);

            // UDP is lossy: three short tries.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A failed send ends all tries at once.
                try { await socket.SendAsync(request, request.Length, endpoint); }
                catch (SocketException) { return null; }

                // Each try waits 600 ms, so silence costs about 1.8 s before null.
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(600)))
                {
                    try
                    {
                        while (true)
                        {
                            // Every try sends the same request, so a late reply to an earlier try
                            // is taken as the answer. WAIT is returned as-is here.
                            UdpReceiveResult packet = await socket.ReceiveAsync(cts.Token);
                            string text = Encoding.ASCII.GetString(packet.Buffer);
                            // Packets without the prefix are skipped but still use up this try's
                            // 600 ms.
                            if (!text.StartsWith("LBX1 ")) continue;
                            return text.Substring("LBX1 ".Length);
                        }
                    }
                    catch (OperationCanceledException) { }
                    catch (SocketException) { }
                }
            }
            return null;
        }
    }
}
