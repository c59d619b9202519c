using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Revival.Content;
using Timer = System.Threading.Timer;

namespace RevivalLauncher.Hosting
{
    /// <summary>
    /// Hosts places on this machine: each place runs in its own hidden game server (a job), and one
    /// Relay on the public port hands every registered player to the job for its place, or to the
    /// ban job.
    /// </summary>
    public sealed class GameService : IDisposable
    {
        /// <param name="Port">The public port players register with.</param>
        public sealed record Options(ClientProfile Client, LauncherSettings Settings, int Port, int MaxPlayers, IEnumerable<long> BannedIds)
        {
            /// <summary>Start a job when its first player arrives and close it once they've all gone.</summary>
            public bool OnDemand { get; init; }
            /// <summary>The relay ports of other years' services, for players on another client.</summary>
            public IDictionary<string, int>? OtherYears { get; init; }
            /// <summary>While set, the website lists this server under this name.</summary>
            public string? SiteName { get; init; }
        }

        /// <summary>One hidden game server.</summary>
        public sealed class Job
        {
            internal Job(string id, string name, bool isBanJob, int port)
            {
                Id = id; Name = name; IsBanJob = isBanJob; Port = port;
            }
            public string Id { get; }
            public string Name { get; }
            public bool IsBanJob { get; }
            public bool Running => Process is { HasExited: false };
            internal int Port { get; }
            internal Process? Process { get; set; }
            internal Task<bool> Ready { get; set; } = Task.FromResult(false);
            // When the job last had a player, or finished starting.
            internal DateTime LastUsed { get; set; } = DateTime.UtcNow;
            // Lua from Execute, handed to the job when its host script polls SERVICEURL.
            internal ConcurrentQueue<string> Scripts { get; } = new ConcurrentQueue<string>();
        }

        sealed class Place
        {
            public Place(string name, string? map) { Name = name; Map = map; }
            public string Name { get; }
            public string? Map { get; set; }
            public Job? Job { get; set; }
        }

        // How long an on-demand job stays up without players.
        static readonly TimeSpan IdleClose = TimeSpan.FromSeconds(30);

        readonly Options options;
        // Also the lock for every place and job.
        readonly List<Place> places = new List<Place>();
        readonly Place banPlace = new Place("Ban", null);
        readonly Relay relay;
        readonly WarmAvatarRenderer.WarmHttpServer service;
        Timer? closeIdle, heartbeat;
        int jobCount;
        bool stopped;

        public event Action<string>? Log;

        public GameService(Options options)
        {
            this.options = options;
            service = new WarmAvatarRenderer.WarmHttpServer(Serve);
            relay = new Relay(options.Port, RelayPlaces,
                () => banPlace.Job is { Running: true } ban ? ban.Port : 0,
                id => options.BannedIds.Contains(id), line => Log?.Invoke(line),
                options.Client.Year, Prepare, options.OtherYears);
        }

        /// <summary>
        /// Adds the places, a null one being a baseplate; players register with a place's position.
        /// Unless on demand, their jobs start now.
        /// </summary>
        public void Host(List<string?> maps)
        {
            foreach (string? map in maps)
            {
                Place place = Add(map is null ? "Baseplate" : MapLibrary.DisplayName(map), map);
                if (!options.OnDemand) Start(place);
            }
            if (options.OnDemand) closeIdle ??= new Timer(_ => CloseIdleJobs(), null, 5000, 5000);
            if (options.SiteName != null) heartbeat ??= new Timer(_ => Heartbeat(), null, 0, 30000);
        }

        public List<Job> GetAllJobs()
        {
            lock (places)
                return places.Append(banPlace).Select(p => p.Job).OfType<Job>().ToList();
        }

        /// <summary>Starts a job now: a new place for the map, or the ban job.</summary>
        public Job OpenJob(string? place, bool ban = false) =>
            Start(ban ? banPlace : Add(place is null ? "Baseplate" : MapLibrary.DisplayName(place), place));

        /// <summary>Runs Lua in the job the next time its host script asks.</summary>
        public void Execute(string jobId, string lua) =>
            GetAllJobs().FirstOrDefault(j => j.Id == jobId)?.Scripts.Enqueue(lua);

        /// <summary>Hosts the file under the name, replacing a place of that name with another file.</summary>
        public void Offer(string name, string file)
        {
            Place? place;
            Job? old = null;
            lock (places)
            {
                place = places.FirstOrDefault(p => p.Name == name);
                if (place?.Map == file) return;
                if (place == null) place = Add(name, file);
                else { place.Map = file; old = place.Job; place.Job = null; }
            }
            Close(old);
            if (!options.OnDemand) Start(place);
        }

        /// <summary>Withdraws the published places not among those to keep.</summary>
        public void WithdrawMissingPublished(ISet<string> keep)
        {
            List<Place> gone;
            lock (places)
            {
                gone = places.Where(p => p.Name.StartsWith("Published - ") && !keep.Contains(p.Name)).ToList();
                places.RemoveAll(gone.Contains);
            }
            foreach (Place place in gone)
            {
                Close(place.Job);
                Log?.Invoke(place.Name + " was withdrawn");
            }
        }

        Place Add(string name, string? map)
        {
            Place place = new Place(name, map);
            lock (places) places.Add(place);
            return place;
        }

        IList<(string Name, int Port)> RelayPlaces()
        {
            lock (places) return places.Select(p => (p.Name, p.Job?.Port ?? 0)).ToList();
        }

