using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Revival.Content;
using static RevivalLauncher.SiteClient;

namespace RevivalLauncher.Hosting;

/// <summary>Lets a player play in a web browser: the game's picture as JPEG or H.264, keyboard, mouse,
/// buttons and wheel back from the page, and the game's own sound as Opus. The picture comes from the
/// renderer's shared frame memory; the sound is captured from the game process (ProcessAudio), so each
/// player hears only their own game.</summary>
internal sealed partial class BrowserPlay : IDisposable
{
    public sealed record Options(LauncherSettings Settings, int Port, int MaxPlayers, string HostKey,
        string Ffmpeg, Action<string> Log, int MaxGuests = 0);

    private sealed record Hello(string Key, long UserId, string UserName, Outfit Outfit, string Client,
        int GamePort, int Place, int Width, int Height, int Fps, string Codec, int Quality,
        int Antialias = 0, bool Sound = false, bool Guest = false);

    private readonly Options options;
    private readonly TcpListener listener;
    private readonly SemaphoreSlim slots;
    private readonly SemaphoreSlim guestSlots;
    private int playing;
    private readonly CancellationTokenSource stop = new();
    private readonly LinkedList<object> line = new();
    private readonly LinkedList<object> guestLine = new();

    // Offsets in the renderer's shared input block.
    private const int Seq = 4, MouseX = 8, MouseY = 12, MoveX = 16, MoveY = 20, Wheel = 24, Buttons = 28,
        Locked = 32, TextCount = 36, Text = 40, Keys = 168, ChatSeq = 424, Chat = 428;

    /// <summary>Frame-size presets, all 4:3.</summary>
    private static readonly (int W, int H)[] Sizes = { (640, 480), (800, 600), (1024, 768) };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is read from other threads without a lock, hence the volatile read.
    /// </summary>
    public int Playing => Thread.VolatileRead(ref playing);

    public BrowserPlay(Options o)
    {
        options = o;
        slots = new SemaphoreSlim(o.MaxPlayers, o.MaxPlayers);
        // SemaphoreSlim needs a maximum of at least 1. The initial count of MaxGuests is what
        // limits guests, so 0 still means no guest slots.
        guestSlots = new SemaphoreSlim(o.MaxGuests, Math.Max(o.MaxGuests, 1));
        listener = new TcpListener(IPAddress.Loopback, o.Port);
        listener.Start();
        _ = Task.Run(AcceptLoop);
        o.Log($"Browser play: up to {o.MaxPlayers} players and {o.MaxGuests} guests, website connection on 127.0.0.1:{o.Port}.");
    }

