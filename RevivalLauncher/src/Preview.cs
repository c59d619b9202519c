/*
 * Produces test output from the command line without showing the launcher: PNG captures of the
 * launcher pages and the Customize window, a timed avatar render, a scripted multiplayer session
 * with test clients, and the game scripts with their fields filled in. Each public method is a
 * separate entry point that loads LauncherSettings itself, so none relies on another having run
 * first. The window captures park the form far off-screen and pump messages with
 * Application.DoEvents so layout and painting finish before DrawToBitmap copies the form.
 * RelayTest hosts a game through GameService, launches client processes whose injected Lua reports
 * back by fetching a log URL, and kills them after the given time.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Revival.Content;
using RevivalLauncher.Hosting;

namespace RevivalLauncher
{
    static class Preview
    {
        /// <summary>Renders every page of the launcher window to one PNG, for checking the UI.</summary>
        public static void Render(string outFile)
        {
            // The form is disposed only after every page has been captured; the page bitmaps live
            // in the list until they are composed onto the sheet.
            using (var form = new MainForm())
            {
                form.StartPosition = FormStartPosition.Manual;		// no chance of landing on another screen
                // Far negative coordinates keep the window off every display while it still gets
                // created and painted normally.
                form.Location = new Point(-20000, -20000);
                form.ShowInTaskbar = false;
                form.Opacity = 0;									// never seen; PNG captures don't need a visible window
                // Show creates the window and its controls, which DrawToBitmap needs before it has
                // anything to draw.
                form.Show();
                var bitmaps = new List<Bitmap>();
                // Iterates a copy of PageNames, so switching pages inside the loop never touches
                // the collection being enumerated.
                foreach (var page in form.PageNames.ToList())
                {
                    form.ShowPage(page);
                    // Lets the layout and paint messages caused by the page switch run first;
                    // without it the capture can still show the previous page.
                    Application.DoEvents();
                    // Each capture covers the whole form, borders included, since the rectangle
                    // passed is form.Size from the origin.
                    var bitmap = new Bitmap(form.Width, form.Height);
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                    bitmaps.Add(bitmap);
                }

                // The sheet has two columns with a 10-pixel gutter and ceil(count / 2) rows. For
                // example, five pages of a 400x300 form give a sheet 810 wide and 310 * 3 = 930
                // tall.
                using (var sheet = new Bitmap(form.Width * 2 + 10, (form.Height + 10) * ((bitmaps.Count + 1) / 2)))
                {
                    using (Graphics g = Graphics.FromImage(sheet))
                    {
                        g.Clear(Color.DimGray);
                        // Page i goes to column i % 2 and row i / 2; page 3 of a 400x300 form
                        // lands at (410, 310).
                        for (int i = 0; i < bitmaps.Count; i++)
                            g.DrawImage(bitmaps[i], (i % 2) * (form.Width + 10), (i / 2) * (form.Height + 10));
                    }
                    sheet.Save(outFile, ImageFormat.Png);
                    // The page bitmaps are released only after the sheet has been drawn from them
                    // and saved.
                    bitmaps.ForEach(b => b.Dispose());
                }
            }
        }

        /// <summary>Renders the Customize window to PNG: the interactive preview plus the whole form.</summary>
        public static void RenderCustomize(string outFile, string root = null)
        {
            // The optional root replaces RootFolder on the loaded settings before the form is
            // given them.
            var settings = LauncherSettings.Load();
            if (root != null)
                settings.RootFolder = root;
            // Applies test changes to the look, given as key=value pairs separated by semicolons.
            var look = Environment.GetEnvironmentVariable("WELMEVO_TEST_LOOK");
            // For example, a value of "hat=A;face=B" adds hat A to the hats already worn and sets
            // Face to B. Entries without '=' are skipped, unknown keys are ignored, and an unset
            // or empty variable leaves the look as it was loaded.
            if (look != null && look.Length > 0)
                foreach (var change in look.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A limit of two pieces keeps any further '=' in the value, so "face=x=y" sets
                    // Face to "x=y".
                    var pieces = change.Split(new[] { '=' }, 2);
                    if (pieces.Length != 2) continue;
                    switch (pieces[0])
                    {
                        // Hats accumulate rather than replace: each "hat=" entry is appended to
                        // the existing array, and repeating the key adds several hats.
                        case "hat": settings.Appearance.Hats = settings.Appearance.Hats.Concat(new[] { pieces[1] }).ToArray(); break;
                        case "face": settings.Appearance.Face = pieces[1]; break;
                        case "head": settings.Appearance.Head = pieces[1]; break;
                        case "tshirt": settings.Appearance.TShirt = pieces[1]; break;
                        case "shirt": settings.Appearance.Shirt = pieces[1]; break;
                        case "pants": settings.Appearance.Pants = pieces[1]; break;
                    }
                }
            // The 2008 client drives the preview: it edits settings.Appearance, the look changed
            // above and written out again below.
            using (var form = new CustomizeForm(settings, ClientProfile.Find("2008"), settings.PlayerName))
            {
                form.StartPosition = FormStartPosition.Manual;
                // Placed off-screen as in Render, but Opacity keeps its default here.
                form.Location = new Point(-20000, -20000);
                form.ShowInTaskbar = false;
                form.Show();
                // Opens on a given section when asked.
                var start = Environment.GetEnvironmentVariable("WELMEVO_TEST_SECTION");
                // An unset or empty variable leaves the form on whatever section it opens with.
                if (start != null && start.Length > 0)
                {
                    form.ShowSection(start);
                }
                // Pumps messages for a fixed 25 seconds instead of waiting for any ready signal,
                // giving the preview control time to load and draw. The 20 ms sleep keeps the loop
                // from spinning a core.
                var until = DateTime.UtcNow.AddSeconds(25);
                while (DateTime.UtcNow < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }

                using (var bitmap = new Bitmap(form.Width, form.Height))
                {
                    // Every extra output reuses the PNG's base name: out.png also produces out.txt
                    // with the preview diagnostics, out.frame.png, and after the drag
                    // out.dragged.png.
                    form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
                    bitmap.Save(outFile, ImageFormat.Png);
                    File.WriteAllText(Path.ChangeExtension(outFile, ".txt"), form.PreviewControl.Diagnostics());
                    // Snapshot can return null, and then no frame file is written.
                    using (var frame = form.PreviewControl.Snapshot())
                        if (frame != null) frame.Save(Path.ChangeExtension(outFile, ".frame.png"), ImageFormat.Png);
                    // Drag a little and see if the avatar turns — an actual interaction.
                    form.PreviewControl.SimulateDrag(160);
                    // Gives the simulated drag two seconds of message pumping to take effect
                    // before the second snapshot, so the .frame.png and .dragged.png files can be
                    // compared.
                    until = DateTime.UtcNow.AddSeconds(2);
                    while (DateTime.UtcNow < until)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    using (var dragged = form.PreviewControl.Snapshot())
                        if (dragged != null) dragged.Save(Path.ChangeExtension(outFile, ".dragged.png"), ImageFormat.Png);
                    // Closing can save what was being edited; the saved look is then written out for the clients.
                    form.Close();
                    // Settings are loaded again from disk, so what gets written for the clients is
                    // the look stored after closing, not the in-memory copy with the test changes.
                    LauncherSettings.Load().Appearance.WriteForClients();
                    form.Close();
                }
            }
        }

        /// <summary>Renders the avatar to a PNG in-process and reports how long it took.</summary>
        public static bool RenderAvatar(string outFile, bool defaultLook = false)
        {
            var settings = LauncherSettings.Load();
            // The clock starts before the warm-up, so with defaultLook the reported time includes
            // both renders.
            var started = DateTime.UtcNow;
            // The warm-up renders the stored appearance and discards the result, while the
            // measured render below uses a new Appearance().
            if (defaultLook)
            {
                // A first attempt in the same process, as the launcher makes more than one.
                using (var warmUp = AvatarRenderer.RenderAsync(settings, ClientProfile.Find("2008"), settings.Appearance, false).GetAwaiter().GetResult()) { }
            }
            // Blocks on the async render; GetAwaiter().GetResult() rethrows a failure as its
            // original exception rather than an AggregateException.
            using (var result = AvatarRenderer.RenderAsync(
                settings, ClientProfile.Find("2008"), defaultLook ? new Appearance() : settings.Appearance, false)
                .GetAwaiter().GetResult())
            {
                // A null result counts as failure: the message is printed, nothing is saved, and
                // false is returned, which Program turns into exit code 1.
                Console.WriteLine(result == null ? "render failed" : string.Format(
                    "rendered {0}x{1} in {2:F1}s", result.Width, result.Height, (DateTime.UtcNow - started).TotalSeconds));
                result?.Save(outFile, ImageFormat.Png);
                return result != null;
            }
        }

        /// <summary>
        /// Hosts a game on this machine through the job server and joins it with test clients,
        /// which report back what they see.
        /// </summary>
        public static void RelayTest(int port, int seconds, string mode = "")
        {
            // A mode ending in one of the listed years picks that client profile and has the four
            // characters cut off, so "ban" followed by a listed year runs the ban test on that
            // year's profile. One of the years maps to a profile year with an added "M".
            string year = "2008";
            foreach (var y in new[] { "2009", "2010", "2011" })
                if (mode.EndsWith(y)) { year = y == "2009" ? "2009M" : y; mode = mode.Substring(0, mode.Length - 4); }
            // First throws if no profile carries that year.
            var profile = ClientProfile.All.First(c => c.Year == year);
            var ban = mode == "ban";
            var onDemand = mode == "ondemand";
            var settings = LauncherSettings.Load();
            settings.BetaMode = true;

            // Takes the first map in the maps subfolder whose file name contains RELAYTEST_MAP.
            // When the variable is unset the filter is the empty string, which every name
            // contains, so the first map found is used. With no match, mapPath is null.
            var mapPath = Directory.EnumerateFiles(Path.Combine(settings.MapsFolder, "2008"))
                .FirstOrDefault(f => RevivalLauncher.MapLibrary.IsMap(f) && Path.GetFileName(f).Contains(
                    Environment.GetEnvironmentVariable("RELAYTEST_MAP") ?? ""));
            using (var service = new GameService(new GameService.Options(
                profile, settings, port, 12, new[] { 12L })
            { OnDemand = onDemand }))
            {
                // Service log lines go to the console so they interleave with the test's own
                // output.
                service.Log += line => Console.WriteLine(line);
                GameService.Job firstJob;
                if (onDemand)
                {
                    // On-demand hosting should start no job yet, which the printed count checks.
                    // firstJob stays null, and perf and smooth, the only modes that use it, never
                    // occur together with this one.
                    service.Host(new List<string> { null, mapPath });
                    firstJob = null;
                    System.Console.WriteLine("ondemand: jobs running after Host: " + service.GetAllJobs().Count(j => j.Running) + " (want 0)");
                }
                else if (mode == "")
                {
                    service.Host(new List<string> { null, mapPath });
                    int waited = 0;
                    // Waits at most 100 polls of 100 ms, about ten seconds, for a job that is not
                    // a ban job; First then throws if none appeared.
                    while (waited < 100 && !service.GetAllJobs().Any(j => !j.IsBanJob)) { Thread.Sleep(100); waited++; }
                    firstJob = service.GetAllJobs().First(j => !j.IsBanJob);
                }
                else
                {
                    // Every other named mode opens two jobs directly, the second with the extra
                    // true argument, and the first one is the one scripts are sent to.
                    firstJob = service.OpenJob(null);
                    service.OpenJob(null, true);
                }

                // Lets the server finish booting before the first client connects.
                Thread.Sleep(9000);
                // The server job gets the same measuring script as the clients, with WHO replaced
                // by "server". Each of six ten-second rounds logs how many Stepped events ran and
                // the longest gap in milliseconds, then resets both; a worst gap of 0.25 s logs
                // worstms250.
                if (mode == "perf")
                {
                    // Measures how often the render loop actually gets to run, on each client, so a
                    // result can say whether a frame-time problem follows replication or machine speed.
                    service.Execute(firstJob.Id, ("delay(2, function() local rs = game:GetService('RunService') local last, worst, n = tick(), 0, 0 rs.Stepped:connect(function() local now = tick() if now - last > worst then worst = now - last end last = now n = n + 1 end) for round = 1, 6 do wait(10) pcall(function() loadfile('http://localhost:53600/launcher/log?n=' .. tick() .. '&msg=perf_WHO_' .. round .. '_steps' .. n .. '_worstms' .. math.floor(worst * 1000))() end) worst, n = 0, 0 end end)").Replace("WHO", "server"));
                }
                // The part's velocity of 20 along x flips sign every two seconds, so it swings
                // about 40 units back and forth.
                if (mode == "smooth")
                {
                    // A part sliding back and forth, so the clients can check that its movement replicates smoothly.
                    service.Execute(firstJob.Id, (
                        "local p = Instance.new('Part') p.Name = 'Slider' p.Size = Vector3.new(4, 4, 4) "
                        + "p.Position = Vector3.new(0, 3, 20) p.Parent = game.Workspace "
                        + "local bv = Instance.new('BodyVelocity') bv.maxForce = Vector3.new(1e6, 0, 1e6) bv.velocity = Vector3.new(20, 0, 0) bv.Parent = p "
                        + "delay(0, function() while true do wait(2) bv.velocity = -bv.velocity end end)"));
                }

                var processes = new List<Process>();
                // Each tuple is (name, owner port, user id). The ban test needs a host and a
                // victim, smooth one watcher, perf two measuring clients, and the rest a pair.
                var players = ban
                    ? new[] { ("Hosty", 0, 21), ("Victim", 0, 22) }
                    : mode == "smooth"
                    ? new[] { ("Looker", 0, 51) }
                    : mode == "perf"
                    ? new[] { ("PerfA", 0, 71), ("PerfB", 0, 72) }
                    : onDemand
                    ? new[] { ("Mapper", 1, 11), ("BadGuy", 0, 12) }
                    : new[] { ("Mapper", 1, 11), ("BadGuy", 0, 12) };
                // Overrides the list with comma-separated name:port:id triples, so "A:1:11,B:0:12"
                // gives two players. int.Parse throws on a malformed number.
                var envPlayers = Environment.GetEnvironmentVariable("RELAYTEST_PLAYERS");
                if (envPlayers != null && envPlayers.Length > 0)
                    players = envPlayers.Split(',').Select(p => p.Split(':')).Select(p => (p[0], int.Parse(p[1]), int.Parse(p[2]))).ToArray();
                foreach (var (name, ownerPort, userId) in players)
                {
                    // Register returns the client port this player's join script is given as
                    // CLIENTPORT.
                    var placePort = PlaceQuery.Register("127.0.0.1", port, ownerPort, userId, profile.Year);
                    Console.WriteLine(name + ": registered place " + ownerPort + " from port " + placePort);
                    int delayMs;
                    // An unset or non-numeric RELAYTEST_DELAY skips the extra wait before this
                    // client.
                    if (int.TryParse(Environment.GetEnvironmentVariable("RELAYTEST_DELAY"), out delayMs))
                        Thread.Sleep(delayMs);
                    // Waits until the registered client port can be bound before launching.
                    for (int attempt = 0; attempt < 20; attempt++)
                    {
                        // Binding and disposing a UdpClient tests the port and releases it again
                        // at once for the client. There are up to 20 tries 250 ms apart, about
                        // five seconds; after the last failure only a message is printed and the
                        // client is launched anyway.
                        try { using (new UdpClient(placePort)) { Console.WriteLine(name + ": port " + placePort + " is free after " + (attempt * 250) + " ms"); break; } }
                        catch (SocketException error)
                        { if (attempt == 19) Console.WriteLine(name + ": port " + placePort + " still busy: " + error.SocketErrorCode); }
                        Thread.Sleep(250);
                    }
                    // Reports what the client sees after joining, every second and a half.
                    var probe = "delay(0, function() for i = 1, 40 do wait(1.5) "
                        + "local sky = 0 for _, c in pairs(game.Lighting:GetChildren()) do if c.className == 'Sky' then sky = sky + 1 end end "
                        + "pcall(function() loadfile('http://localhost:53600/launcher/log?msg=probe_" + name + "_' .. i .. '_parts_' .. table.getn(game.Workspace:GetChildren()) "
                        + ".. '_sky_' .. sky .. '_char_' .. tostring(game.Players.LocalPlayer.Character ~= nil) .. '_amb_' .. math.floor(game.Lighting.Ambient.g * 100) .. '_tiles_' .. table.getn(game.Workspace:GetChildren()) "
                        + ".. '_y_' .. math.floor(game.Players.LocalPlayer.Character.Torso.Position.y) "
                        + ".. '_msg_' .. string.gsub(tostring(msgSeen), ' ', '_'))() end) end end)";
                    // Each value goes through LuaScript's range checks. The Replace hooks the join
                    // script's message function so that msgSeen holds the latest message text the
                    // probe reports; if that exact text is absent, the Replace changes nothing.
                    var script = LuaScript.Render(profile.Year, "join", new Dictionary<string, string>
                    {
                        ["IP"] = "127.0.0.1",
                        ["PORT"] = LuaScript.Int(port, 1, 65535),
                        ["USERID"] = LuaScript.Int(userId, 1, int.MaxValue),
                        ["USERNAME"] = LuaScript.UserName(name),
                        ["APPEARANCE"] = settings.Appearance.ToLua(),
                        ["CLIENTPORT"] = LuaScript.Int(placePort, 0, 65535),
                    }).Replace("local function message(text) ", "local function message(text) msgSeen = text ");
                    if (mode == "perf")
                        script += " " + ("delay(2, function() local rs = game:GetService('RunService') local last, worst, n = tick(), 0, 0 rs.Stepped:connect(function() local now = tick() if now - last > worst then worst = now - last end last = now n = n + 1 end) for round = 1, 6 do wait(10) pcall(function() loadfile('http://localhost:53600/launcher/log?n=' .. tick() .. '&msg=perf_WHO_' .. round .. '_steps' .. n .. '_worstms' .. math.floor(worst * 1000))() end) worst, n = 0, 0 end end)").Replace("WHO", name);
                    // Starting ten seconds in, the client samples the Slider's x every 0.05 s for
                    // eight rounds of three seconds, logging how often it changed and the largest
                    // jump times ten; a jump of 1.25 logs maxjump12.
                    if (mode == "smooth")
                        script += " delay(10, function() for round = 1, 8 do local last, changes, big = nil, 0, 0 local t0 = tick() while tick() - t0 < 3 do pcall(function() local x = game.Workspace.Slider.Position.x if last ~= nil and x ~= last then changes = changes + 1 if math.abs(x - last) > big then big = math.abs(x - last) end end last = x end) wait(0.05) end pcall(function() loadfile('http://localhost:53600/launcher/log?n=' .. tick() .. '&msg=smooth_r' .. round .. '_changes' .. changes .. '_maxjump' .. math.floor(big * 10))() end) end end)";
                    // Ban test: the host gives an in-game ban command once the other player is in.
                    script = "msgSeen = '' " + probe + " " + script + (name == "Hosty" ? " delay(0, function() wait(14) pcall(function() game:GetService('Players'):Chat(':ban Victim') end) end)" : "");
                    var env = new Dictionary<string, string> { ["WELMEVO_PREVIEW"] = "1", ["WELMEVO_DEBUG_LOG"] = "1" };
                    // The client runs hidden, with the two variables above added to its
                    // environment.
                    var process = profile.Launch(settings, settings.BaseUrl, script, null, ProcessWindowStyle.Hidden, env);
                    Console.WriteLine(name + ": pid " + process.Id);
                    processes.Add(process);
                    // Spaces client launches four seconds apart.
                    Thread.Sleep(4000);
                }

                // The test runs for the given number of seconds after the last client launched.
                Thread.Sleep(seconds * 1000);
                if (onDemand) System.Console.WriteLine("ondemand: with players: " + string.Join(", ", service.GetAllJobs().Where(j => j.Running).Select(j => j.Name)));
                // Kill throws InvalidOperationException for a process that has already exited;
                // that case is ignored so every remaining client still gets killed.
                foreach (var process in processes) { try { process.Kill(); } catch (InvalidOperationException) { } }
                if (onDemand)
                {
                    // Waits up to two minutes for the on-demand jobs to close once everyone has left.
                    var waitFor = 0;
                    // Polls every five seconds, at most 24 times, which comes to two minutes.
                    while (waitFor < 24 && service.GetAllJobs().Any(j => j.Running)) { Thread.Sleep(5000); waitFor++; }
                    System.Console.WriteLine("ondemand: jobs running after everyone left: " + service.GetAllJobs().Count(j => j.Running) + " (want 0)");
                }
            }
        }

        /// <summary>Writes the in-game scripts with the harness's settings in, so they can be read directly.</summary>
        public static void DumpScripts(string folder)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            // The fields are fixed values passed through LuaScript's formatting and range checks;
            // BASEPLATE goes in raw.
            var fields = new Dictionary<string, string>
            {
                ["IP"] = LuaScript.Host("127.0.0.1"), ["PORT"] = LuaScript.Int(53640, 1, 65535),
                ["MAXPLAYERS"] = LuaScript.Int(12, 1, 50), ["USERID"] = LuaScript.Int(1, 1, int.MaxValue),
                ["USERNAME"] = LuaScript.UserName("Player"), ["BASEPLATE"] = "true",
                ["APPEARANCE"] = LauncherSettings.Load().Appearance.ToLua(),
            };
            // Writes host.txt, join.txt and solo.txt, replacing any earlier copies.
            foreach (var name in new[] { "host", "join", "solo" })
                File.WriteAllText(Path.Combine(folder, name + ".txt"), LuaScript.Render("2008", name, fields));
        }

    }
}
