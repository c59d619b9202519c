using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RevivalLauncher;

/// <summary>
/// Updates the launcher from the project's site. On start it reads the update manifest; if a newer zip is
/// published the zip is downloaded, checked against its published size and hash, and unpacked, and the new
/// build is started to install itself: it keeps copies of the files it replaces, copies the new files in
/// and starts the launcher again.
/// </summary>
static class AutoUpdate
{
  const string DefaultOrigin = "https://launcher.example";
  // WELMEVO_UPDATE_SITE points the update at another site (a local one for testing).
  static string Origin => (Environment.GetEnvironmentVariable("WELMEVO_UPDATE_SITE") is { Length: > 0 } site ? site : DefaultOrigin).TrimEnd('/');
  const string UpdaterName = "TalriVia Updater.exe";

  // Beta builds use their own channel, and the download needs the user's sign-in token.
  static bool Beta => LauncherSettings.IsBetaRelease;
  static string betaToken = "";

  static string ZipUrl => Beta ? "/downloads/beta/WelmeVo.zip" : "/downloads/WelmeVo.zip";

  static System.Net.Http.HttpClient NewClient()
  {
    HttpClient c = new() { Timeout = TimeSpan.FromMinutes(30) };
    // Only beta clients send the token; the stable channel sends no Authorization header.
    if (Beta) c.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + betaToken);
    return c;
  }

  sealed record Manifest(string Version, string Url, string Sha256, long Size)
  {
    public string Version { get; set; } = Version;
    public string Url { get; set; } = Url;
    public string Sha256 { get; set; } = Sha256;
    public long Size { get; set; } = Size;
  }

  sealed record Install(string Target, int Pid, string[] Args)
  {
    public string Target { get; set; } = Target;
    public int Pid { get; set; } = Pid;
    public string[] Args { get; set; } = Args;
  }

  /// <summary>
  /// Returns true when a newer build was started and this one should close; false when there is nothing
  /// to install.
  /// </summary>
  public static bool Check(string[] args)
  {
    // Runs started with options, or outside an installed folder, don't update.
    if (args.Any(a => a.StartsWith("--", StringComparison.Ordinal)) || !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.txt"))) return false;
    // The beta needs a sign-in. Without one there's nothing to download from this channel.
    if (LauncherSettings.IsBetaRelease)
    {
      betaToken = LauncherSettings.Load().SiteToken;
      if (betaToken.Length == 0) return false;
    }
    SwapUpdater();
    // The updater swap runs before this check, so it still happens when updates are switched off.
    if (Environment.GetEnvironmentVariable("WELMEVO_SKIP_UPDATE") == "1") return false;

    using Mutex only = new(false, @"Local\WelmeVoUpdate");
    // WaitOne(0) returning false means another launcher is already updating, so this one simply
    // starts. An abandoned mutex still gives ownership, so the update continues.
    try { if (!only.WaitOne(0)) return false; } catch (AbandonedMutexException) { }

    bool started = false;
    using Form f = new()
    {
      Text = Beta ? "TalriVia Beta" : "TalriVia", Icon = Ui.AppIcon(), Width = 360, Height = 125,
      StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
      MaximizeBox = false, MinimizeBox = false
    };
    Label label = new() { Dock = DockStyle.Fill, Text = "Checking for updates...", TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
    f.Controls.Add(label);
    // The work below isn't the form thread, so it doesn't write to the label itself.
    string status = label.Text;
    using System.Windows.Forms.Timer refresh = new() { Interval = 200 };
    // Only this timer, running on the form thread, copies the worker's status into the label. The
    // text is refreshed at most every 200 ms.
    refresh.Tick += (_, _) => { if (label.Text != status) label.Text = status; };
    f.Shown += async (_, _) =>
    {
      refresh.Start();
      try { started = await Task.Run(() => DownloadAndStart(args, text => status = text)); }
      catch (Exception e) { Log("Update failed: " + e.GetType().Name + ": " + e.Message); }
      finally { refresh.Stop(); f.Close(); }
    };
    Application.Run(f);
    // Release happens only after the form has closed, so the mutex is held for the whole download.
    only.ReleaseMutex();
    return started;
  }

  /// <summary>Launcher update from the last version: a download copies the new updater beside the old
  /// one as &lt;name&gt;.new, and the running one can't replace itself. So the copy happens here, and
  /// the update after it runs in the new one.</summary>
  static void SwapUpdater()
  {
    string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterName);
    string fresh = updater + ".new";
    if (!File.Exists(fresh)) return;
    // Windows locks the old one while it's running; if it's still open when the copy is tried,
    // wait and try again.
    new Thread(() =>
    {
      // The copy is tried 20 times, 500 ms apart, for about 10 seconds in all. As a foreground
      // thread, it keeps the process alive until it finishes.
      for (int tries = 0; tries < 20; tries++)
        try { File.Copy(fresh, updater, true); File.Delete(fresh); Log("Updater updated."); break; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Thread.Sleep(500); }
    }) { IsBackground = false }.Start();
  }

  static void Log(string line)
  {
    try
    {
      string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "update.log");
      Directory.CreateDirectory(Path.GetDirectoryName(log)!);
      // Once the log passes 200,000 bytes it is deleted and started fresh, rather than trimmed.
      if (File.Exists(log) && new FileInfo(log).Length > 200_000) File.Delete(log);
      File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
  }

  /// <summary>What's installed: WELMEVO_UPDATE_FROM when it holds a version, otherwise this build's
  /// own version.</summary>
  static Version Installed => Version.TryParse(Environment.GetEnvironmentVariable("WELMEVO_UPDATE_FROM"), out Version? v) ? v : Version.Parse("0.3.144");

  /// <returns>True to start the new build.</returns>
  static async Task<bool> DownloadAndStart(string[] args, Action<string> status)
  {
    using HttpClient client = NewClient();
    Manifest? info = null;
    // Six seconds is for the check alone. The download is afterwards and is not under it.
    try
    {
      // The timeout covers only the manifest request. A slow or failed check returns false and the
      // launcher starts normally.
      using (CancellationTokenSource slow = new CancellationTokenSource(TimeSpan.FromSeconds(6)))
        info = await client.GetFromJsonAsync<Manifest>(Origin + "/api/launcher/update" + (Beta ? "?channel=beta" : ""), slow.Token);
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return false; }

    // An equal version is not an update; only a strictly newer one continues.
    if (info is null || !Version.TryParse(info.Version, out Version? published) || published <= Installed) return false;
    // The Url must equal this channel's own zip path, so the manifest can't point the download
    // elsewhere. The size must be between 1 byte and 600 MB, and the hash must be 64 characters,
    // the hex length of SHA-256.
    if (info.Url != ZipUrl || info.Size is < 1 or > 600_000_000 || info.Sha256.Length != 64) throw new InvalidDataException("Bad update details.");
    Log($"Updating {Installed} to {info.Version}");

    // When the separate updater is here, and isn't itself waiting to be swapped in, the update is
    // handed over to it.
    string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdaterName);
    // Handing over to the updater is skipped while a .new copy is still pending, because
    // SwapUpdater has not finished replacing the old one.
    if (File.Exists(updater) && !File.Exists(updater + ".new"))
    {
      ProcessStartInfo p = new(updater) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
      p.AddArgument("--installed");
      p.AddArgument(Installed.ToString());
      p.AddArgument("--pid");
      p.AddArgument(Process.GetCurrentProcess().Id.ToString());
      p.AddArgument("--");
      foreach (string a in args) p.AddArgument(a);
      if (Beta)
      {
        p.EnvironmentVariables["WELMEVO_UPDATE_CHANNEL"] = "beta";
        // The token goes through the environment, not the argument list.
        p.EnvironmentVariables["WELMEVO_UPDATE_TOKEN"] = betaToken;
      }
      Process.Start(p)?.Dispose();
      Log("Handed over to the updater.");
      return true;
    }

    status("Downloading TalriVia " + info.Version + "...");
    string tmp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "updates", Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(tmp);
    string zip = Path.Combine(tmp, "update.zip");
    using (HttpResponseMessage r = await client.GetAsync(Origin + info.Url + "?v=" + Uri.EscapeDataString(info.Version), HttpCompletionOption.ResponseHeadersRead))
    {
      r.EnsureSuccessStatusCode();
      using Stream net = await r.Content.ReadAsStreamAsync();
      using FileStream disk = new(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, true);
      byte[] chunk = new byte[1024 * 1024];
      long read = 0;
      int len;
      while ((len = await net.ReadAsync(chunk)) > 0)
      {
        read += len;
        // A download longer than the manifest says is rejected straight away.
        if (read > info.Size) throw new InvalidDataException("The download is bigger than expected.");
        await disk.WriteAsync(chunk, 0, len);
        // Size is at least 1, so this never divides by zero. For example, 300,000,000 read of
        // 600,000,000 shows 50%.
        status($"Downloading TalriVia {info.Version}... {read * 100 / info.Size}%");
      }
      // A stream that ends early is rejected here; the overrun case was already stopped inside the
      // loop.
      if (read != info.Size) throw new InvalidDataException($"The download stopped at {read} of {info.Size} bytes.");
    }
    using (FileStream check = File.OpenRead(zip))
      if (!Hex.Of(CryptoEx.Sha256(check)).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Update checksum failed.");

    status("Preparing update...");
    string unpacked = Path.Combine(tmp, "files");
    Extract(zip, unpacked);
    File.Delete(zip);
    string newLauncher = Path.Combine(unpacked, "TalriVia.exe");
    // TalriVia.exe is tried first, then WelmeVo.exe.
    if (!File.Exists(newLauncher)) newLauncher = Path.Combine(unpacked, "WelmeVo.exe");
    if (!File.Exists(newLauncher)) throw new InvalidDataException("The update has no launcher.");

    string installFile = Path.Combine(tmp, "install.json");
    // The install plan records the install folder, this process id to wait on, and the original
    // arguments to pass on after the restart.
    await FileAsync.WriteAllTextAsync(installFile, JsonSerializer.Serialize(new Install(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory), Process.GetCurrentProcess().Id, args)));
    ProcessStartInfo start = new(newLauncher) { UseShellExecute = false, CreateNoWindow = true };
    start.AddArgument("--apply-update");
    start.AddArgument(installFile);
    Process.Start(start);
    Log("Downloaded; installing.");
    return true;
  }

  /// <summary>Unpacks an update zip. The archive is trusted only for where it can put things, and the
  /// real trust is the checksum above, checked before this ever runs.</summary>
  internal static void Extract(string archive, string destination)
  {
    string root = Path.GetFullPath(destination);
    using ZipArchive zip = ZipFile.OpenRead(archive);
    // The sizes are added up, so a small download can't unpack into far more than an update needs.
    long unpacked = 0;
    foreach (ZipArchiveEntry entry in zip.Entries)
    {
      // The sizes are added before any entry is skipped, so skipped entries still count toward the
      // 2 GB limit.
      unpacked += entry.Length;
      if (unpacked > 2_000_000_000L) throw new InvalidDataException("The update unpacks to more than 2 GB.");
      string name = entry.FullName.Replace('\\', '/');
      // The first folder of every entry is stripped, so the zip is expected to wrap its files in
      // one top folder. Entries at the top level are skipped rather than unpacked.
      int cut = name.IndexOf('/');
      if (cut < 0) continue;
      string rel = name[(cut + 1)..];
      if (rel.Length == 0) continue;
      // A drive-qualified part would make Path.Combine drop the root entirely. A colon is also
      // refused in stream names, so it is rejected before combining.
      if (rel.Contains(':')) throw new InvalidDataException("The update has a file outside its folder: " + entry.FullName);
      string path = Path.GetFullPath(Path.Combine(root, rel));
      // The separator is part of the prefix, so a sibling like "files2" or the root itself never
      // passes. Only paths strictly inside the destination are allowed.
      if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update has a file outside its folder: " + entry.FullName);
      if (name.EndsWith('/')) Directory.CreateDirectory(path);
      else
      {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwrite is off, so an archive that lists the same file twice throws instead of letting
        // the later copy win.
        entry.ExtractToFile(path, false);
      }
    }
  }

  /// <summary>The updater half of <see cref="DownloadAndStart"/>: wait for the old launcher to close,
  /// keep the replaced files, copy the new ones in, then start the new build.</summary>
  public static void Apply(string instructionPath)
  {
    try { ApplyNow(instructionPath); }
    catch (Exception e)
    {
      Log("Install failed: " + e.GetType().Name + ": " + e.Message);
      // ReSharper disable once LocalizableElement
      MessageBox.Show("The update couldn't be installed. Start TalriVia again to try once more.", "TalriVia");
    }
  }

  static void ApplyNow(string instructionPath)
  {
    Install plan = JsonSerializer.Deserialize<Install>(File.ReadAllText(instructionPath)) ?? throw new InvalidDataException();
    string target = Path.GetFullPath(plan.Target);
    string source = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
    // Installing from the target onto itself would copy every file over itself, so that case is
    // refused along with folders lacking the launcher's markers.
    if (!File.Exists(Path.Combine(target, "README.txt")) || !Directory.Exists(Path.Combine(target, "clients")) || source.Equals(target, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("That isn't a TalriVia folder: " + target);

    try
    {
      using Process old = Process.GetProcessById(plan.Pid);
      // GetProcessById throws ArgumentException when the old process has already exited, which
      // counts as closed.
      if (!old.WaitForExit(60000)) throw new TimeoutException("The old TalriVia didn't close.");
    }
    catch (ArgumentException) { }

    using Mutex only = new(false, @"Local\WelmeVoUpdate");
    // This is the same mutex name Check holds. It waits up to a minute because the old launcher
    // releases it only after its form closes.
    try { if (!only.WaitOne(60000)) throw new TimeoutException("Another update is running."); }
    catch (AbandonedMutexException) { }

    string backup = Path.Combine(Path.GetDirectoryName(instructionPath)!, "backup");
    List<(string Path, string? BackupCopy)> done = [];
    try
    {
      // Only files present in the new build are touched. Files in the target that the new build no
      // longer has are left where they are.
      foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
      {
        string relative = PathEx.GetRelativePath(source, file);
        string old = Path.Combine(target, relative);
        string? backupCopy = null;
        if (File.Exists(old))
        {
          // Backups go beside install.json in the update's temp folder, mirroring the relative
          // path.
          backupCopy = Path.Combine(backup, relative);
          Directory.CreateDirectory(Path.GetDirectoryName(backupCopy)!);
          File.Copy(old, backupCopy, true);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        // Written fully first, then swapped into place.
        string staged = old + ".updating";
        // The new file is written fully beside the old one first, so the old file is only ever
        // replaced by a complete copy.
        File.Copy(file, staged, true);
        // An entry is recorded before the move deletes the old file, so rollback restores it
        // even when the move fails.
        try { done.Add((old, backupCopy)); FileEx.Move(staged, old, true); }
        finally { if (File.Exists(staged)) File.Delete(staged); }
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // Something has the old file open. Put back what got changed, so the old version still starts.
      Log("Install failed, restoring the old version: " + e.Message);
      // Changes are undone newest first. A file with no backup did not exist before, so it is
      // deleted instead of restored, when its move put it in place.
      foreach ((string path, string? backupCopy) in done.AsEnumerable().Reverse())
      {
        if (backupCopy is not null) File.Copy(backupCopy, path, true);
        else if (File.Exists(path)) File.Delete(path);
      }
      // ReSharper disable once LocalizableElement
      MessageBox.Show("The update couldn't be installed. Close your game windows and try again. Your previous version was restored.", "TalriVia");
      return;
    }
    Log("Installed.");

    // The new build is started from the target folder with the original arguments, preferring
    // TalriVia.exe.
    ProcessStartInfo next = new(File.Exists(Path.Combine(target, "TalriVia.exe")) ? Path.Combine(target, "TalriVia.exe") : Path.Combine(target, "WelmeVo.exe")) { UseShellExecute = false, WorkingDirectory = target };
    foreach (string a in plan.Args) next.AddArgument(a);
    Process.Start(next);
  }
}
