/*
 * Starts one of several old client builds and keeps track of the ones it starts. Find picks an
 * enabled year. Launch checks the executable and its patch marker, writes AppSettings.xml, builds
 * the child's environment, then starts the executable and copies its stdout and stderr into a
 * per-process log. A 2007 launch that carries a script goes a different way: a COM object is
 * created from a per-user class registration, any place file is served over loopback HTTP, and the
 * new process is found by comparing the process lists from before and after. That launch's COM
 * objects stay in a static table until the process exits or End2007 releases them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Revival.Content.Patching;

namespace RevivalLauncher
{
	/// <summary>
	/// ExeName defaults to Roblox.exe, so only the years that pass a fifth argument use another
	/// executable.
	/// </summary>
	public sealed record ClientProfile(string Year, string DisplayName, string FolderName, bool Available, string ExeName = "Roblox.exe")
	{
		/// <summary>
		/// Find takes the first match in this order; the 2012 entry has Available false, so Find
		/// never returns it.
		/// </summary>
		public static readonly ClientProfile[] All = new[]
		{
			new ClientProfile("2007", "2007 (v0.3.366)", "2007", true),
			new ClientProfile("2008", "2008 (v0.3.809)", "2008", true),
			new ClientProfile("2009M", "2009M (v0.21.2)", "2009M", true, "RobloxApp.exe"),
			new ClientProfile("2010", "2010L (v0.28.1)", "2010", true, "RobloxApp.exe"),
			new ClientProfile("2011", "2011 (v0.42.0)", "2011", true, "RobloxApp.exe"),
			new ClientProfile("2012", "2012 (planned)", "", false),
		};

		// Keyed per launch, not by process id: Windows reuses a dead process's id.
		private static readonly ConcurrentDictionary<long, (int ProcessId, object COM, object Game)> Active2007ComInstances =
			new ConcurrentDictionary<long, (int, object, object)>();
		/// <summary>
		/// Serialises Launch2007, which rewrites and then restores this process's own environment
		/// variables, so two launches cannot mix their values.
		/// </summary>
		private static readonly object Launch2007EnvironmentLock = new object();
		/// <summary>
		/// Incremented with Interlocked to key Active2007ComInstances, so the first launch gets key
		/// 1 and no two launches share a key.
		/// </summary>
		private static long next2007Launch;

		/// <summary>
		/// Empty or null year gives null. Matching ignores case, so "2009m" finds the 2009M entry.
		/// The 2007 and 2011 entries also need allowBeta, the saved beta flag or a beta release,
		/// and short-circuiting means LauncherSettings.Load runs only for those two entries and
		/// only when allowBeta is false.
		/// </summary>
		public static ClientProfile? Find(string? year, bool allowBeta = false)
		{
			return string.IsNullOrEmpty(year)
				? null
				: All.FirstOrDefault(c => c.Available
					&& ((c.Year is not ("2007" or "2011")) || allowBeta || LauncherSettings.Load().IsBeta || LauncherSettings.IsBetaRelease)
					&& c.Year.Equals(year, StringComparison.OrdinalIgnoreCase));
		}

		public override string ToString() => DisplayName;

		/// <summary>
		/// Example: "RobloxApp.exe" becomes "RobloxAppModern.exe", in the same folder as the normal
		/// executable.
		/// </summary>
		public string ModernExeName => Path.GetFileNameWithoutExtension(ExeName) + "Modern.exe";

		public string ExePath(LauncherSettings settings)
		{
			var clientFolder = settings.ClientFolder(this);
			// The modern build is chosen only when the setting is on, the OS is 64-bit and that
			// file really exists; otherwise ExeName is used.
			return Path.Combine(clientFolder, settings.ModernMemoryMode && Environment.Is64BitOperatingSystem && File.Exists(Path.Combine(clientFolder, ModernExeName)) ? ModernExeName : ExeName);
		}

		/// <summary>
		/// Every year except 2007 needs revival.dll. The marker's patchVersion must be at least
		/// ClientPatcher.PatchVersion. 2010 also needs ReflectionMetadata.xml and an exact
		/// clientBuild string, and 2011 needs its own exact clientBuild.
		/// </summary>
		public bool IsPatched(LauncherSettings settings)
		{
			var folder = settings.ClientFolder(this);
			if (Year != "2007" && !File.Exists(Path.Combine(folder, "revival.dll"))) return false;
			try
			{
				using var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "revival-patch.json")));
				// A missing property throws KeyNotFoundException and a non-numeric one throws
				// InvalidOperationException; the filter below turns both into false, as it does
				// for a missing file or bad JSON.
				if (marker.RootElement.GetProperty("patchVersion").GetInt32() < ClientPatcher.PatchVersion) return false;
				if (Year == "2010") return File.Exists(Path.Combine(folder, "ReflectionMetadata.xml")) && marker.RootElement.TryGetProperty("clientBuild", out var build) && build.GetString() == "2010L-v0.28.1.0";
				if (Year == "2011") return marker.RootElement.TryGetProperty("clientBuild", out var build) && build.GetString() == "2011-v0.42.0.238";
				return true;
			}
			catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException or InvalidOperationException) { return false; }
		}

		/// <summary>
		/// Retries an IOException up to 20 times with 50 ms between tries, about one second in all;
		/// the 21st failure propagates to the caller.
		/// </summary>
		public void SetBaseUrl(LauncherSettings settings, string baseUrl)
		{
			var path = Path.Combine(settings.ClientFolder(this), "AppSettings.xml");
			var contents = "<Settings>\r\n\t<ContentFolder>content</ContentFolder>\r\n\t<BaseUrl>" + baseUrl + "</BaseUrl>\r\n</Settings>\r\n";
			for (var attempt = 0; ; attempt++)
			{
				try
				{
					// A file whose text already matches is left unwritten, so repeated launches
					// with the same URL don't touch it.
					if (File.Exists(path) && File.ReadAllText(path) == contents) break;
					File.WriteAllText(path, contents);
					break;
				}
				catch (IOException) when (attempt < 20) { Thread.Sleep(50); }
			}
		}

		public Process? Launch(LauncherSettings settings, string? baseUrl, string? script, string? placeFile = null, ProcessWindowStyle windowStyle = ProcessWindowStyle.Normal, IDictionary<string, string>? environment = null, bool lowLatency = false, bool freeCursor = true, bool hiddenWorker = false, Action<string>? diagnostic = null)
		{
			// Hidden workers skip the beta gate, so they can run 2007 and 2011 even outside the
			// beta.
			if (Year is "2007" or "2011" && !settings.IsBeta && !hiddenWorker) throw new InvalidOperationException("The " + Year + " client is available only in the beta release.");
			// The caller's dictionary is copied, so the variables added below never change it.
			var environmentVariables = environment == null ? new Dictionary<string, string>() : new Dictionary<string, string>(environment);
			environmentVariables["LEGACYBLOX_SITE"] = OldWindows.SiteForGames(settings.SiteUrl);
			if (settings.SiteToken.Length > 0)
			{
				environmentVariables["LEGACYBLOX_TOKEN"] = settings.SiteToken;
				if (settings.IsBeta) environmentVariables["LEGACYBLOX_BETA_TOKEN"] = settings.SiteToken;
			}
			if (settings.IsBeta) environmentVariables["LEGACYBLOX_BETA"] = "1";
			if (settings.IsBeta && settings.Shaders && !hiddenWorker && !environmentVariables.ContainsKey("LEGACYBLOX_SHADERS")) environmentVariables["LEGACYBLOX_SHADERS"] = "1";
			// From here on environment is the copy and is never null.
			environment = environmentVariables;
			// Hidden workers always take the plain executable, never the modern build that ExePath
			// may choose.
			var exe = hiddenWorker ? Path.Combine(settings.ClientFolder(this), ExeName) : ExePath(settings);
			if (!File.Exists(exe)) throw new FileNotFoundException(ExeName + " not found for the " + Year + " client.", exe);
			if (!IsPatched(settings)) throw new InvalidOperationException("The " + Year + " client isn't patched yet. Run tools\\RevivalPatcher first.");
			if (Year != "2007") OldWindows.UseCompatibleDll(Path.GetDirectoryName(exe));
			Runtimes.Ensure(Path.GetDirectoryName(exe), exe);
			// For 2007 the caller's baseUrl is replaced by the site address with any trailing
			// slash removed.
			if (Year == "2007") baseUrl = OldWindows.SiteForGames(settings.SiteUrl).TrimEnd('/');
			SetBaseUrl(settings, baseUrl);
			// Graphics settings are written only for launches that are neither hidden by
			// preference nor hidden workers.
			if (environment == null || !environment.TryGetValue("LEGACYBLOX_HIDDEN", out var hiddenPreference) || hiddenPreference != "1")
			{
				if (!hiddenWorker)
				{
					GraphicsSettings.Apply(settings, this);
				}
			}
			// UseShellExecute must be false for the stream redirection and for the environment
			// variables copied below to take effect.
			var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false, WindowStyle = windowStyle, RedirectStandardOutput = true, RedirectStandardError = true };
			if (environment != null)
				foreach (var (name, value) in environment) psi.EnvironmentVariables[name] = value;
			if (lowLatency) psi.EnvironmentVariables["LEGACYBLOX_LOW_LATENCY"] = "1";
			if (freeCursor) psi.EnvironmentVariables["LEGACYBLOX_FREE_CURSOR"] = "1";
			// 2007 is registered on every launch. With a script it goes through COM; without one
			// it falls through to a command-line start.
			if (Year == "2007")
			{
				Ensure2007ComRegistered(exe);
				if (script != null) return OldWindows.Track(Launch2007(settings, exe, script, placeFile, windowStyle, environment, hiddenWorker, diagnostic));
			}
			// The place file goes first, then "-script" followed by the script text.
			if (placeFile != null) psi.AddArgument(placeFile);
			if (script != null)
			{
				psi.AddArgument("-script");
				psi.AddArgument(script);
			}
			else if (placeFile == null && Year == "2007")
			{
				// A 2007 launch with neither script nor place opens Crossroads.rbxl when that file
				// is in the client folder.
				var crossroads = Path.Combine(settings.ClientFolder(this), "Crossroads.rbxl");
				if (File.Exists(crossroads)) psi.AddArgument(crossroads);
			}
			// A null from Process.Start becomes an exception, so callers never get a null process
			// from this path.
			var process = OldWindows.Track(Process.Start(psi) ?? throw new InvalidOperationException(ExeName + " did not start."));
			// Hidden and preview instances skip the diagnostic watch.
			if (!hiddenWorker && !psi.EnvironmentVariables.ContainsKey("LEGACYBLOX_HIDDEN") && !psi.EnvironmentVariables.ContainsKey("LEGACYBLOX_PREVIEW"))
			{
				DebugLogs.Watch(settings, process, Year);
			}
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RobloxRevival", "logs");
			Directory.CreateDirectory(dir);
			// One log per process id under the local application-data folder, e.g.
			// client-1234.log.
			var path = Path.Combine(dir, $"client-{process.Id}.log");
			var gate = new object();
			var lines = 0;
			// Output and error events come in on separate threads, so the lock serialises appends.
			// Lines are counted across both streams and dropped after 3000. A null line marks the
			// end of a stream and is skipped, and IOExceptions are ignored so logging cannot throw
			// out of an event handler.
			void Write(string? line)
			{
				if (line == null) return;
				lock (gate)
				{
					if (++lines > 3000) return;
					try { File.AppendAllText(path, line + Environment.NewLine); }
					catch (IOException) { }
				}
			}
			process.OutputDataReceived += (_, e) => Write(e.Data);
			process.ErrorDataReceived += (_, e) => Write(e.Data);
			// Reading starts only after both handlers are attached, so no early line reaches the
			// log without a handler.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			return process;
		}

		/// <summary>
		/// Starts the 2007 game through its COM server instead of a command line and returns the
		/// process found for it.
		/// </summary>
		private Process Launch2007(LauncherSettings settings, string exe, string script, string? placeFile, ProcessWindowStyle windowStyle, IDictionary<string, string>? environment, bool hiddenWorker, Action<string>? diagnostic)
		{
			Ensure2007ComRegistered(exe);
			lock (Launch2007EnvironmentLock)
			{
				// Keeps each variable's earlier value, null when unset, so the finally block can
				// put it back. Setting null removes a variable, so variables that were absent
				// before end up absent again.
				var previousEnvironment = environment?.Keys.ToDictionary(name => name, Environment.GetEnvironmentVariable);
				try
				{
					if (environment != null) foreach (var (name, value) in environment) Environment.SetEnvironmentVariable(name, value);
					HttpListener? placeListener = null;
					string? placeUrl = null;
					// The place is served only when the named file exists; otherwise the script
					// runs without a load line.
					if (!string.IsNullOrEmpty(placeFile) && File.Exists(placeFile))
					{
						var port = GetFreePort();
						placeListener = new HttpListener();
						placeListener.Prefixes.Add($"http://127.0.0.1:{port}/");
						placeListener.Start();
						placeUrl = $"http://127.0.0.1:{port}/place.rbxl";
						// Reads the file once, then answers requests for up to 90 seconds. Only
						// GET or HEAD for /place.rbxl from a loopback address gets the bytes, HEAD
						// gets headers only, and anything else gets 404. Timing out ends quietly,
						// other errors go to diagnostic, and the listener is always stopped.
						_ = Task.Run(async () =>
						{
							try
							{
								var bytes = File.ReadAllBytes(placeFile);
								using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
								while (!cancellation.IsCancellationRequested)
								{
									var context = await placeListener.GetContextAsync().WaitAsync(cancellation.Token);
									diagnostic?.Invoke("2007 place fetch: " + context.Request.HttpMethod + " " + context.Request.RawUrl);
									if (context.Request.Url?.AbsolutePath != "/place.rbxl" || context.Request.RemoteEndPoint?.Address is not { } remote || !IPAddress.IsLoopback(remote))
									{
										context.Response.StatusCode = 404;
									}
									else
									{
										context.Response.ContentType = "application/octet-stream";
										context.Response.ContentLength64 = bytes.Length;
										if (context.Request.HttpMethod != "HEAD")
											await context.Response.OutputStream.WriteAsync(bytes, cancellation.Token);
									}
									context.Response.Close();
								}
							}
							catch (OperationCanceledException)
							{
							}
							catch (Exception exception)
							{
								diagnostic?.Invoke("2007 place fetch failed: " + exception.Message);
							}
							finally
							{
								try { placeListener.Stop(); } catch { }
							}
						});
					}
					// The ids running before COM creation let the loop below tell the new game
					// process apart from copies already open.
					var existingPids = Find2007Processes(exe).Select(p => p.Id).ToHashSet();
					Type comType = Type.GetTypeFromCLSID(new Guid("EEC6B245-01BE-4A51-92BA-2AFDAF97581B"), true)!;
					dynamic revival = Activator.CreateInstance(comType)!;
					var showWindow = !hiddenWorker && windowStyle != ProcessWindowStyle.Hidden;
					// 2 is passed when the window is to be shown, 0 otherwise.
					dynamic createdGame = revival.CreateGame(showWindow ? 2 : 0);
					var launchScript = placeUrl == null ? script : "game:Load('" + placeUrl + "')\r\n" + script;
					try { createdGame.ExecScript(launchScript, ""); }
					catch
					{
						// If the script fails, the place listener is stopped at once so it doesn't
						// wait out its 90 seconds, and the COM objects are released as End2007 does,
						// so the game they started can close. The error is then rethrown.
						try { placeListener?.Stop(); } catch { }
						try { Marshal.FinalReleaseComObject(createdGame); } catch (Exception) { }
						try { Marshal.FinalReleaseComObject(revival); } catch (Exception) { }
						throw;
					}
					Process? process = null;
					// Polls every 50 ms, 20 times (about 1 s) when copies were already running and
					// 300 times (about 15 s) otherwise. It then falls back to the newest matching
					// process, and a StartTime that can't be read counts as DateTime.MinValue, so
					// that process sorts last.
					for (var i = 0; i < (existingPids.Count > 0 ? 20 : 300); i++)
					{
						process = Find2007Processes(exe).FirstOrDefault(p => !existingPids.Contains(p.Id));
						if (process != null) break;
						Thread.Sleep(50);
					}
					process ??= Find2007Processes(exe).OrderByDescending(p => { try { return p.StartTime; } catch { return DateTime.MinValue; } }).FirstOrDefault() ?? throw new InvalidOperationException(Path.GetFileName(exe) + " process was not found after COM launch.");
					var processId = process.Id;
					// The COM objects are kept so that End2007 can release them later; the
					// per-launch key stops a reused process id from overwriting an older entry.
					Active2007ComInstances[Interlocked.Increment(ref next2007Launch)] = (processId, revival, createdGame);
					// Notes are watched only for shown windows without the hidden preference.
					if (showWindow)
					{
						if (environment == null || !environment.ContainsKey("LEGACYBLOX_HIDDEN"))
						{
							DebugLogs.Watch(settings, process, Year);
							_ = Task.Run(() =>
							{
								try { Watch2007(createdGame, processId, process); }
								catch (Exception exception) { DebugLogs.Note(processId, "2007 notes stopped: " + exception.Message); }
							});
						}
					}
					try
					{
						// Exited only removes the table entries and does not release the objects;
						// setup errors here are ignored and the process is still returned.
						process.EnableRaisingEvents = true;
						process.Exited += (_, _) => Forget2007(processId);
					}
					catch { }
					return process;
				}
				finally
				{
					// Runs on success and on throw, so the launcher's environment is always
					// restored.
					if (previousEnvironment != null)
						foreach (var (name, value) in previousEnvironment) Environment.SetEnvironmentVariable(name, value);
				}
			}
			// Searches under the exe's own name and the two fixed names with case-insensitive
			// duplicates removed, then keeps only processes whose main module is the same file.
			// MainModule can throw for a protected or exited process, and such processes are
			// skipped.
			IEnumerable<Process> Find2007Processes(string targetExe)
			{
				var targetFullName = Path.GetFullPath(targetExe);
				foreach (var name in new[] { Path.GetFileNameWithoutExtension(targetExe), "Roblox", "RobloxModern" }.Distinct(StringComparer.OrdinalIgnoreCase))
				{
					foreach (var process in Process.GetProcessesByName(name))
					{
						string? fileName = null;
						try { fileName = process.MainModule?.FileName; }
						catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException) { }
						if (fileName != null && SameFile(fileName, targetFullName)) yield return process;
					}
				}
			}
		}

		/// <summary>
		/// Polls every 2 s, up to 300 times (about 10 minutes), while the process lives. The reply
		/// may be an array whose first element is the text. Only lines past the count already noted
		/// are added: a first reply of 2 lines notes both, and a later reply of 3 notes only the
		/// third.
		/// </summary>
		private static void Watch2007(dynamic game, int processId, Process process)
		{
			var lines = 0;
			DebugLogs.Note(processId, $"2007 game started, {Environment.OSVersion}");
			for (var polls = 0; polls < 300 && !process.HasExited; polls++)
			{
				Thread.Sleep(2000);
				try
				{
					object result = game.ExecScript("return _G.LegacyBLOXJoinLog or ''", "", "", "", "");
					var reply = result is object[] parts && parts.Length > 0
						? parts[0]?.ToString() ?? ""
						: result?.ToString() ?? "";
					var seen = reply.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
					for (; lines < seen.Length; lines++)
						DebugLogs.Note(processId, "join: " + seen[lines]);
				}
				catch (Exception exception)
				{
					// The corpse has nothing more to report.
					if (!process.HasExited)
						DebugLogs.Note(processId, "couldn't read the 2007 game's notes: " + exception.Message);
					// One failed read ends the watch for good.
					break;
				}
			}
		}

		/// <summary>
		/// Releases every COM object tracked for this process id, then gives the process 3 s to
		/// exit before killing it. Errors from a process that is already gone are swallowed.
		/// </summary>
		public static void End2007(Process game)
		{
			try
			{
				foreach (var tracked in Forget2007(game.Id))
				{
					try { Marshal.FinalReleaseComObject(tracked.Game); } catch (Exception) { }
					try { Marshal.FinalReleaseComObject(tracked.COM); } catch (Exception) { }
				}
				if (!game.WaitForExit(3000)) game.Kill();
			}
			catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
		}

		/// <summary>
		/// Iterating a ConcurrentDictionary while removing from it is allowed. TryRemove hands each
		/// entry to one caller only, so the Exited handler and End2007 never both get the same
		/// objects.
		/// </summary>
		private static List<(int ProcessId, object COM, object Game)> Forget2007(int pid)
		{
			var removed = new List<(int, object, object)>();
			foreach (var active in Active2007ComInstances)
			{
				if (active.Value.ProcessId == pid && Active2007ComInstances.TryRemove(active.Key, out var entry))
					removed.Add(entry);
			}
			return removed;
		}

		/// <summary>
		/// Equal full paths, compared ignoring case, match at once. Otherwise two paths match when
		/// both open and give the same volume serial and file index, which also catches hard links
		/// and different path spellings. Two unreadable files never match, because of the null
		/// check.
		/// </summary>
		private static bool SameFile(string a, string b)
		{
			if (string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase)) return true;
			var first = FileId(a);
			return first != null && first == FileId(b);
		}

		private static string? FileId(string path)
		{
			// Access 0 only queries metadata, share 7 allows read, write and delete by others, and
			// disposition 3 is OPEN_EXISTING, so no file is created.
			using var file = CreateFile(path, 0, 7, IntPtr.Zero, 3, 0, IntPtr.Zero);
			return !file.IsInvalid && GetFileInformationByHandle(file, out var info) ? $"{info.VolumeSerialNumber:x}:{info.FileIndexHigh:x}:{info.FileIndexLow:x}" : null;
		}

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

		[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);

		/// <summary>
		/// Field order and types follow BY_HANDLE_FILE_INFORMATION so the out parameter marshals
		/// correctly.
		/// </summary>
		private struct FileInformation
		{
			public uint Attributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME Created;
			public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
			public System.Runtime.InteropServices.ComTypes.FILETIME Written;
			public uint VolumeSerialNumber;
			public uint SizeHigh;
			public uint SizeLow;
			public uint Links;
			public uint FileIndexHigh;
			public uint FileIndexLow;
		}

		/// <summary>
		/// Points the class's LocalServer32 at the quoted exe path (quotes keep paths with spaces
		/// whole) and maps the Roblox.App ProgID to the class, all under the current user's hive.
		/// Any registry failure is ignored.
		/// </summary>
		private static void Ensure2007ComRegistered(string exePath)
		{
			try
			{
				using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\CLSID\{EEC6B245-01BE-4A51-92BA-2AFDAF97581B}\LocalServer32");
				key?.SetValue("", "\"" + exePath + "\"");
				using var progIdKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Roblox.App\CLSID");
				progIdKey?.SetValue("", "{EEC6B245-01BE-4A51-92BA-2AFDAF97581B}");
			}
			catch { }
		}

		/// <summary>
		/// A render job's picture: the place when the job names one (from the copy the published-places
		/// sync keeps), else the outfit worn over this year's look. Throws when no picture came.
		/// </summary>
		public async Task<System.Drawing.Bitmap> Render(LauncherSettings settings, SiteClient.Outfit outfit, long placeId, string revision)
		{
			// A placeId below 1 means an avatar render, made from this year's appearance dressed
			// in the outfit.
			if (placeId < 1)
				return await AvatarRenderer.RenderAsync(settings, this, SiteClient.Dress(settings.AppearanceFor(Year), outfit), true)
					?? throw new InvalidOperationException("render failed");
			var output = Path.Combine(Path.GetTempPath(), "legacyblox-render-" + Guid.NewGuid().ToString("N") + ".png");
			try
			{
				// The published copy lives in "placeId-revision", e.g. placeId 42 and revision "3"
				// give "42-3".
				if (!await PlaceRenderer.RenderAsync(Path.Combine(settings.MapsFolder, "published", placeId + "-" + revision), output, Year, settings))
					throw new InvalidOperationException("render failed");
				// A copy, so the file can go.
				using (var saved = new System.Drawing.Bitmap(output)) return new System.Drawing.Bitmap(saved);
			}
			finally { File.Delete(output); }
		}

		/// <summary>
		/// An item's picture, from the 2008 client's catalogue whatever the job's client. A first try
		/// that had to fetch the item from the website leaves its picture in the cache for the second.
		/// </summary>
		public async Task<System.Drawing.Bitmap> Thumbnail(LauncherSettings settings, string kind, string name, string client)
		{
			// The second call runs only when the first returns null; a second null throws
			// FileNotFoundException.
			return await CatalogItemRenderer.RenderAsync(settings, kind, name) ?? await CatalogItemRenderer.RenderAsync(settings, kind, name)
				?? throw new FileNotFoundException("There is no picture of " + kind + " " + name + ".");
		}

		/// <summary>
		/// Binding port 0 on loopback lets the OS choose a free port, which is read and then
		/// released for HttpListener to use.
		/// </summary>
		private static int GetFreePort()
		{
			var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
