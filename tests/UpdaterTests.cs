using System.Windows.Forms;
using SelbeTo;

public class UpdaterTests
{
    /// <summary>
    /// 64 hex digits, the length of a SHA-256 in hex, used for every hash field.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Two patches to 0.3.145: one at the given url, and one from 0.3.143 on another host.
    /// </summary>
    static string Details(string url, string patchUrl) =>
        $"{{\"version\":\"0.3.145\",\"url\":\"{url}\",\"sha256\":\"{Hash}\",\"size\":5000,\"patches\":["
        + $"{{\"from\":\"0.3.144\",\"version\":\"0.3.145\",\"url\":\"{patchUrl}\",\"sha256\":\"{Hash}\",\"size\":100,\"baseExeSha256\":\"{Hash}\"}},"
        + $"{{\"from\":\"0.3.143\",\"version\":\"0.3.145\",\"url\":\"https://elsewhere.example/WelmeVo-0.3.143-to-0.3.145.patch.zip\",\"sha256\":\"{Hash}\",\"size\":100,\"baseExeSha256\":\"{Hash}\"}}]}}";

    [Fact]
    public void ParseReleaseKeepsAValidPatchAndRefusesForeignUrls()
    {
        var release = Updater.ParseRelease(Details("/downloads/WelmeVo.zip", "/downloads/patches/WelmeVo-0.3.144-to-0.3.145.patch.zip"));
        Assert.Equal(("0.3.145", "/downloads/WelmeVo.zip", 5000L), (release.Version, release.Url, release.Size));
        // Only the 0.3.144 patch is kept; the one on another host is not.
        var patch = Assert.Single(release.Patches);
        Assert.Equal(("0.3.144", 100L), (patch.From, patch.Size));

        // A main download on another host makes the whole release invalid.
        Assert.Throws<InvalidDataException>(() => Updater.ParseRelease(Details("https://elsewhere.example/WelmeVo.zip", "/downloads/patches/WelmeVo-0.3.144-to-0.3.145.patch.zip")));
    }

    [Fact]
    public void InstallPutsBackWhatItReplacedWhenAFileCantBeReplaced()
    {
        string root = Path.Combine(Path.GetTempPath(), "UpdaterTests-" + Path.GetRandomFileName());
        string staged = Path.Combine(root, "files"), target = Path.Combine(root, "install");
        try
        {
            Directory.CreateDirectory(Path.Combine(staged, "sub"));
            File.WriteAllText(Path.Combine(staged, "TalriVia.exe"), "new launcher");
            File.WriteAllText(Path.Combine(staged, "added.dll"), "new file");
            File.WriteAllText(Path.Combine(staged, "sub", "busy.dat"), "new data");
            // A folder with contents stands where the file sub/busy.dat has to go.
            Directory.CreateDirectory(Path.Combine(target, "sub", "busy.dat", "inside"));
            File.WriteAllText(Path.Combine(target, "TalriVia.exe"), "old launcher");

            // The top folder's files go in first; a folder where sub/busy.dat belongs can't be replaced.
            Assert.Throws<IOException>(() => Updater.Install(staged, target, "0.3.145", new Progress<(string, int)>()));

            // After the failure, the replaced launcher is put back and the added file removed.
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(target, "TalriVia.exe")));
            Assert.False(File.Exists(Path.Combine(target, "added.dll")));
            Assert.True(Directory.Exists(Path.Combine(target, "sub", "busy.dat", "inside")));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void ClosingTheWindowWhileFilesAreReplacedIsRefused() => UiThread.Run(() =>
    {
        using var form = new UpdateForm(Path.GetRandomFileName(), "0.3.144", 0, new List<string>());
        // Reading Handle creates the window, so Close goes through the normal closing path.
        _ = form.Handle;
        // Run turns Cancel off while it installs; the title-bar close must not end the updater then.
        form.Controls.OfType<Button>().Single(b => b.Text == "Cancel").Enabled = false;
        form.Close();
        // Still not disposed means the close was cancelled.
        Assert.False(form.IsDisposed);
    });
}
