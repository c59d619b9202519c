// Headless join check: registers a join with the given server (or through the
// website), launches the 2008 client hidden with a join script that reports
// its progress, waits up to 22 seconds, then prints the client's exit code.
using System.Diagnostics;
using RevivalLauncher.Hosting;

namespace RevivalLauncher;

static class JoinDiagnostics
{
	public static async Task Run(string host, int port, bool website = false, int place = 0)
	{
		var settings = LauncherSettings.Load();
		// Client folders resolve against the current working directory.
		settings.RootFolder = Path.GetFullPath(".");
		var client = ClientProfile.All[1];

		WebsiteConnection? relay = null;
		if (website)
		{
			// Join through the website and use its relayed connection.
			var join = await SiteClient.RequestJoinAsync(settings, host, port, place);
			// Throws OverflowException if the website's user id does not fit in an int.
			settings.UserId = checked((int)join.UserId);
			relay = await WebsiteConnection.OpenAsync(SiteClient.Base(settings),
				join.RelayToken ?? throw new InvalidOperationException("No website connection available"));
		}
		try
		{
		// With a relay its client port is used and the server is never asked directly. Zero means
		// the join was not confirmed.
		int clientPort = relay?.ClientPort
			?? await PlaceQuery.RegisterAsync(host, port, place, settings.UserId);
		if (relay is not null)
		{
			// Redirect to the website's relayed endpoint.
			host = "127.0.0.1"; port = relay.Port;
		}
		if (clientPort == 0)
			throw new InvalidOperationException("Join was not confirmed");

			var script = Revival.Content.LuaScript.Render("2008", "join", new()
			{
				["IP"] = Revival.Content.LuaScript.Host(host),
				["PORT"] = port.ToString(),
				["CLIENTPORT"] = clientPort.ToString(),
				["USERID"] = settings.UserId.ToString(),
				["USERNAME"] = "JoinCheck",
				["APPEARANCE"] = settings.Appearance.ToLua(),
			});
			// Report the join's outcome to the launcher log and, 12s later,
			// whether the local player has a character.
			script = "local function report(s) pcall(function() " +
				// Non-word characters become '_' so the request line stays well-formed.
				"loadfile('http://localhost:53600/launcher/log?msg=' .. string.gsub(tostring(s), '[^%w_]', '_'))() end) end " +
				"report('JOIN_BEGIN') local ok, err = pcall(function() " + script + " end) " +
				"report('JOIN_RESULT_' .. tostring(ok) .. '_' .. tostring(err)) " +
				"delay(0, function() wait(12) report('JOIN_CHARACTER_' .. tostring(game.Players.LocalPlayer.Character ~= nil)) end)";
		// "\37" is Lua's decimal escape for '%', so the pattern still reads %w when the script
		// runs.
		script = script.Replace("%w", "\\37w");

		var previewSettings = new Dictionary<string, string> { ["LEGACYBLOX_PREVIEW"] = "1" };
		using var proc = client.Launch(settings, "http://localhost:53600", script,
			null, ProcessWindowStyle.Hidden, previewSettings, false, true, true, null);
		Console.WriteLine($"join diagnostic pid={proc.Id}");
		try
		{
			// After 22 seconds the client is killed and awaited again, because ExitCode can only
			// be read once the process has exited.
			await proc.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(22)).Token);
		}
		catch (OperationCanceledException)
		{
			proc.Kill();
			await proc.WaitForExitAsync();
		}
		Console.WriteLine($"exit={proc.ExitCode}");
		}
		finally
		{
			// Runs whether the join succeeds or throws, so the relay is always closed once opened.
			if (relay is not null) await relay.DisposeAsync();
		}
	}
}
