/*
 * Moves an installation from the old product name to the new one, and keeps its entry in Windows'
 * installed-programs list current. Both public methods act only when the running executable has
 * the released file name. Both work on the same per-user Uninstall registry key, which keeps its
 * old key name while its displayed values carry the new one. The shortcut, registry and
 * file-deletion steps each catch their own expected exceptions, so a failure in one step (a locked
 * file, a denied registry write) doesn't stop the steps after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RevivalLauncher {
    static class Rebrand {
        // Upgrades an installation made while the software went by its old
        // name: its Start menu and desktop shortcuts and its installed-programs
        // entry are moved over to the new name, and the old updater's files
        // are removed.
        public static void Migrate() {
            string exePath = Application.ExecutablePath;
            // The name comparison ignores letter case, so the same file name in any mix of
            // capitals also passes.
            if (exePath == null ||
                !Path.GetFileName(exePath).Equals("TalriVia.exe", StringComparison.OrdinalIgnoreCase))
                return;  // A test build running from a throwaway folder.

            string dir = Path.GetDirectoryName(exePath);
            // Beta and regular releases have separate names, shortcuts and registry keys, so each
            // one migrates only its own.
            bool beta = LauncherSettings.IsBetaRelease;
            string oldName = beta ? "WelmeVo Beta" : "WelmeVo";
            string newName = beta ? "TalriVia Beta" : "TalriVia";

            // COMException and RuntimeBinderException are caught because Shortcut drives the shell
            // through late-bound dynamic COM calls. Any of these ends the shortcut step early but
            // leaves the registry and file steps below to run.
            try {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                string oldGroup = Path.Combine(programs, oldName);
                string oldShortcut = Path.Combine(oldGroup, oldName + ".lnk");
                // The old Start menu shortcut marks an old install. Without it the Start menu is
                // left untouched, so running Migrate a second time does nothing here.
                if (File.Exists(oldShortcut)) {
                    string newGroup = Path.Combine(programs, newName);
                    Directory.CreateDirectory(newGroup);
                    Shortcut(Path.Combine(newGroup, newName + ".lnk"), exePath, dir);
                    File.Delete(oldShortcut);
                    // The old group folder is removed only once it is empty, so anything else
                    // placed in it survives.
                    if (!Directory.EnumerateFileSystemEntries(oldGroup).Any())
                        Directory.Delete(oldGroup);
                }

                // The desktop shortcut is checked on its own, since an install may have one
                // shortcut without the other.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string oldDesktopShortcut = Path.Combine(desktop, oldName + ".lnk");
                if (File.Exists(oldDesktopShortcut)) {
                    Shortcut(Path.Combine(desktop, newName + ".lnk"), exePath, dir);
                    File.Delete(oldDesktopShortcut);
                }
            } catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is System.Runtime.InteropServices.COMException ||
                ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }

            try {
                // The key keeps its old name and only its displayed values change.
                // RegisterUninstall later writes to this same key path.
                string oldKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
                    (beta ? "WelmeVoBeta" : "WelmeVo");
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(oldKeyPath, true)) {
                    // A null key means there is no old entry. A DisplayName already equal to the
                    // new name means this migration already ran, so nothing is rewritten.
                    if (key != null && (key.GetValue("DisplayName") as string) != newName) {
                        key.SetValue("DisplayName", newName);
                        key.SetValue("Publisher", newName);
                        // The ",0" suffix selects the first icon resource inside the executable.
                        key.SetValue("DisplayIcon", exePath + ",0");
                    }
                }
            } catch (Exception ex) when (
                ex is UnauthorizedAccessException || ex is System.Security.SecurityException ||
                ex is IOException) { }

            // Leftovers of the updater that shipped under the old name.
            foreach (string file in new[] { "WelmeVo Updater.exe", "WelmeVo Updater.exe.new" }) {
                // Each file is deleted in its own try, so one locked file doesn't stop the other
                // from being removed.
                try {
                    string path = Path.Combine(dir, file);
                    if (File.Exists(path)) File.Delete(path);
                } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            }
        }

        // Adds or refreshes this installation's entry in Windows' installed
        // programs, pointing it at the uninstaller beside the launcher.
        public static void RegisterUninstall() {
            string exePath = Application.ExecutablePath;
            if (exePath == null ||
                !Path.GetFileName(exePath).Equals("TalriVia.exe", StringComparison.OrdinalIgnoreCase))
                return;

            string dir = Path.GetDirectoryName(exePath);
            bool beta = LauncherSettings.IsBetaRelease;
            string name = beta ? "TalriVia Beta" : "TalriVia";
            string uninstaller = Path.Combine(dir, "Uninstall " + name + ".exe");
            // Without an uninstaller beside the launcher there is nothing valid to register, so
            // any existing entry is left as it is.
            if (!File.Exists(uninstaller)) return;

            // ArgumentException is caught because Path.GetFullPath rejects a malformed
            // InstallLocation read back from the registry.
            try {
                string keyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" +
                    (beta ? "WelmeVoBeta" : "WelmeVo");
                // Both paths are quoted so folders with spaces stay single arguments. For example,
                // a dir of C:\Games\X gives "C:\Games\X\Uninstall <name>.exe" /uninstall
                // "C:\Games\X".
                string commandLine = "\"" + uninstaller + "\" /uninstall \"" + dir + "\"";
                string version = "0.3.144";
                // CreateSubKey opens the key when it exists and creates it otherwise; either way
                // it comes back writable.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath)) {
                    if (key == null) return;
                    // A recorded location that's still a real installation
                    // elsewhere is respected rather than repointed; one that
                    // has gone is repointed here. Nothing is written when the
                    // command line and the version are already current.
                    string recorded = key.GetValue("InstallLocation") as string;
                    // An empty or missing InstallLocation counts as this folder. Trailing
                    // backslashes are trimmed on both sides so "C:\Games\TalriVia\" equals
                    // "C:\Games\TalriVia".
                    bool here = string.IsNullOrEmpty(recorded) ||
                        string.Equals(Path.GetFullPath(recorded).TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    // Either the old or the new executable name counts as a live install. For
                    // example, a recorded D:\Old holding either file is left alone, while one
                    // holding neither is taken over by this folder.
                    bool gone = !here &&
                        !File.Exists(Path.Combine(recorded, "WelmeVo.exe")) &&
                        !File.Exists(Path.Combine(recorded, "TalriVia.exe"));
                    if (!here && !gone) return;
                    // Only these two values decide whether the entry is current. When both match,
                    // the other values are not checked or rewritten.
                    if ((key.GetValue("UninstallString") as string) == commandLine &&
                        (key.GetValue("DisplayVersion") as string) == version) return;
                    key.SetValue("DisplayName", name);
                    key.SetValue("DisplayVersion", version);
                    key.SetValue("Publisher", name);
                    key.SetValue("DisplayIcon", exePath + ",0");
                    key.SetValue("InstallLocation", dir);
                    key.SetValue("URLInfoAbout", "https://game-launcher.example");
                    key.SetValue("UninstallString", commandLine);
                    // NoModify and NoRepair set as DWORD 1 hide the Change and Repair options in
                    // the installed-programs list.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            } catch (Exception ex) when (
                ex is UnauthorizedAccessException || ex is System.Security.SecurityException ||
                ex is IOException || ex is ArgumentException) { }
        }

        /// <summary>
        /// Creates a .lnk through the WScript.Shell COM object using late binding. If that ProgID
        /// isn't registered, it returns without creating anything.
        /// </summary>
        static void Shortcut(string path, string target, string workingFolder) {
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            if (shell == null) return;
            dynamic shellObject = Activator.CreateInstance(shell);
            dynamic shortcut = shellObject.CreateShortcut(path);
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = workingFolder;
            shortcut.IconLocation = target + ",0";
            shortcut.Description = "Play TalriVia";
            shortcut.Save();
        }
    }
}
