using System;
using System.IO;
using RevivalLauncher;

// Points the launcher's settings (%APPDATA%, %LOCALAPPDATA%) at a folder of the tests' own: Mono takes
// them from XDG_CONFIG_HOME and XDG_DATA_HOME when set. Refuses to go on if they don't follow, so the
// settings of the person running the tests are never touched.
public sealed class TempSettings : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "talrivia-tests-" + Guid.NewGuid().ToString("N"));

    public TempSettings()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Folder, "data"));
        if (!LauncherSettings.SettingsFolder(false).StartsWith(Folder))
            throw new InvalidOperationException("The settings folder can't be moved to a temporary one here.");
    }

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}
