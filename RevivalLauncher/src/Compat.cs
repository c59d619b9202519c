// Stand-ins for the newer .NET calls the code uses, under the names it calls them by, so both
// programs build for .NET Framework 4.8. Compiled into the launcher and the updater.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class TaskEx
{
    /// <summary>Throws TimeoutException when the task hasn't finished in time.</summary>
    public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout)
    {
        using (var cancel = new CancellationTokenSource())
        {
            // If the delay finishes first, TimeoutException is thrown and the task keeps running
            // unobserved.
            if (await Task.WhenAny(task, Task.Delay(timeout, cancel.Token)) != task) throw new TimeoutException();
            // The task won, so the delay's timer is cancelled instead of being left to run out.
            cancel.Cancel();
            // Awaiting the finished task returns its result or rethrows its exception.
            return await task;
        }
    }

    public static async Task<T> WaitAsync<T>(this Task<T> task, CancellationToken cancel)
    {
        var cancelled = new TaskCompletionSource<T>();
        // The inner await returns whichever task finished first and the outer one unwraps it, so a
        // fired token throws TaskCanceledException while the original task runs on; the
        // registration is disposed on return.
        using (cancel.Register(() => cancelled.TrySetCanceled(cancel)))
            return await await Task.WhenAny(task, cancelled.Task);
    }
}

internal static class FileAsync
{
    /// <summary>
    /// Encoded as UTF-8 without a byte order mark.
    /// </summary>
    public static Task WriteAllTextAsync(string path, string text) => WriteAllBytesAsync(path, new UTF8Encoding(false).GetBytes(text));

    public static async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        // Create makes or truncates the file, Read sharing lets others read while it is written,
        // and the last argument opens it for asynchronous I/O.
        using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, true))
            await file.WriteAsync(bytes, 0, bytes.Length);
    }
}

internal static class FileEx
{
    public static void Move(string source, string destination, bool overwrite)
    {
        // File.Move on .NET Framework refuses an existing target, so with overwrite that target is
        // deleted first.
        if (overwrite && File.Exists(destination)) File.Delete(destination);
        File.Move(source, destination);
    }
}

internal static class PathEx
{
    public static string GetRelativePath(string relativeTo, string path)
    {
        // The trailing separator stops C:\games from matching C:\gamesX: with C:\games, the path
        // C:\games\2008\a.exe gives 2008\a.exe.
        var from = Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        // A path outside the base comes back whole and absolute, and so does the base itself,
        // since it lacks the trailing separator.
        if (!full.StartsWith(from, StringComparison.OrdinalIgnoreCase)) return full;
        return full.Substring(from.Length);
    }
}

internal static class Hex
{
    /// <summary>Uppercase, like Convert.ToHexString.</summary>
    public static string Of(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
}

internal static class CryptoEx
{
    public static byte[] Sha256(Stream stream)
    {
        using (var sha = SHA256.Create()) return sha.ComputeHash(stream);
    }
}

internal static class Bytes
{
    /// <summary>Lowercase hex of the SHA-256, the form the site's recipes publish.</summary>
    public static string Sha256Hex(byte[] bytes)
    {
        // BitConverter gives "0A-FF"; dashes removed and lowercased, that becomes "0aff".
        using (var sha = SHA256.Create()) return Hex.Of(sha.ComputeHash(bytes)).ToLowerInvariant();
    }
}

internal static class MathEx
{
    /// <summary>
    /// Clamp(300, 0, 255) gives 255 and Clamp(-4, 0, 255) gives 0.
    /// </summary>
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
}

internal static class RandomEx
{
    public static readonly Random Shared = new Random();
}

internal static class ProcessExtensions
{
    /// <summary>
    /// Appends one argument, quoted so that both Windows' and Mono's splitting give it back as it
    /// was: inside double quotes a backslash stays as it is unless a quote or the end follows.
    /// </summary>
    public static void AddArgument(this ProcessStartInfo start, string argument)
    {
        var quoted = new StringBuilder("\"");
        for (var i = 0; i < argument.Length; i++)
        {
            var slashes = 0;
            // Counts a run of backslashes, leaving i on the first other character or at the end.
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            // A run at the end is doubled, so C:\dir\ becomes "C:\dir\\" and the closing quote
            // stays a closing quote.
            if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
            // Before a quote, 2n + 1 backslashes are written: a"b becomes "a\"b", and a\"b becomes
            // "a\\\"b".
            if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
            // Mono halves a run of backslashes inside quotes, Windows keeps it: doubled before a
            // closing quote, both give the run back; the next character goes unquoted between.
            else if (slashes > 1 && !char.IsWhiteSpace(argument[i]) && argument[i] != '\'') quoted.Append('\\', slashes * 2).Append('"').Append(argument[i]).Append('"');
            else quoted.Append('\\', slashes).Append(argument[i]);
        }
        quoted.Append('"');
        // The quoted argument is joined to any earlier ones with one space; an empty argument is
        // written as "".
        start.Arguments = start.Arguments.Length == 0 ? quoted.ToString() : start.Arguments + " " + quoted;
    }