    private async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
            try
            {
                var connection = await listener.AcceptTcpClientAsync(stop.Token);
                _ = Task.Run(() => Session(connection));
            }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { break; }
    }

    private async Task Stream(Hello hello, ClientProfile client, Link link, CancellationTokenSource cancel)
    {
        await link.SendJsonAsync(83, new { state = "starting" }, cancel.Token);

        // The game server is asked for a joining port for this player first; without one there's nothing to join.
        var registered = await RegisterAsync(hello, cancel.Token);
        if (registered == 0)
        {
            await link.SendJsonAsync(83, new { state = "ended", reason = "The game server didn't answer. Try again in a moment." }, cancel.Token);
            return;
        }
        var outfit = hello.Outfit;
        var appearance = new Appearance
        {
            BodyColors = outfit?.Colors is { Length: 6 } c ? c : Appearance.Default,
            Hats = outfit?.Hats ?? new string[0],
            Face = outfit?.Face, Head = outfit?.Head, TShirt = outfit?.TShirt, Shirt = outfit?.Shirt, Pants = outfit?.Pants,
        };
        var script = LuaScript.Render(client.Year, "join", new()
        {
            ["IP"] = LuaScript.Host("127.0.0.1"), ["PORT"] = LuaScript.Int(hello.GamePort, 1, 65535),
            ["USERID"] = LuaScript.Int((int)MathEx.Clamp(hello.UserId, 1L, int.MaxValue), 1, int.MaxValue),
            ["USERNAME"] = LuaScript.UserName(hello.UserName ?? "Player"),
            ["APPEARANCE"] = appearance.ToLua(), ["CLIENTPORT"] = LuaScript.Int(registered, 0, 65535),
        });

        // Preview mode keeps the renderer's window hidden; its frames and input are shared through memory.
        using var game = client.Launch(options.Settings, options.Settings.BaseUrl, script, null, ProcessWindowStyle.Normal,
            new Dictionary<string, string> {
                ["LEGACYBLOX_PREVIEW"] = "1",
                ["LEGACYBLOX_FPS"] = "60",                                  // motion (and sound) at full rate; the viewer drops what it can't show
                ["LEGACYBLOX_STREAM_SIZE"] = $"{hello.Width}x{hello.Height}",
                ["LEGACYBLOX_STREAM_FPS"] = hello.Fps.ToString(),
                ["LEGACYBLOX_STREAM_AA"] = hello.Antialias.ToString(),            // anti-aliasing as the viewer asked for it
                ["LEGACYBLOX_STREAM_SOUND"] = hello.Sound ? "1" : "0",            // no audio made for a player who can't hear it
            });
        Process? encoder = null, soundEncoder = null;
        ProcessAudio? audio = null;
        try
        {
            // Both blocks are named after the game's process id, so each player's game has its own
            // picture and input.
            using var shared = await OpenShared($"Local\\LegacyBLOX_Preview_{game.Id}", game, cancel.Token);
            using var inputShared = await OpenShared($"Local\\LegacyBLOX_Input_{game.Id}", game, cancel.Token);
            using var frames = shared.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            using var input = inputShared.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            await link.SendJsonAsync(86, new { codec = hello.Codec == "h264" ? "avc1.640028" : "jpeg", width = hello.Width, height = hello.Height }, cancel.Token);

            // The player's controls, straight through to the game's own input buffer.
            var lastInput = DateTime.UtcNow;
            // At most 8 frames wait here; when it is full, writers wait, which slows the capture.
            var video = new BoundedQueue<(byte Type, byte[] Bytes)>(8);
            // For JPEG nothing encodes in the background, so this task only ends when the session
            // is cancelled and never wins the race below.
            var encoding = Task.Delay(-1, cancel.Token);

            Func<byte[], Task> feed;
            if (hello.Codec == "h264")
            {
                encoder = StartEncoder(hello);
                var stdin = encoder.StandardInput.BaseStream;
                feed = raw => stdin.WriteAsync(raw, cancel.Token);
                encoding = Task.Run(() => SplitAccessUnits(encoder!.StandardOutput.BaseStream, video, link, cancel.Token));
            }
            else
            {
                // JPEG quality 50, 65 or 80, on the same quality scale the H.264 encoder uses.
                var quality = hello.Quality switch { 1 => 50, 2 => 65, _ => 80 };
                feed = raw =>
                {
                    var jpeg = EncodeJpeg(raw, hello.Width, hello.Height, quality);
                    // Pending is raised before the frame is queued and lowered only after it is
                    // sent, so it covers frames waiting here as well as frames being written.
                    Interlocked.Add(ref link.Pending, jpeg.Length);
                    return video.WriteAsync((74, jpeg), cancel.Token);
                };
            }

            var sending = Task.Run(async () =>
            {
                for (;;)
                {
                    var (type, bytes) = await video.ReadAsync(cancel.Token);
                    await link.SendAsync(type, bytes, cancel.Token);
                    Interlocked.Add(ref link.Pending, -bytes.Length);
                }
            });
            var receiving = Task.Run(async () =>
            {
                // Any other telegram type, or a lost connection, ends this loop and with it the
                // session.
                while (await link.ReceiveAsync(cancel.Token) is { Item1: 0x49, Item2: var payload })
                {
                    lastInput = DateTime.UtcNow;
                    ApplyInput(input, payload, hello.Guest);
                }
            });
            var pumping = Task.Run(() => PumpFrames(frames, hello, feed, link, game, cancel.Token));
            if (hello.Sound && (audio = await ProcessAudio.StartAsync(game.Id)) is not null)
            {
                soundEncoder = StartSoundEncoder();
                var pcm = soundEncoder.StandardInput.BaseStream;
                audio.Captured += data =>
                {
                    // Each captured block is flushed at once so the encoder isn't kept waiting.
                    // Writes that fail after the encoder has exited are ignored.
                    try { pcm.Write(data); pcm.Flush(); }
                    catch (Exception e) when (e is IOException or ObjectDisposedException) { }
                };
                await link.SendJsonAsync(85, new { rate = ProcessAudio.Rate, channels = ProcessAudio.Channels }, cancel.Token);
                _ = Task.Run(() => SendOpus(soundEncoder!.StandardOutput.BaseStream, link, cancel.Token));
            }
            else if (hello.Sound) options.Log("Browser play: this Windows can't record a game's sound; playing without it.");

            await link.SendJsonAsync(83, new { state = "playing" }, cancel.Token);
            options.Log($"Browser play: {hello.UserName} is playing.");
            var idle = Task.Run(async () =>
            {
                // Idle time is checked every 15 seconds, so the kick lands between 10 and about
                // 10¼ minutes after the last input.
                while (DateTime.UtcNow - lastInput < IdleKick)
                    await Task.Delay(TimeSpan.FromSeconds(15), cancel.Token);
            });

            // Whichever task ends first ends the session; the others are stopped by the cancel in
            // finally.
            var first = await Task.WhenAny(receiving, pumping, sending, encoding, idle, game.WaitForExitAsync(cancel.Token));
            // An empty reason means the viewer went away, so no "ended" message is sent.
            var reason = first == idle ? "You were away for a while, so the game was closed." : game.HasExited ? "The game closed." : "";
            if (reason.Length > 0) await Try(() => link.SendJsonAsync(83, new { state = "ended", reason }, cancel.Token));
            options.Log($"Browser play: {hello.UserName} left.");
        }
        finally
        {
            // The cancel comes first so the loops stop before the processes they read from are
            // killed.
            cancel.Cancel();
            audio?.Dispose();
            if (soundEncoder is not null) { try { if (!soundEncoder.HasExited) soundEncoder.Kill(); } catch (InvalidOperationException) { } soundEncoder.Dispose(); }
            try { if (!game.HasExited) game.Kill(); } catch (InvalidOperationException) { }
            if (encoder is not null) { try { if (!encoder.HasExited) encoder.Kill(); } catch (InvalidOperationException) { } encoder.Dispose(); }
        }
    }

    /// <summary>Tell the game server, on its own port, that this player is about to join from the port
    /// picked here; that port once the server agrees, 0 if it never does.</summary>
    private static async Task<int> RegisterAsync(Hello hello, CancellationToken cancel)
    {
        using var udp = SocketHandles.NotInherited(new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)));
        var picked = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var message = Encoding.ASCII.GetBytes($"LBX1 WEBJOIN {hello.Place} {hello.UserId} {hello.Client}");
        var server = new IPEndPoint(IPAddress.Loopback, hello.GamePort);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            await udp.SendAsync(message, message.Length, server);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                for (;;)
                {
                    var heard = Encoding.ASCII.GetString((await udp.ReceiveAsync(timeout.Token)).Buffer);
                    // WAIT means the server is still deciding. The same attempt then waits up to
                    // 95 seconds instead of 2, and the message is not sent again.
                    if (heard == "LBX1 WAIT") { timeout.CancelAfter(TimeSpan.FromSeconds(95)); continue; }
                    // Any other reply is final. A refusal returns 0 at once and is not retried.
                    return heard.StartsWith($"LBX1 WEBOK {hello.Place}") ? picked : 0;
                }
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { }
        }
        return 0;
    }

    /// <summary>Wait, up to about 30 seconds, for the renderer to create a named shared-memory block.</summary>
    private static async Task<MemoryMappedFile> OpenShared(string name, Process game, CancellationToken cancel)
    {
        // 300 tries × 100 ms is about 30 seconds. The process is checked on each try, so a crashed
        // game fails at once.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            try { return MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite); }
            catch (FileNotFoundException) { }
            if (game.HasExited) throw new InvalidOperationException("The game closed while starting.");
            await Task.Delay(100, cancel);
        }
        throw new InvalidOperationException("The game didn't start.");
    }

    private Process StartEncoder(Hello hello)
    {
        // Lower quality numbers mean a higher CRF (smaller output) and a lower bitrate ceiling;
        // any other value gets the best setting.
        var (crf, maxRate) = hello.Quality switch { 1 => (28, 2), 2 => (25, 4), _ => (22, 7) };
        var start = new ProcessStartInfo(options.Ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = false,
        };
        // Keyframes come every Fps × 2 frames, which is two seconds. The buffer size is half of
        // maxrate but never below 1M; quality 1 gives 2M and 1M. The inserted access-unit
        // delimiters are what SplitAccessUnits cuts on.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", "bgr0", "-s", $"{hello.Width}x{hello.Height}", "-r", hello.Fps.ToString(),
            "-i", "pipe:0", "-c:v", "libx264", "-preset", "veryfast", "-tune", "zerolatency", "-crf", crf.ToString(), "-maxrate", $"{maxRate}M", "-bufsize", $"{Math.Max(1, maxRate / 2)}M",
            "-g", (hello.Fps * 2).ToString(), "-profile:v", "high", "-level", "4.0", "-pix_fmt", "yuv420p", "-bsf:v", "h264_metadata=aud=insert", "-flush_packets", "1", "-f", "h264", "pipe:1" })
            ProcessExtensions.AddArgument(start, a);
        return Process.Start(start) ?? throw new InvalidOperationException("The video encoder didn't start.");
    }

    /// <summary>The sound encoder: 48 kHz stereo 16-bit PCM in on stdin, low-delay Opus in an Ogg stream
    /// out on stdout.</summary>
    private Process StartSoundEncoder()
    {
        var start = new ProcessStartInfo(options.Ffmpeg)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error",
            "-f", "s16le", "-ar", ProcessAudio.Rate.ToString(), "-ac", ProcessAudio.Channels.ToString(), "-i", "pipe:0",
            "-c:a", "libopus", "-b:a", "64k", "-application", "lowdelay", "-frame_duration", "20", "-page_duration", "20000",
            "-flush_packets", "1", "-f", "ogg", "pipe:1" })
            ProcessExtensions.AddArgument(start, a);
        return Process.Start(start) ?? throw new InvalidOperationException("The sound encoder didn't start.");
    }

    /// <summary>Ogg out of the sound encoder, taken apart into Opus packets: the first two (the OpusHead
    /// and OpusTags headers) are dropped, and every later packet goes to the viewer as a telegram of its own.</summary>
    private static async Task SendOpus(Stream ogg, Link link, CancellationToken cancel)
    {
        var page = new byte[27 + 255];
        var gathered = new MemoryStream();
        var packets = 0;
        for (;;)
        {
            if (!await FullyRead(ogg, page, 27, cancel)) return;
            // If the capture pattern isn't here, the page boundaries are lost and the rest of the
            // stream can't be parsed, so sending stops.
            if (page[0] != 'O' || page[1] != 'g' || page[2] != 'g' || page[3] != 'S') return;   // lost in step; the encoder is broken
            var segments = page[26];
            // The segment table reuses the same buffer. It holds at most 255 entries, which fits
            // in the 27 + 255 bytes.
            if (!await FullyRead(ogg, page, segments, cancel)) return;
            for (var i = 0; i < segments; i++)
            {
                var piece = new byte[page[i]];
                if (!await FullyRead(ogg, piece, piece.Length, cancel)) return;
                gathered.Write(piece);
                // In Ogg lacing, a segment of 255 bytes means the packet carries on into the next
                // segment. Any shorter segment, including 0, ends the packet, so a packet can span
                // pages.
                if (page[i] != 255)                                  // a packet ends here
                {
                    // `packets` counts finished packets. Packets 0 and 1 are the OpusHead and
                    // OpusTags headers and are never sent.
                    if (packets >= 2 && gathered.Length > 0) await link.SendAsync(0x41, gathered.ToArray(), cancel);
                    packets++;
                    gathered.SetLength(0);
                }
            }
        }

        // Reads into `buffer` until `count` bytes came out of the stream; false at the end of the stream.
        static async Task<bool> FullyRead(Stream stream, byte[] buffer, int count, CancellationToken cancel)
        {
            var total = 0;
            while (total < count)
            {
                var read = await stream.ReadAsync(buffer, total, count - total, cancel);
                if (read <= 0) return false;
                total += read;
            }
            return true;
        }
    }

    /// <summary>H.264 out of the encoder, one telegram per access unit (IDR beginnings flagged), cut
    /// at the encoder's own unit delimiters, which it was asked to write.</summary>
    private static async Task SplitAccessUnits(Stream h264, BoundedQueue<(byte Type, byte[] Bytes)> video, Link link, CancellationToken cancel)
    {
        var gathered = new MemoryStream();
        var chunk = new byte[262144];
        int count;
        while ((count = await h264.ReadAsync(chunk, cancel)) > 0)
        {
            gathered.Write(chunk, 0, count);
            for (;;)
            {
                var buffer = gathered.GetBuffer();
                var length = (int)gathered.Length;
                var found = -1;
                // The search starts at 5, so a delimiter at the very start of the buffer (00 00 00
                // 01 09) is never a cut point and no empty unit is sent. Each unit runs up to the
                // next delimiter, which only the following unit can close, so a unit goes out only
                // once its successor has begun.
                for (var i = 5; i + 4 < length; i++) if (buffer[i] == 0 && buffer[i + 1] == 0 && buffer[i + 2] == 0 && buffer[i + 3] == 1 && buffer[i + 4] == 9) { found = i; break; }
                if (found < 0) break;
                var unit = new byte[found + 1];
                // Byte 0 of the telegram is the key-frame flag (1 or 0); the H.264 bytes follow
                // from byte 1, so the unit is one byte longer than `found`.
                unit[0] = (byte)(IsKeyFrame(buffer, found) ? 1 : 0);
                Buffer.BlockCopy(buffer, 0, unit, 1, found);
                // The unsent tail, starting with the delimiter just found, moves to the front of
                // the buffer so the next search begins at the next unit.
                var rest = new byte[length - found];
                Buffer.BlockCopy(buffer, found, rest, 0, rest.Length);
                gathered.SetLength(0);
                gathered.Write(rest);
                Interlocked.Add(ref link.Pending, unit.Length);
                await video.WriteAsync((0x46, unit), cancel);
            }
        }
    }

    private static bool IsKeyFrame(byte[] unit, int length)
    {
        for (var i = 0; i + 4 < length; i++)
            if (unit[i] == 0 && unit[i + 1] == 0 && unit[i + 2] == 1 && (unit[i + 3] & 0x1F) == 5) return true;
        return false;
    }

    private static async Task PumpFrames(MemoryMappedViewAccessor frames, Hello hello,
        Func<byte[], Task> feed, Link link, Process game, CancellationToken cancel)
    {
        var size = hello.Width * hello.Height * 4;
        var last = -1;
        var interval = Stopwatch.Frequency / hello.Fps;
        var previous = 0L;
        var raw = new byte[size];
        while (!cancel.IsCancellationRequested && !game.HasExited)
        {
            await Task.Delay(2, cancel);
            var frame = frames.ReadInt32(16);
            // Frame header: width at byte 4, height at byte 8, frame counter at byte 16, pixels
            // from byte 32. A frame of the wrong size, for example one made before a resize, is
            // never sent.
            if (frame == last || frames.ReadInt32(4) != hello.Width || frames.ReadInt32(8) != hello.Height) continue;
            // `last` is updated even when the frame is then skipped, so the same frame is never
            // picked up twice.
            last = frame;
            var now = Stopwatch.GetTimestamp();
            // A frame is skipped if it arrives in under three quarters of the interval. At 30 fps
            // that means anything closer than 25 ms after the last sent frame. Frames are also
            // skipped while more than 400,000 video bytes are still unsent.
            if (now - previous < interval * 3 / 4 || Interlocked.Read(ref link.Pending) > 400_000) continue;   // too soon, or the network is behind
            previous = now;
            frames.ReadArray(32, raw, 0, size);
            await feed(raw);
        }
    }

    /// <summary>A BGRA frame in, JPEG out: rows are width × 4 bytes with no padding, copied one at a time
    /// onto the bitmap's own stride.</summary>
    private static byte[] EncodeJpeg(byte[] bgra32, int width, int height, int quality)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            // The source rows have no padding; the bitmap's stride can be wider, so each row is
            // copied to its own position.
            for (var y = 0; y < height; y++)
                Marshal.Copy(bgra32, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
        }
        finally { bitmap.UnlockBits(data); }
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");
        using var parameters = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality) } };
        using var output = new MemoryStream();
        bitmap.Save(output, encoder, parameters);
        return output.ToArray();
    }

    private static void ApplyInput(MemoryMappedViewAccessor input, byte[] json, bool guest)
    {
        InputMessage? m;
        try { m = JsonSerializer.Deserialize<InputMessage>(json, Json); }
        catch (JsonException) { return; }
        if (m is null) return;
        // A guest can't type freely: chat only takes the fixed safe phrases (Revival.Content.SafeChat),
        // Enter and '/' never reach the game, and typed text may hold no '/' or line break.
        if (guest && ((m.T == "chat" && !SafeChat.IsPhrase(m.S))
            || (m.T == "k" && m.C is 0x1C or 0x35 or 0x9C) || (m.T == "c" && m.S?.IndexOfAny(new[] { '/', '\r', '\n' }) >= 0)))
            return;
        switch (m.T)
        {
            case "k" when m.C is > 0 and < 256: input.Write(Keys + m.C, (byte)(m.D != 0 ? 1 : 0)); break;
            case "m": input.Write(MouseX, MathEx.Clamp(m.X, 0, 4096)); input.Write(MouseY, MathEx.Clamp(m.Y, 0, 4096)); break;
            // Relative movement and the wheel (below) are added to the values already there, so
            // several messages between reads add up.
            case "r": input.Write(MoveX, input.ReadInt32(MoveX) + MathEx.Clamp(m.X, -500, 500)); input.Write(MoveY, input.ReadInt32(MoveY) + MathEx.Clamp(m.Y, -500, 500)); break;
            case "b": input.Write(Buttons, m.B & 7); break;
            case "w": input.Write(Wheel, input.ReadInt32(Wheel) + MathEx.Clamp(m.D, -1200, 1200)); break;
            case "l": input.Write(Locked, m.L != 0 ? 1 : 0); break;
            // `Locked` (32) is used here as a length: at most 32 characters per message, half the
            // ring.
            case "c" when m.S is { Length: > 0 and <= Locked }:
                var n = input.ReadInt32(TextCount);
                // Text is a ring of 64 UTF-16 characters: 64 × 2 = 128 bytes, from offset 40 up to
                // Keys at 168. The count only ever grows, and the position is count % 64, so 70
                // characters written in total leave the next one at slot 6.
                foreach (var ch in m.S) input.Write(Text + n++ % 64 * 2, ch);
                input.Write(TextCount, n);
                break;
            case "chat" when m.S is { Length: > 0 }:
                var phrase = m.S.Length > 100 ? m.S.Substring(0, 100) : m.S;
                // All 128 character slots (256 bytes) are rewritten, and everything past the
                // phrase is zeroed, so no part of a longer earlier message remains.
                for (var i = 0; i < 128; i++) input.Write(Chat + i * 2, i < phrase.Length ? phrase[i] : '\0');
                // The chat counter goes up only after the text is complete, so a reader that
                // watches ChatSeq sees the whole phrase.
                input.Write(ChatSeq, input.ReadInt32(ChatSeq) + 1);
                break;
            case "up": for (var i = 0; i < 256; i++) input.Write(Keys + i, (byte)0); input.Write(Buttons, 0); break;    // the viewer lost focus: nothing stays held
            default: return;
        }
        // Seq goes up once per applied message, and only after its fields are written. Ignored or
        // malformed messages return before this and leave it unchanged.
        input.Write(Seq, input.ReadInt32(Seq) + 1);
    }

    public void Dispose()
    {
        stop.Cancel();
        try { listener.Stop(); }
        catch (SocketException) { }
    }

    private sealed record InputMessage(string T, int C, int D, int X, int Y, int B, int L, string? S);

    /// <summary>How long a player may send no input at all before their game is closed.</summary>
    private static readonly TimeSpan IdleKick = TimeSpan.FromMinutes(10);

    private static async Task Try(Func<Task> work)
    {
        try { await work(); } catch (Exception e) when (e is IOException or OperationCanceledException or SocketException) { }
    }

    /// <summary>
    /// The website's connection for one player: typed telegrams each way, each with its length, so a
    /// stream of them can be taken apart again, and a count of the video bytes handed over but not yet
    /// sent, so the capture holds back while the network is behind.
    /// </summary>
    private sealed class Link
    {
        private NetworkStream stream;
        private readonly SemaphoreSlim writing;
        public long Pending;    // bytes handed over but not yet out the network

        public Link(NetworkStream stream) { this.stream = stream; writing = new SemaphoreSlim(1, 1); }

        /// <summary>One telegram out: type, little-endian length, then the payload; one telegram at a time, so two calls can't interleave.</summary>
        public async Task SendAsync(byte type, byte[] payload, CancellationToken cancel)
        {
            var telegram = new byte[5];
            telegram[0] = type;
            BinaryPrimitives.WriteInt32LittleEndian(telegram.AsSpan(1), payload.Length);
            // Header and payload are written under one lock, so video, sound and state messages
            // from different tasks never interleave.
            await writing.WaitAsync(cancel);
            try
            {
                await stream.WriteAsync(telegram, cancel);
                await stream.WriteAsync(payload, cancel);
            }
            finally { writing.Release(); }
        }

        public Task SendJsonAsync(byte type, object value, CancellationToken cancel)
            => SendAsync(type, JsonSerializer.SerializeToUtf8Bytes(value, Json), cancel);

        /// <summary>The next telegram the viewer sent, or nothing once the connection is gone.</summary>
        public async Task<(byte Type, byte[] Payload)?> ReceiveAsync(CancellationToken cancel)
        {
            var head = new byte[5];
            if (!await ReadExactly(head, cancel)) return null;
            var size = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(1));
            // The limit is checked before allocating, so a bad length can't make the server
            // allocate a huge buffer.
            if (size is < 0 or > 65536) return null;                 // nothing the viewer sends is that large
            var payload = new byte[size];
            return await ReadExactly(payload, cancel) ? (head[0], payload) : null;
        }

        /// <summary>Fills the buffer from the connection; false once it ended.</summary>
        private async Task<bool> ReadExactly(byte[] buffer, CancellationToken cancel)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var n = await stream.ReadAsync(buffer, read, buffer.Length - read, cancel);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }
    }
}
