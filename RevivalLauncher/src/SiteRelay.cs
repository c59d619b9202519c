using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;

namespace RevivalLauncher;

internal static partial class SiteRelay {
    /// <summary>
    /// One request from a game, sent on to the site with only the Forwarded headers (and the body's
    /// type), and the site's answer passed back. 400 for a request that can't be read, 413 past
    /// MaxRequest, 502 when the site can't be reached.
    /// </summary>
    private static void Serve(TcpClient client, string origin) {
        using (client) {
            try {
                NetworkStream stream = client.GetStream();
                byte[] data = new byte[64 * 1024];
                int length = 0, end;
                while ((end = HeaderEnd(data, length)) < 0) {
                    if (!Fill(stream, ref data, ref length)) {
                        if (length > 0) Answer(stream, length >= MaxRequest ? 413 : 400, "text/plain", new byte[0], false);
                        return;
                    }
                }
                string[] lines = Encoding.ASCII.GetString(data, 0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
                string[] start = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2)
                    .Select(pair => (Name: pair[0].Trim(), Value: pair[1].Trim())).ToList();
                string sizeText = headers.FirstOrDefault(h => h.Name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Value ?? "0";
                if (start.Length != 3 || !start[1].StartsWith("/") || !long.TryParse(sizeText, out long size) || size < 0) {
                    Answer(stream, 400, "text/plain", new byte[0], false);
                    return;
                }
                long total = end + 4 + size;
                if (total > MaxRequest) {
                    Answer(stream, 413, "text/plain", new byte[0], false);
                    return;
                }
                while (length < total)
                    if (!Fill(stream, ref data, ref length)) return;

                // A HEAD is asked as a GET, so the answer carries the whole body's length.
                bool head = start[0] == "HEAD";
                using HttpRequestMessage request = new(head ? HttpMethod.Get : new HttpMethod(start[0]), origin + start[1]);
                foreach (var (name, value) in headers.Where(h => Forwarded.Contains(h.Name)))
                    request.Headers.TryAddWithoutValidation(name, value);
                if (size > 0) {
                    request.Content = new ByteArrayContent(data, end + 4, (int)size);
                    string? type = headers.FirstOrDefault(h => h.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)).Value;
                    if (type != null) request.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                }
                HttpResponseMessage response;
                try {
                    response = http.SendAsync(request).GetAwaiter().GetResult();
                } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) {
                    Answer(stream, 502, "text/plain", new byte[0], false);
                    return;
                }
                using (response) {
                    byte[] body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    Answer(stream, (int)response.StatusCode, response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream",
                        body, head);
                }
            } catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) {
                // The game hung up.
            }
        }
    }

    /// <summary>Reads more of the request, growing the buffer up to MaxRequest; false at its end or the cap.</summary>
    private static bool Fill(NetworkStream stream, ref byte[] data, ref int length) {
        if (length == data.Length) {
            if (data.Length >= MaxRequest) return false;
            Array.Resize(ref data, Math.Min(data.Length * 2, MaxRequest));
        }
        int read = stream.Read(data, length, data.Length - length);
        length += read;
        return read > 0;
    }

    /// <summary>Blocks until every game started through the relay has exited, so the relay outlives them.</summary>
    public static void WaitForGames() {
        List<Process> running;
        lock (gate) running = games.ToList();
        foreach (Process game in running) {
            // A game its starter already waited for and disposed is over.
            try { game.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}