    public static Task WaitForExitAsync(this Process process, CancellationToken cancel = default)
    {
        // Continuations run asynchronously, not inline on the thread that raises Exited.
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => exited.TrySetResult(true);
        // Checked after subscribing, so an exit just before the handler was attached still
        // completes the task; TrySetResult makes a second completion harmless.
        if (process.HasExited) exited.TrySetResult(true);
        // Cancelling ends only the wait; the process keeps running.
        cancel.Register(() => exited.TrySetCanceled(cancel));
        return exited.Task;
    }
}

internal static class StreamShims
{
    public static Task<int> ReadAsync(this Stream stream, byte[] buffer, CancellationToken cancel = default) => stream.ReadAsync(buffer, 0, buffer.Length, cancel);
    public static Task WriteAsync(this Stream stream, byte[] buffer, CancellationToken cancel = default) => stream.WriteAsync(buffer, 0, buffer.Length, cancel);
    public static void Write(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
}

internal static class SocketShims
{
    // A receive that a cancelled wait left behind is kept and handed to the next wait, so the
    // datagram it takes isn't lost.
    static readonly ConditionalWeakTable<UdpClient, Task<UdpReceiveResult>> pending = new ConditionalWeakTable<UdpClient, Task<UdpReceiveResult>>();

    public static async Task<UdpReceiveResult> ReceiveAsync(this UdpClient client, CancellationToken cancel)
    {
        Task<UdpReceiveResult> receive;
        // The lock makes the check and the add one step, so two waits on one client can't start
        // two receives.
        lock (pending)
            if (!pending.TryGetValue(client, out receive)) pending.Add(client, receive = client.ReceiveAsync());
        // Cancelling gives up only the wait; the entry is removed only once the receive has
        // finished, so a receive still running stays for the next call.
        try { return await receive.WaitAsync(cancel); }
        finally { if (receive.IsCompleted) lock (pending) pending.Remove(client); }
    }

    /// <summary>
    /// The send itself goes on when the token fires; only the wait for it is cancelled.
    /// </summary>
    public static Task<int> SendAsync(this UdpClient client, byte[] datagram, int bytes, IPEndPoint endPoint, CancellationToken cancel) =>
        client.SendAsync(datagram, bytes, endPoint).WaitAsync(cancel);

    public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancel)
    {
        // Stopping the listener is what ends a pending accept; the failure that follows counts as
        // a cancellation only if the token fired, and any other error passes through.
        using (cancel.Register(listener.Stop))
        {
            try { return await listener.AcceptTcpClientAsync(); }
            catch (Exception) when (cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
        }
    }
}

internal static class CollectionExtensions
{
    /// <summary>
    /// A missing key gives fallback, which is the type's default unless given.
    /// </summary>
    public static V GetValueOrDefault<K, V>(this IReadOnlyDictionary<K, V> dictionary, K key, V fallback = default!) =>
        dictionary.TryGetValue(key, out var value) ? value : fallback;

    public static void Deconstruct<K, V>(this KeyValuePair<K, V> pair, out K key, out V value) { key = pair.Key; value = pair.Value; }

    /// <summary>
    /// Sorts the items by themselves; a null comparer uses the default one.
    /// </summary>
    public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> items, IComparer<T>? comparer = null) => items.OrderBy(x => x, comparer);
}

internal static class StringShims
{
    /// <summary>
    /// False for an empty string.
    /// </summary>
    public static bool EndsWith(this string text, char c) => text.Length > 0 && text[text.Length - 1] == c;
    /// <summary>
    /// An empty value is found at index 0, so it counts as contained.
    /// </summary>
    public static bool Contains(this string text, string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;
    public static string[] Split(this string text, char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);
}

/// <summary>The status code of a failed response, which net48's exception doesn't carry.</summary>
internal static class HttpShims
{
    public static HttpResponseMessage EnsureSuccess(this HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return response;
        // The message reads, for example, "Response status code does not indicate success: 404
        // (Not Found)."
        var error = new HttpRequestException("Response status code does not indicate success: " + (int)response.StatusCode + " (" + response.ReasonPhrase + ").");
        // The code is kept in Data under "StatusCode" so the StatusCode property below can read it
        // back.
        error.Data["StatusCode"] = response.StatusCode;
        throw error;
    }

    extension(HttpRequestException e)
    {
        // Null for any HttpRequestException that EnsureSuccess didn't throw, since only it stores
        // the entry.
        public HttpStatusCode? StatusCode => e.Data["StatusCode"] as HttpStatusCode?;
    }
}
