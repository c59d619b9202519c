/*
 * Entry point: installs crash handlers, then picks a mode from the command-line arguments. Update,
 * client install, diagnostics, dedicated hosting, link opening and the preview and render tools
 * each run and return without opening the launcher; with no matching arguments the main window
 * opens. Exceptions from any thread reach Crashed, which logs once and exits, while unobserved
 * task failures are only logged. Modes without a UI set Headless so that a crash exits without a
 * message box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace RevivalLauncher
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // ExceptionObject need not be an Exception; then Crashed gets null and shows "Unknown
            // problem".
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Crashed(e.ExceptionObject as Exception);
            // Sends UI-thread exceptions to ThreadException instead of the default WinForms error
            // dialog; it is set here, before Start creates any window, as WinForms requires.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => Crashed(e.Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // Background work (the item preview renderer) can fail after its window is gone;
                // that shouldn't take the whole launcher down with it.
                e.SetObserved();
                WriteCrashLog("background task failed (ignored)", e.Exception);
            };
            // Catches what escapes on the main thread itself, including from modes that never
            // start a message loop.
            try { Start(args); } catch (Exception error) { Crashed(error); }
        }

        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can flip it from 0 to 1 in one atomic
        /// step.
        /// </summary>
        static int crashed;
        static bool Headless;

        /// <summary>
        /// Writes the crash log and tells the player where it was saved, then closes the launcher.
        /// </summary>
        static void Crashed(Exception exception)
        {
            // Exchange returns the old value, so only the first crash on any thread logs and shows
            // the dialog; any later call returns at once.
            if (System.Threading.Interlocked.Exchange(ref crashed, 1) != 0) return;
            var log = WriteCrashLog("", exception);
            // Without a window there is nobody to show a dialog to, so the process just exits with
            // code 1.
            if (Headless) { Environment.Exit(1); return; }
            try
            {
                MessageBox.Show(
                    "Sorry, TalriVia ran into a problem and has to close.\n\n"
                    + (exception?.Message ?? "Unknown problem")
                    + "\n\nDetails were saved to:\n" + log + "\n\nPlease send that file to us so we can fix it.",
                    "TalriVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception) { }
            // Exits even when the message box could not be shown.
            Environment.Exit(1);
        }

        static string WriteCrashLog(string what, Exception exception)
        {
            // The log sits in a fixed folder under the user's local application data.
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RobloxRevival", "crash.log");
            // When the log cannot be written, the returned text takes the place of the path in the
            // crash dialog.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                // Appends, so earlier crashes stay in the file. Each entry holds a local
                // timestamp, the launcher version, the OS and runtime versions, the optional
                // label, the exception text and a blank line.
                File.AppendAllText(log, string.Format("{0:yyyy-MM-dd HH:mm:ss} TalriVia {1} on {2}, .NET {3}",
                    DateTime.Now, "0.3.144", Environment.OSVersion, Environment.Version)
                    + (what.Length > 0 ? " - " + what : "")
                    + string.Format("{0}{1}{0}{0}", Environment.NewLine, exception));
                return log;
            }
            catch (Exception) { return "(couldn't be saved)"; }
        }

        static void Start(string[] args)
        {
            // Both of these have to run before any window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // This mode and the client install return before AutoUpdate.Check runs, so neither one
            // triggers an update check.
            if (args.Length == 2 && args[0] == "--apply-update")
            {
                // Launched by the copy of ourselves that ran in the folder to be replaced.
                AutoUpdate.Apply(args[1]);
                return;
            }
            if (args.Length == 4 && args[0] == "--install-client")
            {
                // Makes sure one client is installed, without showing the window.
                Headless = true;
                var settings = LauncherSettings.Load();
                settings.RootFolder = Path.GetFullPath(args[2]);
                settings.SiteUrl = args[3];
                // An unknown client throws; with Headless already set, Crashed logs it and exits
                // with code 1 and no dialog.
                var profile = ClientProfile.Find(args[1], true) ?? throw new ArgumentException("Unknown client " + args[1]);
                // Exit code 0 means the client is installed, 1 that installing failed.
                Environment.ExitCode = ClientInstaller.EnsureAsync(settings, profile, ClientInstaller.LogProgress)
                    .GetAwaiter().GetResult() ? 0 : 1;
                return;
            }
            // When Check returns true the process ends here; every mode below runs only when it
            // returns false.
            if (AutoUpdate.Check(args)) return;
            if ((args.Length == 3 || args.Length == 4) && (args[0] == "--diagnose-join" || args[0] == "--diagnose-web-join"))
            {
                // The third argument is parsed as a port and the optional fourth defaults to 0. A
                // non-numeric value throws and ends up in Crashed.
                JoinDiagnostics.Run(args[1], int.Parse(args[2]), args[0] == "--diagnose-web-join",
                    args.Length == 4 ? int.Parse(args[3]) : 0).GetAwaiter().GetResult();
                return;
            }
            if ((args.Length == 2 || args.Length == 3) && args[0] == "--diagnose-respawn")
            {
                RespawnDiagnostics.Run(int.Parse(args[1]), args.Length == 3 ? (int?)int.Parse(args[2]) : null)
                    .GetAwaiter().GetResult();
                return;
            }
            if (args.Length == 1 && args[0] == "--probe-studio")
            {
                StudioProbe.Run().GetAwaiter().GetResult();
                return;
            }
            if (args.Length == 2 && args[0] == "--dedicated")
            {
                Headless = true;
                DedicatedHost.Run(args[1]);
                return;
            }
            if (args.Length == 1 && UriLaunch.IsLink(args[0]))
            {
                // A shared link: applies a pending shader switch, then opens the link without the launcher window.
                LauncherSettings.Load().ApplyShaderSwitch();
                UriLaunch.Run(args[0]);
                // Keeps the process alive while games started from the link are still running, as
                // after the main window.
                SiteRelay.WaitForGames();
                return;
            }
            if (args.Length == 2 && args[0] == "--preview")
            {
                Preview.Render(args[1]);
                return;
            }
            if ((args.Length == 2 || args.Length == 3) && args[0] == "--preview-customize")
            {
                Preview.RenderCustomize(args[1], args.Length == 3 ? args[2] : null);
                return;
            }
            if (args.Length == 2 && args[0] == "--render-avatar")
            {
                Environment.ExitCode = Preview.RenderAvatar(args[1]) ? 0 : 1;
                return;
            }
            if (args.Length == 2 && args[0] == "--render-avatar-default")
            {
                Environment.ExitCode = Preview.RenderAvatar(args[1], true) ? 0 : 1;
                return;
            }
            if (args.Length == 4 && args[0] == "--render-item")
            {
                using (var image = CatalogItemRenderer.RenderAsync(LauncherSettings.Load(), args[1], args[2]).GetAwaiter().GetResult())
                {
                    // A null image means the render failed: exit code 1 and no file written.
                    if (image == null) { Environment.ExitCode = 1; return; }
                    image.Save(args[3], System.Drawing.Imaging.ImageFormat.Png);
                }
                return;
            }
            if ((args.Length == 3 || args.Length == 4) && args[0] == "--render-place")
            {
                // Without a fourth argument the place is rendered with a fixed default client
                // year.
                Environment.ExitCode = PlaceRenderer.RenderAsync(
                    args[1], args[2], args.Length == 4 ? args[3] : "2008", null).GetAwaiter().GetResult() ? 0 : 1;
                return;
            }
            if ((args.Length == 3 || args.Length == 4) && args[0] == "--relay-test")
            {
                Preview.RelayTest(int.Parse(args[1]), int.Parse(args[2]), args.Length == 4 ? args[3] : "");
                return;
            }
            if (args.Length == 2 && args[0] == "--dump-scripts")
            {
                Preview.DumpScripts(args[1]);
                return;
            }
            // Normal start: leftover debug logs are sent and the link handler registered before
            // the window opens; once it closes, the process waits for any running games.
            DebugLogs.SendLeftovers(LauncherSettings.Load());
            UriLaunch.Register();
            Application.Run(new LauncherWindows());
            SiteRelay.WaitForGames();
        }
    }
}
