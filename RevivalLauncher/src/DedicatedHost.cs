using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using RevivalLauncher.Hosting;

namespace RevivalLauncher
{
	/// <summary>
	/// Holds the headless host's stored settings and news-feed records, plus the free-memory check
	/// used before running two renderers.
	/// </summary>
	public static class DedicatedHost
	{
		[DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
		private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

		/// <summary>Two renderers need at least 6 GB of free physical memory.</summary>
		private static bool EnoughMemoryForTwoRenderers()
		{
			try
			{
				// The Length field must be set to the struct size before the call, or
				// GlobalMemoryStatusEx fails.
				var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
				// 6UL keeps the product in 64 bits: 6 × 1024³ = 6,442,450,944 bytes, which would
				// overflow an int.
				return GlobalMemoryStatusEx(ref status) && status.AvailablePhysical >= 6UL * 1024 * 1024 * 1024;
			}
			catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException)
			{
				// Where the call can't be made at all, two renderers are treated as not fitting.
				return false;
			}
		}

		/// <summary>
		/// One shared options instance, so every write of these records comes out indented the same
		/// way.
		/// </summary>
		private static readonly JsonSerializerOptions Json
			= new JsonSerializerOptions { WriteIndented = true };

		/// <summary>Announcements the website has posted for the places this host runs.</summary>
		public sealed class GameEventFeed
		{
			public long Latest { get; set; }
			public List<GameAnnouncement> Messages { get; set; } = new List<GameAnnouncement>();
			public List<long> TreePlaces { get; set; } = new List<long>();
		}

		public sealed class GameAnnouncement
		{
			public long Id { get; set; }
			public string Text { get; set; } = "";
		}

		/// <summary>
		/// Hosts the config's places until Ctrl+C: a GameService for its client and one for each other
		/// year, the website's published places and event feed, browser play and render workers. The
		/// log goes to the console.
		/// </summary>
		public static void Run(string path)
		{
			var config = Load(path);
			var settings = LauncherSettings.Load();
			settings.RootFolder = config.Root;
			settings.SiteUrl = config.SiteUrl;
			// The host key signs the heartbeats in, as a player's token would.
			settings.SiteToken = config.HostKey;
			settings.PublicAddress = config.PublicHost;
			settings.ServerFpsSetting = config.Fps;
			Action<string> log = Console.WriteLine;

			var maps = new List<string>(config.Places);
			var bundled = Path.Combine(settings.MapsFolder, config.Client);
			if (config.IncludeBundledMaps && Directory.Exists(bundled))
				maps.AddRange(Directory.EnumerateFiles(bundled).Where(MapLibrary.IsMap).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));

