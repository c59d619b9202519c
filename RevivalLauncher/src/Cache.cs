using System;
using System.IO;

namespace RevivalLauncher
{
    /// <summary>
    /// Item files kept beside the clients: downloads from the website under
    /// cache/&lt;type&gt;/&lt;kind&gt;, and the pictures the client's asset scan reads under cache/&lt;kind&gt;.
    /// </summary>
    internal static class Cache
    {
        public static string CacheRoot(LauncherSettings settings) => Path.Combine(settings.Root, "cache");

        /// <summary>The cached copy of a website file, fetched the first time it is asked for; null when the website has none.</summary>
        public static string TryGetLocal(LauncherSettings settings, string kind, string type, string file)
        {
            string path = Path.Combine(CacheRoot(settings), type, kind, file);
            return File.Exists(path) ? path : TryGetRemote(settings, kind, type, file);
        }

        /// <summary>An item's picture as the asset scan leaves it.</summary>
        public static string MotionPngPath(LauncherSettings settings, string kind, string name) =>
            Path.Combine(CacheRoot(settings), kind, name + ".png");

        /// <summary>
        /// Downloads a file from the website into the cache, over any earlier copy, and returns its
        /// path; null when the website has none or can't be reached.
        /// </summary>
        public static string TryGetRemote(LauncherSettings settings, string kind, string type, string file)
        {
            // Only pictures are fetched, so the website's picture download serves; the call waits
            // because its callers aren't async. PictureAsync doesn't resume on the caller's thread.
            byte[] bytes = SiteClient.PictureAsync(settings, "api/items/file?kind=" + Uri.EscapeDataString(kind) + "&file=" + Uri.EscapeDataString(file)).GetAwaiter().GetResult();
            if (bytes == null) return null;
            string path = Path.Combine(CacheRoot(settings), type, kind, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