        // The relay asks for the job of a place index, or -1 for the ban job, before answering a
        // player; a job already up or starting is shared.
        Task<bool> Prepare(int index)
        {
            lock (places)
                return index < 0 ? Start(banPlace).Ready
                     : index < places.Count ? Start(places[index]).Ready
                     : Task.FromResult(false);
        }

        Job Start(Place place)
        {
            lock (places)
            {
                // A job that has ended or failed to start is replaced.
                if (place.Job != null && (!place.Job.Ready.IsCompleted || place.Job.Running)) return place.Job;
                Job job = new Job((++jobCount).ToString(), place.Name, place == banPlace, GameJoin.FreeUdpPort());
                place.Job = job;
                job.Ready = Task.Run(() => StartAsync(job, place.Map));
                return job;
            }
        }

        /// <summary>Starts the job's hidden server, as 2007 solo does, and waits till it listens.</summary>
        async Task<bool> StartAsync(Job job, string? map)
        {
            try
            {
                string script = LuaScript.Render(options.Client.Year, "host", new()
                {
                    ["PORT"] = LuaScript.Int(job.Port, 1, 65535),
                    ["MAXPLAYERS"] = LuaScript.Int(options.MaxPlayers, 1, int.MaxValue),
                    ["BASEPLATE"] = map is null ? "true" : "false",
                    ["BANNED"] = "{" + string.Join(",", options.BannedIds) + "}",
                    ["SERVICEURL"] = $"http://127.0.0.1:{service.Port}/",
                    ["JOBID"] = job.Id,
                    ["PUBLICPORT"] = LuaScript.Int(options.Port, 1, 65535),
                    ["BANJOB"] = job.IsBanJob ? "true" : "false"
                });
                job.Process = options.Client.Launch(options.Settings, options.Settings.BaseUrl, script,
                    map is null ? null : MapLibrary.Prepare(map), ProcessWindowStyle.Hidden,
                    new Dictionary<string, string> { ["WELMEVO_HIDDEN"] = "1", ["WELMEVO_FPS"] = options.Settings.ServerFps.ToString() },
                    false, true, true, null)!;
            }
            catch (Exception exception)
            {
                Log?.Invoke($"{job.Name} could not start: {exception.Message}");
                return false;
            }
            // A job that was still starting when the service stopped isn't left behind.
            if (stopped) Close(job);
            for (int i = 0; i < 120 && job.Running && !GameJoin.UdpPortInUse(job.Port); i++) await Task.Delay(250);
            if (!job.Running)
            {
                Log?.Invoke($"{job.Name} closed while starting");
                return false;
            }
            job.LastUsed = DateTime.UtcNow;
            Log?.Invoke($"{job.Name} is up on port {job.Port} (job {job.Id}, pid {job.Process.Id})");
            return true;
        }

        void Close(Job? job)
        {
            if (job?.Process is not { } process) return;
            if (options.Client.Year == "2007") ClientProfile.End2007(process);
            else try { process.Kill(); } catch (InvalidOperationException) { }
        }

        void CloseIdleJobs()
        {
            List<Job> idle = new List<Job>();
            lock (places)
                foreach (Place place in places.Append(banPlace))
                {
                    if (place.Job is not { Ready.IsCompleted: true } job) continue;
                    if (job.Running && relay.PlayersOn(job.Port) > 0) job.LastUsed = DateTime.UtcNow;
                    else if (DateTime.UtcNow - job.LastUsed > IdleClose) { idle.Add(job); place.Job = null; }
                }
            foreach (Job job in idle)
            {
                Close(job);
                Log?.Invoke(job.Name + " closed: its players have gone");
            }
        }

        void Heartbeat()
        {
            List<string> names;
            lock (places) names = places.Select(p => p.Name).ToList();
            SiteClient.HeartbeatAsync(options.Settings, options.SiteName!, options.Client.Year, options.Settings.PublicAddress,
                    options.Port, names, relay.Players, options.MaxPlayers)
                .ContinueWith(t => Log?.Invoke("The website didn't list the server: " + t.Exception!.InnerException!.Message),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// The host script loads SERVICEURL?job=JOBID now and then and runs the Lua chunk it gets:
        /// the next script Execute queued for that job. A player's ":ban" chat adds by= and ban= with the
        /// job-side ports of the speaker and of the named player, who goes to the ban job if the speaker
        /// plays on this machine.
        /// </summary>
        string Serve(string path)
        {
            string[] query = path.Split(new[] { "job=", "&by=", "&ban=" }, StringSplitOptions.None);
            Job? job = GetAllJobs().FirstOrDefault(j => j.Id == (query.Length > 1 ? query[1] : ""));
            if (query.Length == 4 && int.TryParse(query[2], out int by) && int.TryParse(query[3], out int named)
                && relay.IsLocal(by) && relay.RouteToBan(named))
                Log?.Invoke($"A player on this machine sent the player on job-side port {named} to the ban job");
            return job != null && job.Scripts.TryDequeue(out string? lua) ? lua : "return nil";
        }

        public void Dispose()
        {
            stopped = true;
            closeIdle?.Dispose();
            heartbeat?.Dispose();
            relay.Dispose();
            service.Dispose();
            foreach (Job job in GetAllJobs()) Close(job);
            if (options.SiteName == null) return;
            try { SiteClient.StopAsync(options.Settings, options.Port).Wait(5000); }
            catch (AggregateException exception) { Log?.Invoke("The website still lists the server: " + exception.InnerException!.Message); }
        }
    }
}