			var years = new[] { config.Client }.Concat(config.OtherYears.Keys).ToList();
			var ports = new Dictionary<string, int>(config.OtherYears) { [config.Client] = config.Port };
			var services = new List<GameService>();
			using var stop = new ManualResetEventSlim();
			Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
			try
			{
				// Every year hosts the same places: a relay passes a player of another year on with
				// the place index they asked for.
				foreach (var year in years)
				{
					var client = ClientProfile.Find(year, true) ?? throw new ArgumentException("Unknown client " + year);
					var service = new GameService(new GameService.Options(client, settings, ports[year], config.MaxPlayers, config.BannedIds)
					{
						OtherYears = ports.Where(p => p.Key != year).ToDictionary(p => p.Key, p => p.Value),
						SiteName = config.Name
					});
					services.Add(service);
					service.Log += line => log(year + ": " + line);
					service.Host(maps);
				}
				using var browser = config.BrowserPlay?.Start(settings, config.HostKey, log);
				var renderers = Math.Min(config.RenderWorkers, EnoughMemoryForTwoRenderers() ? 2 : 1);
				for (var i = 0; i < renderers; i++)
					_ = SiteRenderWorker.Run(config, settings, ClientProfile.Find(config.Client, true)!, log);

				using var http = new HttpClient();
				http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.HostKey);
				var feedPath = Path.ChangeExtension(path, ".events.json");
				var feed = File.Exists(feedPath) ? JsonSerializer.Deserialize<GameEventFeed>(File.ReadAllText(feedPath), Json)! : new GameEventFeed();
				var trees = new HashSet<GameService.Job>();
				log($"{config.Name} is hosting {maps.Count} places for {string.Join(", ", years)}. Ctrl+C stops it.");
				// The event feed is read every 10 seconds, the published places every 30.
				for (var round = 0; !stop.Wait(round == 0 ? 0 : 10000); round++)
				{
					if (round % 3 == 0)
						try { PublishedPlaces.Sync(http, config.SiteUrl, config.Client, settings, services[0]).GetAwaiter().GetResult(); }
						catch (Exception error) { log("Published places sync failed: " + error.Message); }
					try { feed = PollEvents(http, config.SiteUrl, feed, feedPath, services, trees, log); }
					catch (Exception error) { log("Event feed failed: " + error.Message); }
				}
			}
			finally
			{
				// Each service tells the website it has stopped.
				foreach (var service in services) service.Dispose();
			}
		}

		/// <summary>The config at the path; a missing file, or a key it leaves out, gets the defaults below.</summary>
		internal static Config Load(string path) =>
			File.Exists(path) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(path), Json)! : new Config();

		/// <summary>
		/// Runs the website's new announcements in every running job, and grows a tree in the jobs of
		/// the tree places (taking it away once their place leaves the list). The feed read is stored
		/// at feedPath and returned.
		/// </summary>
		static GameEventFeed PollEvents(HttpClient http, string site, GameEventFeed feed, string feedPath,
			List<GameService> services, HashSet<GameService.Job> trees, Action<string> log)
		{
			var fresh = http.GetFromJsonAsync<GameEventFeed>(site + "/api/host/events?after=" + feed.Latest).GetAwaiter().GetResult()!;
			var jobs = services.SelectMany(s => s.GetAllJobs().Where(j => j.Running).Select(j => (Service: s, Job: j))).ToList();
			foreach (var message in fresh.Messages.Where(m => m.Id > feed.Latest))
			{
				string lua;
				try { lua = GameEvents.Announcement(message.Text); }
				catch (ArgumentOutOfRangeException) { log($"Announcement {message.Id} is empty or too long."); continue; }
				foreach (var (service, job) in jobs) service.Execute(job.Id, lua);
				log($"Announced to {jobs.Count} jobs: {message.Text}");
			}
			trees.RemoveWhere(job => !job.Running);
			foreach (var (service, job) in jobs)
			{
				var tree = fresh.TreePlaces.Any(id => job.Name == "Published - " + id);
				if (tree && trees.Add(job)) service.Execute(job.Id, GameEvents.SpawnTree);
				else if (!tree && trees.Remove(job)) service.Execute(job.Id, GameEvents.RemoveTree);
			}
			File.WriteAllText(feedPath, JsonSerializer.Serialize(fresh, Json));
			return fresh;
		}

		/// <summary>The host's setup, as stored in its JSON file.</summary>
		public sealed class Config
		{
			public int RelayPort { get; set; }
			public int RenderWorkers { get; set; }
			public BrowserPlayConfig BrowserPlay { get; set; }
			/// <summary>
			/// Defaults here are what a JSON file that leaves the key out gets on load.
			/// </summary>
			public string Name { get; set; } = "TalriVia";
			public string Client { get; set; } = "2008";
			public int Port { get; set; } = 53640;
			public Dictionary<string, int> OtherYears { get; set; } = new Dictionary<string, int>();
			public int MaxPlayers { get; set; } = 20;
			public int Fps { get; set; } = 60;
			public List<string> Places { get; set; } = new List<string>();
			public bool IncludeBundledMaps { get; set; } = true;
			public string Root { get; set; } = "";
			public string SiteUrl { get; set; } = "http://localhost";
			public string HostKey { get; set; } = "";
			public string PublicHost { get; set; } = "";
			public List<long> BannedIds { get; set; } = new List<long>();
		}

		public sealed class BrowserPlayConfig
		{
			public int Port { get; set; } = 53650;
			public int MaxPlayers { get; set; } = 4;
			public int MaxGuests { get; set; } = 4;
			public string Ffmpeg { get; set; } = "C:\\WelmeVo\\ffmpeg\\ffmpeg.exe";

			/// <summary>Browser play as this section sets it up; the website's hellos must carry the host key.</summary>
			internal Hosting.BrowserPlay Start(LauncherSettings settings, string hostKey, Action<string> log) =>
				new Hosting.BrowserPlay(new Hosting.BrowserPlay.Options(settings, Port, MaxPlayers, hostKey, Ffmpeg, log, MaxGuests));
		}

		/// <summary>
		/// Field order and widths follow the native structure the call fills in; reordering or
		/// resizing any field breaks the marshalling.
		/// </summary>
		private struct MemoryStatus
		{
			public uint Length;
			public uint Load;
			public ulong TotalPhysical;
			public ulong AvailablePhysical;
			public ulong TotalPageFile;
			public ulong AvailablePageFile;
			public ulong TotalVirtual;
			public ulong AvailableVirtual;
			public ulong AvailableExtendedVirtual;
		}
	}
}
