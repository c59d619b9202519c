/*
 * Covers SiteRenderWorker and AvatarRenderer.KeyAndCrop. The first test builds a throwaway root
 * whose 2008 client folder holds one red hat picture and serves a fake site from an HttpListener
 * on a free loopback port. The worker takes two queued jobs with its host key, PUTs a PNG for the
 * one it can draw and POSTs a failure for the other. The second test feeds KeyAndCrop a hand-built
 * pixel buffer.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using RevivalLauncher;

public class RenderTests
{
    [Fact]
    public void RenderWorkerCompletesThumbnailJobsUnderTheirLeaseAndReportsFailures()
    {
        string root = Path.Combine(Path.GetTempPath(), "render-tests-" + Guid.NewGuid().ToString("N"));
        string hats = Path.Combine(root, "clients", "2008", "content", "legacyblox", "charcustom", "hats");
        Directory.CreateDirectory(hats);
        // A plain 30x20 red picture, so the 420x420 result can be checked by its centre pixel
        // alone.
        using (var cap = new Bitmap(30, 20))
        {
            using (var g = Graphics.FromImage(cap)) g.Clear(Color.Red);
            cap.Save(Path.Combine(hats, "RedCap.png"), ImageFormat.Png);
        }
        // Binding port 0 lets the system pick a free port, which is released before the
        // HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string site = "http://127.0.0.1:" + port;

        // The site's side: one job the client folder has a picture for, one nobody has, then none.
        var jobs = new ConcurrentQueue<string>(new[]
        {
            "{\"id\":\"t 1\",\"lease\":\"L1\",\"client\":\"2008\",\"itemKind\":\"hats\",\"itemName\":\"RedCap\"}",
            "{\"id\":\"t2\",\"lease\":\"L2\",\"client\":\"2008\",\"itemKind\":\"hats\",\"itemName\":\"User_Nothing\"}",
        });
        var takes = new ConcurrentBag<string>();
        var completed = new BlockingCollection<(string Method, System.Collections.Specialized.NameValueCollection Query, byte[] Body)>();
        using var listener = new HttpListener();
        listener.Prefixes.Add(site + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string path = context.Request.Url.AbsolutePath;
                // Every take's Authorization header is kept, including ones answered 204, so the
                // check at the end covers each poll.
                if (path.EndsWith("/take")) takes.Add(context.Request.Headers["Authorization"]);
                // Only the thumbnail take path hands out jobs, one per request. Once the queue is
                // empty, take paths get 204 and anything else 404.
                if (path == "/api/render/thumb/worker/take" && jobs.TryDequeue(out string job))
                {
                    var json = System.Text.Encoding.UTF8.GetBytes(job);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(json, 0, json.Length);
                }
                else if (path == "/api/render/thumb/worker/complete")
                {
                    using var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    completed.Add((context.Request.HttpMethod, context.Request.QueryString, body.ToArray()));
                }
                else context.Response.StatusCode = path.EndsWith("/take") ? 204 : 404;
                context.Response.Close();
            }
        });

        // Run polls for as long as the process lives; the test only watches what reaches the site.
        _ = SiteRenderWorker.Run(new DedicatedHost.Config { SiteUrl = site, HostKey = "host-key-0123456789" },
            new LauncherSettings { RootFolder = root, SiteUrl = site }, ClientProfile.Find("2008"), _ => { });

        // Waits up to 30 seconds; TryTake returns false if nothing arrives by then.
        Assert.True(completed.TryTake(out var done, 30000));
        Assert.Equal("PUT", done.Method);
        // The id "t 1" comes back with its space, so the query value was encoded and decoded.
        Assert.Equal(new[] { "t 1", "L1", "0" }, new[] { done.Query["id"], done.Query["lease"], done.Query["place"] });
        using (var png = new Bitmap(new MemoryStream(done.Body)))
        {
            Assert.Equal(new Size(420, 420), png.Size);
            Assert.Equal(Color.Red.ToArgb(), png.GetPixel(210, 210).ToArgb());
        }
        Assert.True(completed.TryTake(out var failed, 30000));
        Assert.Equal("POST", failed.Method);
        Assert.Equal(new[] { "t2", "L2", "failed" }, new[] { failed.Query["id"], failed.Query["lease"], failed.Query["status"] });
        Assert.Contains("User_Nothing", System.Text.Encoding.UTF8.GetString(failed.Body));
        Assert.All(takes, header => Assert.Equal("Bearer host-key-0123456789", header));
        Directory.Delete(root, true);
    }

    [Fact]
    public void KeyAndCropTakesTheCornerColourOutAndCropsToTheFigure()
    {
        // 5x4 BGRx pixels in rows of 24 bytes; the padding holds junk that must not show.
        const int width = 5, height = 4, stride = 24;
        // The stride of 24 is four bytes more than 5 pixels need, so 96 bytes in all with padding
        // ending each row.
        var pixels = new byte[stride * height];
        void Set(int x, int y, int b, int g, int r)
        {
            // Pixel (1,1) starts at 1*24 + 1*4 = 28.
            int i = y * stride + x * 4;
            pixels[i] = (byte)b; pixels[i + 1] = (byte)g; pixels[i + 2] = (byte)r;
        }
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++) Set(x, y, 200, 100, 50);
            pixels[y * stride + 20] = 7;
        }
        // Red at (1,1) and green at (2,2) bound a 2x2 figure.
        Set(1, 1, 0, 0, 255);
        Set(2, 2, 0, 255, 0);
        // An edge blended a few steps off the background still counts as background.
        Set(4, 3, 205, 95, 55);

        using (var figure = AvatarRenderer.KeyAndCrop(pixels, width, height, stride))
        {
            Assert.Equal(new Size(2, 2), figure.Size);
            Assert.Equal(Color.FromArgb(255, 255, 0, 0), figure.GetPixel(0, 0));
            Assert.Equal(Color.FromArgb(255, 0, 255, 0), figure.GetPixel(1, 1));
            // Crop pixel (1,0) is source (2,1), which is background, so it turns fully
            // transparent.
            Assert.Equal(0, figure.GetPixel(1, 0).A);
        }
        // A buffer of one uniform colour has no figure, so the result is null.
        Assert.Null(AvatarRenderer.KeyAndCrop(new byte[stride * height], width, height, stride));
    }
}
