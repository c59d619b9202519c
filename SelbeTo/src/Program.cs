/*
 * Runs as a small Windows Forms updater that sits in the game folder and brings the launcher there
 * up to date. Main reads the command line, checks that the launcher exists next to the updater,
 * and takes a session-wide mutex so only one updater works at a time, then shows UpdateForm. The
 * form's Run gets the latest release and compares it with the installed version. If it is newer,
 * Run downloads a staged copy, waits for the caller and anything running from the folder to exit,
 * installs it and restarts the launcher. The done flag and whether Cancel is enabled together
 * decide whether the window may close and whether closing restarts the launcher with updating
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelbeTo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With CatchException, UI-thread exceptions go to ThreadException rather than the
            // default dialog; both handlers end in Crashed, which exits with code 1.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Crashed(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Crashed(e.ExceptionObject as Exception);

            // Recognised switches are "--installed value" and "--pid number"; everything after
            // "--" is passed on to the launcher unchanged, and other arguments are ignored. For
            // example, --pid 42 -- "-a b" gives pid 42 and rest ["-a b"]. A switch with no
            // following value is skipped, and an unparsable pid leaves pid at 0, which means there
            // is nothing to wait for.
            string installed = null;
            int pid = 0;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--installed" && i + 1 < args.Length) installed = args[++i];
                else if (args[i] == "--pid" && i + 1 < args.Length) int.TryParse(args[++i], out pid);
                else if (args[i] == "--") { rest.AddRange(args.Skip(i + 1)); break; }
            }

            // The updater's own folder with the trailing separator removed, so "C:\Games\X\"
            // becomes "C:\Games\X".
            string target = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (!File.Exists(Updater.Launcher(target)))
            {
                MessageBox.Show("Put TalriVia Updater in the TalriVia folder (next to TalriVia.exe).",
                    "TalriVia Updater");
                return;
            }

            // The Local\ prefix limits the mutex to this session. A second updater waits up to 90
            // seconds and then quits silently. AbandonedMutexException still grants ownership, so
            // carrying on is correct.
            using var mutex = new Mutex(false, "Local\\WelmeVoUpdate");
            try { if (!mutex.WaitOne(TimeSpan.FromSeconds(90))) return; }
            catch (AbandonedMutexException) { }
            // The mutex is released on the same thread that acquired it, after the form's message
            // loop ends.
            try { Application.Run(new UpdateForm(target, installed, pid, rest)); }
            finally { mutex.ReleaseMutex(); }
        }

        public static void StartWelmeVo(string target, List<string> args, bool skipUpdate = false)
        {
            // UseShellExecute must be false for the EnvironmentVariables change to reach the child
            // process.
            var info = new ProcessStartInfo(Updater.Launcher(target))
            {
                UseShellExecute = false,
                WorkingDirectory = target
            };
            if (skipUpdate) info.EnvironmentVariables["WELMEVO_SKIP_UPDATE"] = "1";
            // Quoting each argument rebuilds a command line that the child splits back into the
            // same list.
            info.Arguments = string.Join(" ", args.Select(Quote));
            // The Process handle is disposed at once and the launcher keeps running on its own. A
            // start failure is only logged.
            try { Process.Start(info)?.Dispose(); }
            catch (Win32Exception e) { Updater.Log("Couldn't start TalriVia: " + e.Message); }
        }

        /// <summary>
        /// Arguments with no space, tab or quote pass through as they are. Empty ones and those
        /// containing such characters are wrapped in quotes with inner quotes backslash-escaped, so
        /// a b becomes "a b" and an empty string becomes "".
        /// </summary>
        static string Quote(string arg)
        {
            return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? arg
                : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// e can be null when the unhandled object isn't an Exception. The message box is guarded
        /// so a failure while reporting still reaches Exit.
        /// </summary>
        static void Crashed(Exception e)
        {
            try
            {
                MessageBox.Show(
                    "Sorry, TalriVia Updater ran into a problem:\n\n" + (e?.Message ?? "Unknown problem") +
                    "\n\n" + e?.GetType().FullName,
                    "TalriVia Updater", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) { }
            Environment.Exit(1);
        }
    }

    // ---------------- Update window ----------------

    sealed class UpdateForm : Form
    {
        readonly string target;
        readonly string installed;
        readonly int pid;
        readonly List<string> args;
        /// <summary>
        /// Set only by Finish, once the launcher has been restarted.
        /// </summary>
        bool done;

        readonly Label status = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        readonly ProgressBar bar = new ProgressBar { Minimum = 0, Maximum = 100 };
        readonly Button retry = new Button { Text = "Try again", Visible = false };
        readonly Button cancel = new Button { Text = "Cancel" };
        /// <summary>
        /// Cancelled only from FormClosing, so a cancellation seen by Run with this token means the
        /// window is closing.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public UpdateForm(string target, string installed, int pid, List<string> args)
        {
            this.target = target;
            this.installed = installed;
            this.pid = pid;
            this.args = args;

            Text = "TalriVia Updater";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 170);
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9.0f);
            try
            {
                using var s = typeof(UpdateForm).Assembly.GetManifestResourceStream("icon.ico");
                if (s != null) Icon = new Icon(s, 32, 32);
            }
            catch (Exception) { }

            using (var s = typeof(UpdateForm).Assembly.GetManifestResourceStream("logo.png"))
            {
                if (s != null)
                {
                    // GDI+ may read the stream for as long as an image loaded from it lives, so the
                    // logo is copied into a bitmap of its own before the stream is closed.
                    using var logo = Image.FromStream(s);
                    var img = new Bitmap(logo);
                    // The logo is scaled to 34 pixels high with its aspect kept. A 200×68 image
                    // gives w = 100 and is centred at x = (420 − 100) / 2 = 160.
                    int h = 34, w = img.Width * h / img.Height;
                    Controls.Add(new PictureBox
                    {
                        Image = img, SizeMode = PictureBoxSizeMode.Zoom,
                        Location = new Point((420 - w) / 2, 12), Size = new Size(w, h)
                    });
                }
            }

            status.SetBounds(20, 56, 380, 40);
            bar.SetBounds(20, 98, 380, 18);
            retry.SetBounds(214, 128, 90, 28);
            cancel.SetBounds(310, 128, 90, 28);
            Controls.AddRange(new Control[] { status, bar, retry, cancel });

            // Try again reruns the whole sequence from the version check.
            retry.Click += async (_, __) => await Run();
            cancel.Click += (_, __) => Close();
            // While files are being replaced (Cancel is off and Finish hasn't run) closing is
            // refused, so the install is never cut short. Otherwise closing cancels work still
            // running. Unless Finish already restarted the launcher, it restarts it here with the
            // update skipped, so the user isn't left with nothing open.
            FormClosing += (_, e) =>
            {
                if (!cancel.Enabled && !done) { e.Cancel = true; return; }
                stop.Cancel();
                if (!done) Program.StartWelmeVo(target, args, skipUpdate: true);
            };
            Shown += async (_, __) => await Run();
        }

        void Show(string text, int percent)
        {
            status.Text = text;
            // The value is clamped to the bar's range, so 120 shows as 100 and −5 as 0.
            bar.Value = Math.Max(0, Math.Min(100, percent));
        }

        async Task Run()
        {
            retry.Visible = false;
            cancel.Enabled = true;
            // Created on the UI thread, this Progress posts each report back to it, so work on
            // other threads can update the controls.
            var progress = new Progress<(string, int)>(p => Show(p.Item1, p.Item2));
            string staged = null;
            try
            {
                Show("Checking for updates...", 0);
                var release = await Updater.LatestAsync(stop.Token);
                var current = Updater.InstalledVersion(installed);
                // An unknown installed version always updates. A release version that
                // Version.Parse rejects throws here and is reported by the general catch.
                if (current != null && Version.Parse(release.Version) <= current)
                {
                    Finish($"TalriVia {current} is up to date.");
                    return;
                }

                Updater.Log("Updating " + (current?.ToString() ?? "unknown version") + " to " + release.Version);
                staged = await Updater.DownloadAsync(release, target, current, progress, stop.Token);

                // Wait for the process that started the update to exit.
                if (pid > 0)
                {
                    try
                    {
                        // GetProcessById throws ArgumentException when the process has already
                        // exited, which counts as done. The wait is capped at 30 seconds and runs
                        // off the UI thread.
                        using var old = Process.GetProcessById(pid);
                        await Task.Run(() => old.WaitForExit(30000));
                    }
                    catch (ArgumentException) { }
                }

                // Wait until nothing runs from the folder before replacing files in use.
                for (int attempt = 0; ; attempt++)
                {
                    var busy = Updater.RunningFrom(target);
                    if (busy.Count == 0) break;
                    // Attempts 0 to 60 give about a minute of one-second waits. The delay honours
                    // stop, so closing the window ends the wait.
                    if (attempt >= 60)
                        throw new IOException("TalriVia or one of its games is still open (" +
                            string.Join(", ", busy.Distinct()) + "). Close it and press Try again.");
                    Show("Waiting for TalriVia and its games to close...", 88);
                    await Task.Delay(1000, stop.Token);
                }

                // From here FormClosing refuses to close the window. Install gets no token, so it
                // cannot be cut short.
                cancel.Enabled = false;
                await Task.Run(() => Updater.Install(staged, target, release.Version, progress));
                Updater.Log("Installed " + release.Version);
                Finish($"TalriVia {release.Version} is installed!");
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                // Only closing the window comes here; an HttpClient timeout goes on to the catch
                // below. FormClosing restarts the old game unless it already did so.
            }
            catch (Exception e)
            {
                Updater.Log("Update failed: " + e.GetType().Name + ": " + e.Message +
                    (e.InnerException != null ? " <- " + e.InnerException.GetType().Name + ": " + e.InnerException.Message : ""));
                var code = (e as System.Net.Http.HttpRequestException)?.StatusCode;
                // 401 and 403 ask the user to sign in again. Any other status shows its number. An
                // HttpRequestException with no status, or a timeout's TaskCanceledException, is
                // treated as a connection failure. Every other error shows its own message.
                string message = code is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    ? "The website didn't accept your beta access. Open TalriVia, sign in again, then press Try again."
                    : code != null ? $"The TalriVia website had a problem (error {(int)code}). Try again in a minute."
                    : e is System.Net.Http.HttpRequestException || e is TaskCanceledException
                    ? "Couldn't reach the TalriVia website. Check your internet connection."
                    : e.Message;
                // Keeps the bar where the failure happened so the user can see which step failed.
                // Progress reports are posted to this thread, so one sent just before the failure
                // would land after the message and hide it; yielding first lets them through.
                await Task.Yield();
                Show(message, bar.Value);
                retry.Visible = true;
                cancel.Enabled = true;
                // The button is relabelled Skip; pressing it closes the window, and FormClosing
                // then starts the launcher with updating skipped.
                cancel.Text = "Skip";
            }
            finally
            {
                // Runs on success, failure and close alike; after a success Finish has already
                // returned at its first await, so cleanup follows the install.
                if (staged != null) Updater.Cleanup(staged);
            }
        }

        /// <summary>
        /// done is set before the launcher starts so that FormClosing won't start it a second time.
        /// The 1.2-second pause leaves the result readable before the window closes.
        /// </summary>
        async void Finish(string text)
        {
            Show(text, 100);
            done = true;
            Program.StartWelmeVo(target, args);
            await Task.Delay(1200);
            Close();
        }
    }
}
