/*
 * Runs a local end-to-end check that a player can reset and then move after respawning. It starts
 * a hidden game server and a hidden client, and the client's injected script reports each stage to
 * the launcher's local log endpoint. After a fixed wait, the log lines carrying this run's unique
 * tag are read back and checked for every expected marker and for a movement distance within
 * range; a missing marker or an out-of-range distance throws. Both processes are killed on the way
 * out, whether the check passes or fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Revival.Content;

namespace RevivalLauncher {
    static class RespawnDiagnostics {
        public static async Task Run(int fps, int? serverFps = null) {
            // The GUID makes the tag unique to this run, so lines left in the shared log by
            // earlier runs never count toward this one.
            string tag = "RESPAWN_" + Guid.NewGuid().ToString("N") + "_";
            LauncherSettings launcherSettings = LauncherSettings.Load();
            launcherSettings.RootFolder = Path.GetFullPath(".");
            ClientProfile profile = ClientProfile.All[1];
            // Binding port 0 makes the OS choose a free port. The socket is closed before the
            // server starts so the server can bind that port itself.
            int port;
            using (UdpClient reserved = new UdpClient(0))
                port = ((IPEndPoint)reserved.Client.LocalEndPoint).Port;
            Dictionary<string, string> env = new Dictionary<string, string> {
                ["WELMEVO_HIDDEN"] = "1", ["WELMEVO_FPS"] = fps.ToString(), ["WELMEVO_LOW_LATENCY"] = "2"
            };
            // serverEnv copies env and overrides only the frame rate, so serverFps lets the server
            // run at a different rate from the client. When serverFps is null, both run at fps.
            Dictionary<string, string> serverEnv = new Dictionary<string, string>(env) {
                ["WELMEVO_FPS"] = (serverFps ?? fps).ToString()
            };
            string hostScript = LuaScript.Render("2008", "host", new Dictionary<string, string> {
                ["PORT"] = port.ToString(), ["MAXPLAYERS"] = "4", ["BASEPLATE"] = "true"
            });
            using (Process server = profile.Launch(launcherSettings, "http://localhost:53600", hostScript,
                MapLibrary.Prepare(Path.GetFullPath("maps/2008/2008M - Crossroads.rbxl.bz2")),
                ProcessWindowStyle.Hidden, serverEnv, false, true, true, null)) {
                Process client = null;
                try {
                    // This delay gives the server time to start listening before the client tries
                    // to join.
                    await Task.Delay(4000);
                    string joinScript = LuaScript.Render("2008", "join", new Dictionary<string, string> {
                        ["IP"] = "127.0.0.1", ["PORT"] = port.ToString(), ["USERID"] = "987654",
                        ["USERNAME"] = "RespawnCheck", ["APPEARANCE"] = launcherSettings.Appearance.ToLua()
                    });
                    // report requests a URL on the launcher's local endpoint, which writes msg
                    // into the log. pcall keeps a failed request from stopping the script.
                    joinScript = "local function report(s) pcall(function() loadfile('http://localhost:53600/launcher/log?msg='..s)() end) end " + joinScript;
                    // The script waits up to 40 × 0.5 s = 20 s for the first character, then 1 s
                    // more, then resets through a chat command. After 10 s it expects a different
                    // character, moves it toward a point 24 units along X, and measures the
                    // distance 3 s later. In error text, every non-alphanumeric character becomes
                    // '_' so it can travel in the query string.
                    joinScript += " delay(0,function() local p=game.Players.LocalPlayer local attempts=0 while p.Character==nil and attempts<40 do attempts=attempts+1 wait(0.5) end wait(1) local first=p.Character report('RESPAWN_FIRST_'..tostring(first~=nil)) if first then report('RESPAWN_ANCHORED_'..tostring(first.Torso.Anchored)) local chatted=pcall(function() game.Players:Chat('!reset') end) report('RESPAWN_CHAT_'..tostring(chatted)) end wait(10) local c=p.Character report('RESPAWN_NEW_'..tostring(c~=nil and c~=first)) if c then report('RESPAWN_ANCHORED_AFTER_'..tostring(c.Torso.Anchored)) report('RESPAWN_HEALTH_'..tostring(c.Humanoid.Health)) local at=c.Torso.Position local ok,err=pcall(function() c.Humanoid:MoveTo(at+Vector3.new(24,0,0),game.Workspace.Baseplate) end) report('RESPAWN_MOVE_'..tostring(ok)) if not ok then report('RESPAWN_MOVE_ERROR_'..string.gsub(tostring(err),'[^a-zA-Z0-9_]','_')) end wait(3) local ok2,err2=pcall(function() local d=c.Torso.Position-at report('RESPAWN_DISTANCE_'..tostring(math.sqrt(d.x*d.x+d.y*d.y+d.z*d.z))) end) if not ok2 then report('RESPAWN_ERROR_'..string.gsub(tostring(err2),'[^a-zA-Z0-9_]','_')) end end end)";
                    // Every RESPAWN_ marker is replaced with the per-run tag; for example,
                    // RESPAWN_FIRST_true becomes the tag followed by FIRST_true. The tag itself
                    // also begins with RESPAWN_.
                    joinScript = joinScript.Replace("RESPAWN_", tag);
                    client = profile.Launch(launcherSettings, "http://localhost:53600", joinScript,
                        null, ProcessWindowStyle.Hidden, env, false, true, true, null);
                    Console.WriteLine($"Respawn check {fps} FPS: server={server.Id}, client={client.Id}");
                    // 45 s covers the script's worst case of about 34 s (20 + 1 + 10 + 3) plus
                    // client startup time.
                    await Task.Delay(45000);
                    string[] lines = File.ReadLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "revival.log"))
                        .Where(l => l.Contains(tag)).ToArray();
                    foreach (string line in lines) Console.WriteLine(line);
                    // Each marker may appear on any tagged line, in any order.
                    foreach (string expected in new[] { "FIRST_true", "CHAT_true", "NEW_true", "ANCHORED_AFTER_false", "HEALTH_100", "MOVE_true" })
                        if (!lines.Any(l => l.Contains(tag + expected))) throw new InvalidOperationException("Respawn check missing: " + expected);
                    string distance = lines.FirstOrDefault(l => l.Contains(tag + "DISTANCE_"));
                    // The text after the DISTANCE marker is parsed with the invariant culture
                    // because Lua writes '.' as the decimal point. The range 18–32 brackets the
                    // 24-unit move target, so 23.7 passes and 0 (never moved) fails.
                    if (distance == null || !double.TryParse(distance.Split(new[] { tag + "DISTANCE_" }, StringSplitOptions.None)[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double moved) || moved < 18 || moved > 32)
                        throw new InvalidOperationException("Respawn movement outside expected range.");
                    Console.WriteLine($"PASS: reset and movement, client {fps} FPS / server {serverFps ?? fps} FPS");
                } finally {
                    // The server is disposed by the enclosing using; the client is created inside
                    // the try, so it is disposed here.
                    if (client != null) { if (!client.HasExited) client.Kill(); client.Dispose(); }
                    if (!server.HasExited) server.Kill();
                }
            }
        }
    }
}
