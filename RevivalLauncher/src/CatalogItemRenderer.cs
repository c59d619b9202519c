/*
 * Finds a preview bitmap for a catalog item by trying sources in a fixed order: a bundled PNG in
 * the 2008 client's content folder, the local cache for names starting with "User_", a cached
 * motion PNG, and then a remote asset. When only the remote asset exists, it is copied into the
 * cache and the 2008 client is started with -scanAssets on the motion PNG path. That path waits at
 * most three seconds and returns null.
 */
namespace RevivalLauncher
{
    internal static class CatalogItemRenderer
    {
        private static System.Drawing.Bitmap ImportedPreview(LauncherSettings settings, string kind, string name)
        {
            // Names starting with "User_" (any case) skip the bundled lookup, so RenderAsync
            // reaches its own "User_" branch.
            if (!name.StartsWith("User_", System.StringComparison.OrdinalIgnoreCase))
            {
                // For example, kind "hats" and name "Cap" give <2008 client
                // folder>/content/legacyblox/charcustom/hats/Cap.png.
                string path = System.IO.Path.Combine(settings.ClientFolder(ClientProfile.Find("2008", false)), "content", "legacyblox", "charcustom", kind, name + ".png");

                if (System.IO.File.Exists(path))
                {
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(path))
                    {
                        // A Bitmap loaded from a file keeps that file locked, so the image is
                        // copied into a new Bitmap and the file-backed one is disposed by the
                        // using block.
                        return new System.Drawing.Bitmap(bitmap);
                    }
                }
            }

            return null;
        }

        public static async System.Threading.Tasks.Task<System.Drawing.Bitmap> RenderAsync(LauncherSettings settings, string kind, string name)
        {
            System.Diagnostics.Process process;
            string directory;
            System.Threading.CancellationTokenSource cts;

            // A bundled preview takes priority over the cache, the motion PNG and the remote
            // asset.
            System.Drawing.Bitmap preview = ImportedPreview(settings, kind, name);

            if (preview != null)
            {
                return preview;
            }

            if (name.StartsWith("User_", System.StringComparison.OrdinalIgnoreCase))
            {
                // User-uploaded assets are resolved via the local cache.
                string localPath = Cache.TryGetLocal(settings, kind, "Png", name + ".png");
                return localPath == null ? null : new System.Drawing.Bitmap(localPath);
            }

            // This same path is handed to the scan below, so once the file exists, later calls
            // return it without starting the client.
            string motionPath = Cache.MotionPngPath(settings, kind, name);
            if (System.IO.File.Exists(motionPath))
            {
                return new System.Drawing.Bitmap(motionPath);
            }

            string asset = Cache.TryGetRemote(settings, kind, "Png", name + ".png");
            // With no remote asset there is nothing to scan, so no image is produced.
            if (asset == null) return null;

            directory = System.IO.Path.Combine(Cache.CacheRoot(settings), kind);
            System.IO.Directory.CreateDirectory(directory);
            // Passing true overwrites any earlier copy of the same name.
            System.IO.File.Copy(asset, System.IO.Path.Combine(directory, name + ".png"), true);

            process = Starter.PreparedProcess(settings, ClientProfile.Find("2008", false), new System.Collections.Generic.Dictionary<string, string>(), new CommandLineGenerator(
                ClientProfile.Find("2008", false),
                new System.Collections.Generic.Dictionary<string, string>(),
                "-scanAssets",
                "CharacterFittings.xml," + LauncherSettings.Quote(motionPath)));

            process.StartInfo.EnvironmentVariables["VBLOX_SCAN_USE_BASE_AVATAR"] = "1";

            // Must be set before Start(): the client reads it at startup.
            process.StartInfo.EnvironmentVariables["VBLOX_CRON_START"] = "1";
            process.StartInfo.EnvironmentVariables["VBLOX_XML_ONLY"] = "1";
            process.StartInfo.EnvironmentVariables["VBLOX_EXTRA_CHARPART_DIRS"] = System.IO.Path.Combine(settings.ClientFolder(ClientProfile.Find("2008", false)), "Mods", "User");
            System.Diagnostics.Debug.WriteLine("[Cron start] set preview env");

            process.Start();
            System.Diagnostics.Debug.WriteLine("[Cron start] process started pid=" + process.Id);

            // Bound the wait so a stuck process can't hang a caller.
            cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(3));
            try
            {
                // Cancelling only ends the wait; the process itself keeps running.
                await process.WaitForExitAsync(cts.Token);
                System.Diagnostics.Debug.WriteLine("[Cron start] process exited");
            }
            catch (System.OperationCanceledException)
            {
                System.Diagnostics.Debug.WriteLine("[Cron start] process wait timed out");
            }
            // The scan output is not read here. This path returns null whether the process exited
            // or the wait timed out; a scan still running goes on and writes its output for the
            // next call, and only its handle is let go.
            process.Dispose();
            cts.Dispose();
            return null;
        }
    }
}
