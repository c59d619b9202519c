using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Revival.Content;

namespace RevivalLauncher
{
	/// <summary>Starts the game for solo play, Studio and joining servers.</summary>
	public static class GameJoin
	{
		/// <summary>
		/// Starts solo play on the given map, or on a baseplate when map is null, and shows it in
		/// the Discord status.
		/// </summary>
		public static Process Solo(LauncherSettings settings, ClientProfile client,
			string? map, long userId, string userName, Appearance appearance)
		{
			string name = map is null ? "Baseplate" : MapLibrary.DisplayName(map);
			// 2007 solo runs its own hidden server.
			if (client.Year is "2007") return Shown(settings, Solo2007(settings, client, map, userId, userName, appearance), name, "Playing solo (" + YearName(client) + ")");
			// The user ID is clamped to 1..int.MaxValue before the cast, so a long ID can't wrap
			// to a negative int.
			string script = LuaScript.Render(client.Year, "solo", new() {
				["USERID"] = LuaScript.Int((int)MathEx.Clamp(userId, 1, int.MaxValue), 1, int.MaxValue),
				["USERNAME"] = LuaScript.UserName(userName),
				["BASEPLATE"] = map is null ? "true" : "false",
				["APPEARANCE"] = appearance.ToLua(),
			});
			Dictionary<string, string> env = settings.PlayEnvironment();
			return Shown(settings, client.Launch(settings, settings.BaseUrl, script,
				map is null ? null : MapLibrary.Prepare(map), ProcessWindowStyle.Normal, env,
				settings.LowLatencyInput, settings.FreeCursor), name, "Playing solo (" + YearName(client) + ")");
		}

		/// <remarks>
		/// 2007 solo is a hidden local server on a free port, joined like any other.
		/// Closing the game ends the server.
		/// </remarks>
		private static Process Solo2007(LauncherSettings settings, ClientProfile client,
			string? map, long userId, string userName, Appearance appearance)
		{
			// The port is freed again before the server binds it, so another program could take it
			// in between.
			int port = FreeUdpPort();
			string script = LuaScript.Render(client.Year, "host", new()
			{
				["PORT"] = LuaScript.Int(port, 1, 65535),
				["MAXPLAYERS"] = "1",
				["BASEPLATE"] = map is null ? "true" : "false",
				["BANNED"] = "{}",
				["SERVICEURL"] = "",
				["JOBID"] = "solo",
				["PUBLICPORT"] = LuaScript.Int(port, 1, 65535),
				["BANJOB"] = "false"
			});
			// The server is launched hidden with WELMEVO_HIDDEN set; the game joins it as an
			// ordinary online server.
			Process server = client.Launch(settings, settings.BaseUrl, script,
				map is null ? null : MapLibrary.Prepare(map), ProcessWindowStyle.Hidden,
				new Dictionary<string, string> { ["WELMEVO_HIDDEN"] = "1" }, false, true, false, null);
			// Wait till it's listening, so the join doesn't race the startup.
			for (int i = 0; i < 120 && !server.HasExited && !UdpPortInUse(port); i++) Thread.Sleep(250);
			// Reaching the timeout with the server still running does not throw; the join goes
			// ahead anyway.
			if (server.HasExited)
				throw new InvalidOperationException("The Play Solo server closed while starting. Try again.");
			Process game;
			try
			{
				// The solo server isn't passed to Shown, so only the joined game drives the
				// Discord status.
				game = Launch(settings, client, "127.0.0.1", port, 0, userId, userName, appearance, false, map is not null ? MapLibrary.DisplayName(map) : null);
			}
			catch
			{
				// The game never went up — don't leave
				// the hidden server behind with no way to reach it.
				ClientProfile.End2007(server);
				throw;
			}
			// When the client closes, the server has nothing left to host.
			try
			{
				game.EnableRaisingEvents = true;
				game.Exited += (_, _) => ClientProfile.End2007(server);
			}
			catch (InvalidOperationException) { ClientProfile.End2007(server); }
			return game;
		}

		/// <summary>Any free UDP port — a bind to port 0 asks the OS for one.</summary>
		internal static int FreeUdpPort()
		{
			// Binding only to loopback keeps the probe off other interfaces.
			using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
		}

		internal static bool UdpPortInUse(int port) =>
			IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()
				.Any(e => e.Port == port);

		/// <summary>
		/// Opens Studio with a new place, or with the given map.
		/// </summary>
		public static Process Studio(LauncherSettings settings, ClientProfile client, string? map)
		{
			Process game = client.Launch(settings, settings.BaseUrl, null,
				map is null ? null : MapLibrary.Prepare(map), ProcessWindowStyle.Normal,
				new Dictionary<string, string>(settings.PlayEnvironment()) { ["WELMEVO_STUDIO"] = "1" },
				settings.LowLatencyInput, true, false, null);
			return Shown(settings, game, "Building in Studio", (map is null ? "A new place" : MapLibrary.DisplayName(map)) + " (" + YearName(client) + ")");
		}

		/// <summary>
		/// Joins the server at host and port as the given user.
		/// </summary>
		public static Process Launch(LauncherSettings settings, ClientProfile client,
			string host, int port, int clientPort, long userId, string userName, Appearance appearance,
			bool websiteRelay = false, string? placeName = null)
		{
			string script = LuaScript.Render(client.Year, "join", new()
			{
				["IP"] = LuaScript.Host(host),
				["PORT"] = LuaScript.Int(port, 1, 65535),
				["USERID"] = LuaScript.Int((int)MathEx.Clamp(userId, 1, int.MaxValue), 1, int.MaxValue),
				["USERNAME"] = LuaScript.UserName(userName),
				["APPEARANCE"] = appearance.ToLua(),
				["CLIENTPORT"] = LuaScript.Int(clientPort, 0, 65535),
			});
			// Through the website's relay the client keeps the port it was given.
			if (websiteRelay)
				script = script.Replace("port = newPort", "port = port");
			Dictionary<string, string> environment = settings.PlayEnvironment();
			// Pass the place name on to the client.
			string? title = GameWindowTitle.Clean(placeName);
			// Only set when the place name is still non-null after cleaning.
			if (title is not null) environment["WELMEVO_PLACE_NAME"] = title;
			Process game = client.Launch(settings, settings.BaseUrl, script, null, ProcessWindowStyle.Normal, environment,
				settings.LowLatencyInput, settings.FreeCursor, false, null);
			// 2007 doesn't title its own window; set the name and icon on it.
			if (client.Year is "2007")
				GameWindowTitle.Watch(game, title, Path.Combine(settings.ClientFolder(client), "revival", "web", "images", "game.ico"));
			return Shown(settings, game, title ?? "In a game", "Playing online (" + YearName(client) + ")");
		}

		/// <summary>Hands the new process to Discord — see <see cref="DiscordPresence"/> — and returns it.</summary>
		private static Process Shown(LauncherSettings settings, Process game, string details, string state)
		{
			DiscordPresence.Track(settings, game, details, state);
			return game;
		}

		/// <summary>2009 has two clients in one folder; say which one ran.</summary>
		private static string YearName(ClientProfile client) => client.Year == "2009M" ? "2009" : client.Year;
	}
}
