/*
 * Checks whether a client folder's executable and DLLs can get their side-by-side activation
 * contexts. When one can't, it downloads, hash-verifies and silently runs the Visual C++ 2005 SP1
 * redistributable, then checks again. Ensure is the entry point: it holds one lock over the whole
 * check-install-recheck sequence, so concurrent calls don't install twice. It records folders that
 * passed in a session-wide set, so a passed folder isn't checked again. Progress goes to a log
 * file under local application data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RevivalLauncher {
    // Some old client binaries aren't self-contained: they are linked against
    // Microsoft's Visual C++ 2005 runtime, which Windows' side-by-side loader
    // resolves through an activation context embedded in the EXE and its DLLs.
    // Checked through the same APIs the loader uses, so what this says is what
    // Windows will do.
    static class Runtimes {
        // The Visual C++ 2005 SP1 redistributable, verified by its SHA-256
        // before it is run.
        const string Vc2005Url = "https://download.microsoft.com/download/8/b/4/8b42259f-5d70-43f4-ac2e-4b208fd8d66a/vcredist_x86.EXE";
        /// <summary>
        /// This value is compared by exact string equality with Hex.Of of the file's digest, so its
        /// letter case must match what Hex.Of produces.
        /// </summary>
        const string Vc2005Sha256 = "8648C5FC29C44B9112FE52F9A33F80E7FC42D10F3B5B42B2121542A13E44ADFD";

        /// <summary>
        /// The set is keyed by the folder string exactly as passed, ignoring case. The same folder
        /// written differently, for example with a trailing backslash, is checked again.
        /// </summary>
        static readonly HashSet<string> ready = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly object gate = new object();

        // Makes sure a client folder's EXE - and every DLL in it - will
        // activate, installing what's missing. Remembers good folders for the
        // rest of the session. Throws with a human sentence otherwise.
        public static void Ensure(string clientFolder, string exe) {
            lock (gate) {
                if (ready.Contains(clientFolder)) return;
                string missing = Missing(clientFolder, exe);
                if (missing == null) {
                    ready.Add(clientFolder);
                    return;
                }
                Log(Path.GetFileName(missing) + " needs a runtime that isn't installed; installing Visual C++ 2005 SP1.");
                InstallVc2005();
                // The check runs again because the installer's exit code is never inspected; only
                // a successful activation counts as installed.
                string afterward = Missing(clientFolder, exe);
                if (afterward != null)
                    throw new InvalidOperationException("This game needs a Microsoft Visual C++ runtime that isn't working on this PC (" +
                        Path.GetFileName(afterward) + "). Restart your PC and try again; if it still happens, reinstall TalriVia.");
                ready.Add(clientFolder);
            }
        }

        // Returns the first file in the client folder (the EXE, then its DLLs)
        // whose activation context can't be created, or null when all can.
        static string Missing(string folder, string exe) {
            // Resource ID 1 is where Windows looks for an executable's manifest and ID 2 for a
            // DLL's, which is why the EXE and the DLLs use different IDs.
            if (!CanActivate(exe, folder, 1)) return exe;
            // Only DLLs directly in the folder are checked, not those in subfolders.
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
                if (!CanActivate(dll, folder, 2)) return dll;
            return null;
        }

        static bool CanActivate(string file, string folder, int resource) {
            ACTCTX context = new ACTCTX {
                cbSize = Marshal.SizeOf(typeof(ACTCTX)),
                dwFlags = ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID | ACTCTX_FLAG_RESOURCE_NAME_VALID,
                lpSource = file,
                lpAssemblyDirectory = folder,
                lpResourceName = new IntPtr(resource)
            };
            IntPtr handle = CreateActCtxW(ref context);
            if (handle != new IntPtr(-1)) {
                ReleaseActCtx(handle);
                return true;
            }
            // A failure for any other reason, such as a file with no manifest at that ID, counts
            // as activatable. Only the "can't generate activation context" error, which a missing
            // side-by-side runtime produces, marks the file as missing.
            return Marshal.GetLastWin32Error() != ERROR_SXS_CANT_GEN_ACTCTX;
        }

        static void InstallVc2005() {
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RobloxRevival", "prereqs");
            Directory.CreateDirectory(cache);
            string payload = Path.Combine(cache, "vcredist_x86_2005_sp1.exe");
            // A cached installer is reused only while its hash still matches. Otherwise it is
            // downloaded again, with a five-minute timeout.
            if (!File.Exists(payload) || !Matches(payload)) {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) }) {
                    byte[] data = http.GetByteArrayAsync(Vc2005Url).GetAwaiter().GetResult();
                    File.WriteAllBytes(payload, data);
                    // A download that fails the hash check is deleted so a later attempt doesn't
                    // pick it up from the cache.
                    if (!Matches(payload)) {
                        File.Delete(payload);
                        throw new InvalidOperationException("The Visual C++ 2005 runtime download was damaged. Please try again.");
                    }
                }
            }
            ProcessStartInfo psi = new ProcessStartInfo(payload, "/q") { UseShellExecute = true };
            // Elevation is requested on major version 6 and later, where UAC exists, because the
            // redistributable installs system-wide.
            if (Environment.OSVersion.Version.Major >= 6) psi.Verb = "runas";
            // Win32 error 1223 is ERROR_CANCELLED, raised by Process.Start when the user declines
            // the elevation prompt. It is turned into a message asking the user to accept the
            // prompt.
            try {
                using (Process installer = Process.Start(psi) ?? throw new InvalidOperationException("The runtime installer didn't start."))
                {
                // 300000 ms is five minutes. The exit code is only logged; success is judged by
                // Ensure's recheck.
                if (!installer.WaitForExit(300000)) throw new InvalidOperationException("The runtime installer took too long.");
                Log("Visual C++ 2005 SP1 installer finished with code " + installer.ExitCode + ".");
                }
            } catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) {
                throw new InvalidOperationException("This game needs Microsoft's Visual C++ 2005 runtime. Click Yes when Windows asks, to install it.");
            }
        }

        static bool Matches(string file) {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
                return Hex.Of(sha.ComputeHash(stream)) == Vc2005Sha256;
        }

        /// <summary>
        /// Failures to write the log are swallowed so logging never interrupts an install.
        /// </summary>
        static void Log(string line) {
            try {
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "RobloxRevival", "runtimes.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateActCtxW(ref ACTCTX context);
        [DllImport("kernel32.dll")]
        static extern void ReleaseActCtx(IntPtr context);

        /// <summary>
        /// This is the only CreateActCtxW error treated as a missing runtime.
        /// </summary>
        const int ERROR_SXS_CANT_GEN_ACTCTX = 14001;
        const uint ACTCTX_FLAG_ASSEMBLY_DIRECTORY_VALID = 0x004;
        const uint ACTCTX_FLAG_RESOURCE_NAME_VALID = 0x008;

        /// <summary>
        /// Fields follow the native ACTCTXW in order under a sequential layout, so the order must
        /// not change. cbSize tells the API which size of the struct it received, and unused fields
        /// stay zero or null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ACTCTX {
            public int cbSize;
            public uint dwFlags;
            public string lpSource;
            public ushort wProcessorArchitecture;
            public ushort wLangId;
            public string lpAssemblyDirectory;
            public IntPtr lpResourceName;
            public string lpApplicationName;
            public IntPtr hModule;
        }
    }
}
