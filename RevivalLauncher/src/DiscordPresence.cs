using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace RevivalLauncher
{
	/// <summary>
	/// Shows what someone is doing in Discord — which place, how long they've been in it — while
	/// they play. Talks to the Discord client itself over its local pipe, so there is no Discord
	/// library to bundle and nothing to install: if Discord isn't running, this silently does nothing.
	/// </summary>
	public static class DiscordPresence
	{
		/// <summary>The one ID every play here is attributed to. Empty leaves this off.</summary>
		public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
		/// <summary>The large picture on the status.</summary>
		private const string Logo = "https://play.example/__retry/icon.png";

		/// <summary>
		/// Guards generation; each Track takes a new number, and a watcher whose number is no
		/// longer current stops without clearing the status.
		/// </summary>
		private static readonly object gate = new object();
		private static int generation;

		/// <summary>
		/// Turns the status on for one play, timed from now, and clears it the moment that
		/// process exits.
		/// </summary>
		public static void Track(LauncherSettings settings, Process game, string details, string state)
		{
			// Both the user's setting and a non-empty application ID are needed; either one off
			// means no pipe is ever opened.
			if (!settings.DiscordStatus || ApplicationId.Length == 0)
				return;
			int mine;
			lock (gate) mine = ++generation;
			// Seconds since the Unix epoch, the form the timestamps start field is sent in.
			long started = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

			// The pipe work and the wait for exit block, so they run on a background thread that
			// won't keep the launcher alive.
			var thread = new Thread(() =>
			{
				// Pipe and process failures only end the status; nothing reaches the caller.
				try { Run(game, mine, details, state, started); }
				catch (Exception e) when (e is IOException or TimeoutException or InvalidOperationException or UnauthorizedAccessException) { }
			})
			{
				IsBackground = true,
				Name = "Discord status",
			};
			thread.Start();
		}

		private static void Run(Process game, int mine, string details, string state, long started)
		{
			using NamedPipeClientStream? pipe = Connect();
			if (pipe is null)
				return;
			// Opcode 0 is the handshake; its reply has to be read before the first command.
			Send(pipe, 0, new Dictionary<string, object> { ["v"] = 1, ["client_id"] = ApplicationId });
			Receive(pipe);
			SetActivity(pipe, new Dictionary<string, object>
			{
				["details"] = Trim(details),
				["state"] = Trim(state),
				["timestamps"] = new Dictionary<string, object> { ["start"] = started },
				["assets"] = new Dictionary<string, object> { ["large_image"] = Logo, ["large_text"] = "TalriVia" },
				["buttons"] = new object[]
				{
					new Dictionary<string, object> { ["label"] = "Play TalriVia", ["url"] = "https://play.example/" },
				},
			});

			// Polls once a second rather than waiting outright, so a newer play can take over
			// within about a second.
			bool exited;
			do
			{
				try { exited = game.WaitForExit(1000); }
				catch (InvalidOperationException) { exited = true; }
				// A newer Track owns the status now; returning here leaves that status in place
				// instead of clearing it.
				lock (gate) { if (generation != mine) return; }
			} while (!exited);
			// A null activity clears the status.
			SetActivity(pipe, null);
		}

		/// <summary>
		/// Cuts to at most 120 characters; shorter text passes unchanged.
		/// </summary>
		private static string Trim(string text) => text.Length <= 120 ? text : text.Substring(0, 120);

		private static NamedPipeClientStream Connect()
		{
			// Tries discord-ipc-0 through discord-ipc-9, 300 ms each, and keeps the first that
			// connects.
			for (int i = 0; i < 10; i++)
			{
				var pipe = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut);
				try { pipe.Connect(300); return pipe; }
				catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { pipe.Dispose(); }
			}
			// Null when no pipe answered; Run then quits silently.
			return null;
		}

		private static void SetActivity(NamedPipeClientStream pipe, Dictionary<string, object>? activity)
		{
			int pid = Process.GetCurrentProcess().Id;
			Send(pipe, 1, new Dictionary<string, object>
			{
				["cmd"] = "SET_ACTIVITY",
				["args"] = new Dictionary<string, object> { ["pid"] = pid, ["activity"] = activity },
				["nonce"] = Guid.NewGuid().ToString(),
			});
			// The reply isn't needed, but it must be drained or the next write can fail.
			Receive(pipe);
		}

		private static void Send(Stream pipe, int opcode, object payload)
		{
			byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
			// Each frame is an 8-byte header, the opcode then the body length, both as
			// little-endian ints on this platform, followed by the UTF-8 JSON body.
			byte[] frame = new byte[8 + body.Length];
			BitConverter.GetBytes(opcode).CopyTo(frame, 0);
			BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
			body.CopyTo(frame, 8);
			pipe.Write(frame, 0, frame.Length);
			pipe.Flush();
		}

		private static void Receive(Stream pipe)
		{
			byte[] header = new byte[8];
			ReadExactly(pipe, header);
			int length = BitConverter.ToInt32(header, 4);
			// A length outside 0..1,000,000 is taken as a broken stream, not as a buffer size to
			// allocate.
			if (length is < 0 or > 1_000_000)
				throw new IOException("Unexpected Discord reply.");
			// The body is read only to consume it; its content is discarded.
			ReadExactly(pipe, new byte[length]);
		}

		private static void ReadExactly(Stream pipe, byte[] buffer)
		{
			int done = 0;
			while (done < buffer.Length)
			{
				int read = pipe.Read(buffer, done, buffer.Length - done);
				// A zero read means the other end closed before the whole frame came in.
				if (read <= 0)
					throw new IOException("Discord closed the connection.");
				done += read;
			}
		}
	}
}
