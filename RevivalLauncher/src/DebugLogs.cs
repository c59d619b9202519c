using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RevivalLauncher
{
    // Beta only: each game keeps a log under %LocalAppData%\RobloxRevivalBeta\sessions. Once the game
    // exits, that log and the client's own log in %LocalAppData%\RobloxRevival\logs are sent to
    // /api/debug/log.
    internal static class DebugLogs
    {
        // 8 MiB of the client's own log.
        private const int MaxUpload = 8388608;

        private static string SessionFolder
        {
            get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "RobloxRevivalBeta", "sessions");
        }

        private static string OutputFolder
        {
            get => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "RobloxRevival", "logs");
        }

        // Records that this game's log should go up once it exits, tagged with the client year.
        public static void Watch(LauncherSettings settings, Process game, string year)
        {
            // Without a site token every upload would be refused, so nothing is recorded.
            if (!settings.IsBeta || settings.SiteToken.Length == 0) return;
            try {
                Directory.CreateDirectory(SessionFolder);
                // The record is written before the handler is attached. A launcher quitting before
                // the game exits still leaves it for SendLeftovers.
                File.WriteAllText(Path.Combine(SessionFolder, $"send-{game.Id}.txt"), year);
                game.EnableRaisingEvents = true;
                // The id is captured now because Process.Id can't be read once the process handle
                // is gone.
                int id = game.Id;
                // Exited is raised on a thread-pool thread. The upload is started without being
                // awaited, so its failures are swallowed inside SendAsync.
                game.Exited += (_, _) => { Task.Run(() => SendAsync(settings, id, year)); };
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) {
            }
        }

        // Appends a line to that game's session log, which is uploaded as the "game" log.
        public static void Note(int id, string line)
        {
            try {
                Directory.CreateDirectory(SessionFolder);
                File.AppendAllText(Path.Combine(SessionFolder, $"session-{id}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [{id}] {line}{Environment.NewLine}");
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }

        // Called on beta startup: uploads leftovers from games that were still open when the launcher quit or crashed.
        public static void SendLeftovers(LauncherSettings settings)
        {
            if (!settings.IsBeta || settings.SiteToken.Length == 0 || !Directory.Exists(SessionFolder)) return;
            Task.Run(async () => {
                // The uploads run one after another so that leftovers never run in parallel with
                // each other.
                foreach (string record in Directory.GetFiles(SessionFolder, "send-*.txt")) {
                    // Skips records whose id is still a live Roblox process, since that game's
                    // Exited handler may still upload them. Ids can be reused, so an unrelated
                    // process named Roblox also blocks the retry.
                    if (!int.TryParse(Path.GetFileNameWithoutExtension(record).Substring(5), out int id) || Running(id)) continue;
                    string year = "";
                    // The year stays empty if the record can't be read, and it is sent as an empty
                    // client parameter.
                    try { year = File.ReadAllText(record).Trim(); } catch (IOException) {}
                    await SendAsync(settings, id, year);
                }
            });
        }

        private static bool Running(int id)
        {
            try {
                using Process p = Process.GetProcessById(id);
                return !p.HasExited && p.ProcessName.StartsWith("Roblox", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) {
                return false;
            }
        }

        // Uploads the game's session log and the client's log; the record is removed once every upload that ran was taken.
        private static async Task SendAsync(LauncherSettings settings, int id, string year)
        {
            string record = Path.Combine(SessionFolder, $"send-{id}.txt");
            bool done = true;
            foreach ((string kind, string path) in new[] {
                         ("game", Path.Combine(SessionFolder, $"session-{id}.log")),
                         ("output", Path.Combine(OutputFolder, $"client-{id}.log")) }) {
                if (!File.Exists(path)) continue;
                string? text = ReadTail(path);
                if (string.IsNullOrEmpty(text)) continue;
                // A 429 also counts as taken, so a rate-limited log is deleted and never retried.
                if (await UploadAsync(settings, kind, year, id, text)) {
                    // Only the session log is deleted. The client's output log stays, so a later
                    // retry of the same id sends it again.
                    if (kind == "game") TryDelete(path);
                } else {
                    // One failed upload keeps the record, so both logs are tried again on the next
                    // beta startup.
                    done = false;
                }
            }
            // If every upload was skipped because the files were missing or empty, the record
            // still goes.
            if (done) TryDelete(record);
        }

        // Last 8 MiB of the file, shared-read so the still-running game keeps writing.
        private static string? ReadTail(string path)
        {
            try {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Starts 64 bytes later than a plain 8 MiB tail, which leaves room for the cut
                // notice. A 10 MiB log starts reading at 10485760 - 8388608 + 64 = 2097216. The
                // start can fall inside a multi-byte UTF-8 character, so the first decoded
                // character may be garbled.
                long start = Math.Max(0, fs.Length - MaxUpload + 64);
                fs.Position = start;
                using var reader = new StreamReader(fs, Encoding.UTF8);
                return (start > 0 ? "(earlier lines cut: the log was too long)\r\n" : "") + reader.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                return null;
            }
        }

        // True when the server took the log or rate-limited it; false keeps the record for a later retry.
        private static async Task<bool> UploadAsync(LauncherSettings settings, string kind, string year,
                                                    int id, string text)
        {
            try {
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                // TryAddWithoutValidation keeps the raw bearer value even if the token has
                // characters the typed header would reject.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + settings.SiteToken);
                string url = SiteClient.Base(settings).ToString().TrimEnd('/')
                    + $"/api/debug/log?kind={kind}&client={Uri.EscapeDataString(year)}&pid={id}";
                using HttpResponseMessage reply = await client.PostAsync(url,
                    new StringContent(text, Encoding.UTF8, "text/plain"));
                return reply.IsSuccessStatusCode || reply.StatusCode == (HttpStatusCode)429;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException
                                            or InvalidOperationException) {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
    }
}
