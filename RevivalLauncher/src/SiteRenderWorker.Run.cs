/*
 * Runs a render worker loop that polls the site for avatar render jobs, draws them through the
 * client profile, and uploads the PNG results; when no render job is waiting, it polls for item
 * thumbnail jobs instead. Each finished job is reported by PUT to a completion endpoint carrying
 * its id and lease, and each failure by a POST of the error message with status=failed. One
 * HttpClient is shared by every request of the loop. A separate probe launches a hidden client
 * with a Lua script and echoes the matching log lines.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static RevivalLauncher.DedicatedHost;

namespace RevivalLauncher
{
    /// <summary>
    /// Server-side avatar rendering for the site, done with the hidden-launch machinery.
    /// </summary>
    internal static partial class SiteRenderWorker
    {
        /// <summary>
        /// Never returns: the loop only ends if an exception escapes it. Renders always take
        /// priority over thumbnails, because a render job ends its pass with continue before
        /// thumbnails are polled.
        /// </summary>
        public static async Task Run(Config config, LauncherSettings settings, ClientProfile client, Action<string> log)
        {
            using (var http = new HttpClient())
            {
                while (true)
                {
                    // While disabled, no polling happens and each pass only waits the 2-second
                    // delay.
                    if (!Worker.Disabled)
                    {
                        Work work = null;
                        // A failed poll is logged and leaves work null, so the same pass goes on
                        // to poll for thumbnails.
                        try { work = await Take(http, config); }
                        catch (Exception error) { log("Render worker poll failed: " + error.Message); }
                        if (work != null)
                        {
                            var watch = Stopwatch.StartNew();
                            try
                            {
                                using Bitmap render = await client.Render(settings, work.Outfit, work.PlaceId, work.Revision);
                                using MemoryStream png = new MemoryStream();
                                render.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                                var content = new ByteArrayContent(png.ToArray());
                                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                                HttpResponseMessage response = await http.PutAsync(config.SiteUrl + "/api/render/worker/complete?id=" + work.Id + "&lease=" + Uri.EscapeDataString(work.Lease), content);
                                response.EnsureSuccessStatusCode();
                                log("Completed server render " + work.Id + " in " + watch.ElapsedMilliseconds + "ms.");
                            }
                            catch (Exception error)
                            {
                                log("Server render " + (work == null ? "" : work.Id) + " failed: " + error.Message);
                                if (work != null)
                                {
                                    try
                                    {
                                        var content = new StringContent(error.Message);
                                        // Failure reporting is best effort: if this POST throws,
                                        // the error is swallowed and the loop moves on.
                                        await http.PostAsync(config.SiteUrl + "/api/render/worker/complete?id=" + work.Id + "&lease=" + Uri.EscapeDataString(work.Lease) + "&status=failed", content);
                                    }
                                    catch { }
                                }
                            }
                            // Skips the delay, so the next render job is polled at once while jobs
                            // keep coming.
                            continue;
                        }

                        Work thumb = null;
                        // Thumbnail poll errors are swallowed without logging, unlike render poll
                        // errors.
                        try { thumb = await TakeThumb(http, config); }
                        catch { }
                        if (thumb != null)
                        {
                            var watch = Stopwatch.StartNew();
                            try
                            {
                                using Bitmap raw = await client.Thumbnail(settings, thumb.ItemKind, thumb.ItemName, thumb.Client);
                                using Bitmap scaled = new Bitmap(420, 420);
                                using (var g = System.Drawing.Graphics.FromImage(scaled))
                                {
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    g.DrawImage(raw, 0, 0, 420, 420);
                                }
                                // The raw bitmap is let go before the save and upload; on an
                                // exception the using declarations release both bitmaps.
                                raw.Dispose();
                                using MemoryStream png = new MemoryStream();
                                scaled.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                                scaled.Dispose();
                                var content = new ByteArrayContent(png.ToArray());
                                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
                                // The id is escaped here but not in the render URL. "&place=0" is
                                // added whenever PlaceId is 0 or less, and PlaceId defaults to 0,
                                // so it is added unless a job sets a positive value.
                                string url = config.SiteUrl + "/api/render/thumb/worker/complete?id=" + Uri.EscapeDataString(thumb.Id) + "&lease=" + Uri.EscapeDataString(thumb.Lease) + (thumb.PlaceId > 0 ? "" : "&place=0");
                                HttpResponseMessage response = await http.PutAsync(url, content);
                                response.EnsureSuccessStatusCode();
                                log("Completed thumbnail " + thumb.Id + " in " + watch.ElapsedMilliseconds + "ms.");
                            }
                            catch (Exception error)
                            {
                                log("Thumbnail " + (thumb == null ? "" : thumb.Id) + " failed: " + error.Message);
                                if (thumb != null)
                                {
                                    try
                                    {
                                        var content = new StringContent(error.Message);
                                        await http.PostAsync(config.SiteUrl + "/api/render/thumb/worker/complete?id=" + Uri.EscapeDataString(thumb.Id) + "&lease=" + Uri.EscapeDataString(thumb.Lease) + "&status=failed", content);
                                    }
                                    catch { }
                                }
                            }
                            continue;
                        }
                    }
                    // The 2-second wait only runs after a pass that found no render or thumbnail
                    // job, or while the worker is disabled.
                    await Task.Delay(2000);
                }
            }
        }

        /// <summary>
        /// One record carries both job kinds: render jobs use Outfit, PlaceId and Revision,
        /// thumbnail jobs use ItemKind, ItemName and Client, and unused fields keep their defaults.
        /// </summary>
        private sealed record Work(string Id, string Lease, SiteClient.Outfit Outfit, long PlaceId = 0, string Revision = null, string Client = null, string ItemKind = null, string ItemName = null);
    }

    internal static class StudioProbe
    {
        public static async Task Run()
        {
            var settings = LauncherSettings.Load(); settings.RootFolder = Path.GetFullPath(".");
            // The random suffix makes the id unique to this run, so the log filter below only
            // picks up this run's reports.
            string id = "STUDIO_PROBE_" + Guid.NewGuid().ToString("N") + "_";
            string rbxl = Path.Combine(Path.GetTempPath(), id + ".rbxl");
            // The script reports by loading a local URL that carries the id and a message, after
            // turning every character outside letters, digits and underscore into an underscore.
            // It adds an anchored part, tries to save the place to the temp path, which has its
            // backslashes doubled for the Lua string literal, and reports the result. It then
            // reports before and after a 2-second wait inside a delayed callback.
            string lua = "local function report(s) pcall(function() loadfile('http://localhost:53600/launcher/log?msg=" + id + "'..string.gsub(tostring(s),'[^a-zA-Z0-9_]','_'))() end) end local p=Instance.new('Part') p.Name='SharedProbe' p.Anchored=true p.Parent=game.Workspace local ok,err=pcall(function() game:Save('" + rbxl.Replace("\\", "\\\\") + "') end) report('SAVE_'..tostring(ok)..'_'..tostring(err)) delay(0,function() report('EDIT_SCHEDULER_BEGIN') wait(2) report('EDIT_SCHEDULER_RESUMED') p.Position=Vector3.new(1,2,3) end)";
            using (var process = ClientProfile.All[1].Launch(settings, "http://localhost:53600", lua, null, ProcessWindowStyle.Hidden, new System.Collections.Generic.Dictionary<string, string> { { "WELMEVO_HIDDEN", "1" } }, false, true, true, null))
            {
                try
                {
                    // A fixed 12-second wait gives the script time to run; there is no signal for
                    // when it is done.
                    await Task.Delay(12000);
                    // Reads the whole log file and prints only the lines that contain this run's
                    // id.
                    foreach (string line in System.Linq.Enumerable.Where(File.ReadLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "revival.log")), l => l.Contains(id))) Console.WriteLine(line);
                    Console.WriteLine("Saved file exists: " + File.Exists(rbxl));
                }
                finally { if (!process.HasExited) { process.Kill(); await process.WaitForExitAsync(); } if (File.Exists(rbxl)) File.Delete(rbxl); }
            }
        }
    }
}
