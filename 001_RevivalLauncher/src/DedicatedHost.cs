using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;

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

		public static void Run(string path) => throw new NotImplementedException("issue 8");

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
