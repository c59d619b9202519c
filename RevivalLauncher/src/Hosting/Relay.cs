using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    /// <summary>
    /// Public UDP front door: players register here with the place they want to
    /// join, and each player's traffic is then bridged to the local game server
    /// for that place, to the ban server, or to another year's server.
    /// </summary>
    sealed class Relay : IDisposable
    {
        public const string Magic = "LBX1 ";
        /// <summary>
        /// Caps on remembered registrations and on open sessions, each with its own socket and
        /// thread.
        /// </summary>
        const int MaxRegistrations = 1024, MaxSessions = 256;
        public const int MaxListReply = 480;

        /// <summary>
        /// Sessions silent longer than this are closed by CleanupLoop, unless their registration is
        /// still young.
        /// </summary>
        static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
        // How long a registration is kept for a game that has not spoken since.
        static readonly TimeSpan RegistrationTimeout = TimeSpan.FromMinutes(5);

        readonly UdpClient pub;
        readonly Func<IList<(string Name, int Port)>> places;
        readonly Func<int> banPort;
        readonly Func<long, bool> isBanned;
        readonly Func<int, Task<bool>> prepare;
        readonly string serverClient;
        readonly Action<string> log;

        /// <summary>
        /// Checks the proof sent with a JOIN: the player id, the member id and
        /// the token that came with them.
        /// </summary>
        public Func<long, long, string, bool> VerifyJoin { get; set; }

        readonly IDictionary<string, int> otherYears;
        readonly ConcurrentDictionary<IPEndPoint, Session> sessions =
            new ConcurrentDictionary<IPEndPoint, Session>();
        // Where each player asked to join, remembered until the player's game
        // connects and a session can be opened for it.
        readonly ConcurrentDictionary<IPEndPoint, Target> chosen =
            new ConcurrentDictionary<IPEndPoint, Target>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        record struct Target(int Place, bool Ban, DateTime RegisteredAt,
                             bool Remote = false, int YearPort = 0, long UserId = 0,
                             bool Verified = false);

        public Relay(int publicPort,
                     Func<IList<(string Name, int Port)>> places, Func<int> banPort,
                     Func<long, bool> isBanned, Action<string> log,
                     string serverClient = "2008",
                     Func<int, Task<bool>> prepare = null,
                     IDictionary<string, int> otherYears = null,
                     bool loopbackOnly = false)
        {
            this.otherYears = otherYears ?? new Dictionary<string, int>();
            this.prepare = prepare ?? (_ => Task.FromResult(true));
            this.serverClient = serverClient;
            this.places = places; this.banPort = banPort; this.isBanned = isBanned;
            this.log = log;

            pub = SocketHandles.NotInherited(new UdpClient(new IPEndPoint(
                loopbackOnly ? IPAddress.Loopback : IPAddress.Any, publicPort)));
            IgnoreConnectionResets(pub.Client);

            new Thread(ReceiveLoop) { IsBackground = true, Name = "Relay " + publicPort }.Start();
            Task.Run(CleanupLoop);
        }

        /// <summary>
        /// Counts only players served here, not those passed to another year's server.
        /// </summary>
        public int Players =>
            sessions.Values.Count(s => !s.Forwarded);

        // The proven player id behind the given job-side port, or 0.
        public long VerifiedUser(int jobSidePort)
        {
            foreach(Session s in sessions.Values)
                if(s.UpstreamPort == jobSidePort)
                {
                    Target t;
                    // Once the registration is gone the answer is 0, even for a proven player.
                    return chosen.TryGetValue(s.Client, out t) && t.Verified ?
                           t.UserId : 0;
                }
            return 0;
        }
        // A player silent past IdleTimeout has left, though CleanupLoop keeps its session while
        // the registration is young.
        public int PlayersOn(int jobPort) =>
            sessions.Values.Count(s => s.JobPort == jobPort &&
                                       DateTime.UtcNow - s.LastSeen <= IdleTimeout);

        /// <summary>
        /// Whether the connection behind the given job-side port comes from this
        /// machine rather than from a remote player.
        /// </summary>
        public bool IsLocal(int jobSidePort)
        {
            foreach(Session s in sessions.Values)
                if(s.UpstreamPort == jobSidePort)
                {
                    // A player registered through the website or another year's
                    // server is remote whatever address it reaches us from.
                    Target t;
                    // Remote is set for WEBJOIN registrations and for players passed to another
                    // year.
                    if(chosen.TryGetValue(s.Client, out t) && t.Remote) return false;
                    IPAddress address = s.Client.Address;
                    // An IPv4-mapped address is converted so the loopback and interface
                    // comparisons match.
                    if(address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                    if(IPAddress.IsLoopback(address)) return true;
                    return NetworkInterface.GetAllNetworkInterfaces().SelectMany(
                        n => n.GetIPProperties().UnicastAddresses)
                        .Any(a => a.Address.Equals(address));
                }
            return false;
        }

        /// <summary>
        /// Move the connection behind the given job-side port to the ban server.
        /// </summary>
        public bool RouteToBan(int jobSidePort)
        {
            foreach(Session session in sessions.Values)
                if(session.UpstreamPort == jobSidePort)
                {
                    Target old;
                    bool remote = chosen.TryGetValue(session.Client, out old) &&
                                  old.Remote;
                    // Only the Remote flag survives. UserId and Verified are reset, so
                    // VerifiedUser returns 0 for this player from now on.
                    chosen[session.Client] = new Target(0, true, DateTime.UtcNow, remote, 0, 0);
                    // Start the ban server first if it is not running yet.
                    int bp = banPort();
                    // A port of 0 or less means the ban server is not up. Until prepare starts it
                    // and a port appears, traffic keeps going to the old job port.
                    if(bp > 0) session.Retarget(bp);
                    else Task.Run(async () =>
                    {
                        // -1 is the value prepare receives for the ban server, as in
                        // HandleControl.
                        if(await prepare(-1))
                        {
                            int started = banPort();
                            if(started > 0) session.Retarget(started);
                        }
                    });
                    log($"{session.Client.Address} was sent to the ban server");
                    return true;
                }
            return false;
        }

        int PortOf(Target target)
        {
            if(target.YearPort > 0) return target.YearPort;
            if(target.Ban) return banPort();
            IList<(string Name, int Port)> list = places();
            // The index is clamped to the current list, so a list that shrank since registration
            // sends the player to its last place.
            return list[MathEx.Clamp(target.Place, 0, list.Count - 1)].Port;
        }

        string NameOf(Target target)
        {
            if(target.YearPort > 0) return "another year's server";
            if(target.Ban) return "the ban server";
            IList<(string Name, int Port)> list = places();
            return list[MathEx.Clamp(target.Place, 0, list.Count - 1)].Name;
        }

        void ReceiveLoop()
        {
            // An exception while handling one letter must not stop the receiver,
            // nor fill the log with the same report over and over.
            DateTime reported = DateTime.MinValue;
            while(!stop.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = pub.Receive(ref from);
                    packet = new UdpReceiveResult(data, from);
                }
                catch(ObjectDisposedException) { break; }
                catch(SocketException) { if(stop.IsCancellationRequested) break; continue; }

                // Only datagrams with the magic prefix and under 512 bytes are control letters. A
                // longer datagram with the same prefix is treated as game traffic.
                if(IsControl(packet.Buffer))
                    try { HandleControl(packet); }
                    catch(Exception exception) when(!(exception is OutOfMemoryException))
                    {
                        // At most one report every 10 seconds; reports in between are dropped.
                        if(DateTime.UtcNow - reported > TimeSpan.FromSeconds(10))
                        {
                            log($"Could not process a game connection: {exception}");
                            reported = DateTime.UtcNow;
                        }
                    }
                else if(chosen.TryGetValue(packet.RemoteEndPoint, out Target destination))
                {
                    // A registered player without a session gets one only if the registration is
                    // under 5 minutes old and fewer than 256 sessions exist. Otherwise the
                    // registration is dropped and the player must JOIN again.
                    if(!sessions.ContainsKey(packet.RemoteEndPoint) &&
                       (DateTime.UtcNow - destination.RegisteredAt > RegistrationTimeout ||
                        sessions.Count >= MaxSessions))
                    {
                        chosen.TryRemove(packet.RemoteEndPoint, out Target stale);
                        continue;
                    }
                    // A ban server still starting has no port yet (0 or less). The game's datagrams
                    // are dropped until it is up, so the session opens to the ban server's port.
                    if(!sessions.ContainsKey(packet.RemoteEndPoint) && PortOf(destination) <= 0)
                        continue;
                    sessions.GetOrAdd(packet.RemoteEndPoint, client =>
                    {
                        log($"{client.Address} joined {NameOf(destination)}");
                        return new Session(client, PortOf(destination), pub);
                    }).SendUp(packet.Buffer);
                }
            }
        }

        static bool IsControl(byte[] data) =>
            data.Length >= Magic.Length && data.Length < 512 &&
            Encoding.ASCII.GetString(data, 0, Magic.Length) == Magic;

        void HandleControl(UdpReceiveResult packet)
        {
            string[] words = Encoding.ASCII.GetString(packet.Buffer)
                                      .Substring(Magic.Length).Trim().Split(' ');
            string reply;
            byte[] answer;

            if(words != null && words.Length == 1 && words[0] == "LIST")
            {
                // One datagram only. Keep it within a conservative Internet
                // path MTU and never larger than the request that asked for it.
                reply = "PLACES " + string.Join("|", places().Select(p => p.Name));
                // Cutting at 480 characters may split a place name; the client sees whatever fits.
                if(reply.Length > MaxListReply) reply = reply.Substring(0, MaxListReply);
                // Sent only if the request was at least as long as the answer, so the relay never
                // answers with more bytes than it received. A 485-byte answer (5-byte magic plus
                // 480 characters) needs a request of 485 bytes or more. A shorter request gets no
                // reply.
                if(packet.Buffer.Length < Magic.Length + reply.Length) return;
            }
            // WEBJOIN is only taken from this machine; anyone may send JOIN.
            else if(words != null && words.Length >= 3 &&
                    (words[0] == "JOIN" || words[0] == "WEBJOIN") &&
                    int.TryParse(words[1], out int index) && index >= 0 &&
                    long.TryParse(words[2], out long id) && id > 0 && id <= 999999999 &&
                    (words[0] == "JOIN" ||
                     IPAddress.IsLoopback(packet.RemoteEndPoint.Address)) &&
                    words.Length <= 6)
            {
                // A player on another client year is passed on to that year's
                // server, or told which client this server runs.
                string client = words.Length >= 4 ? words[3] : "2008";
                bool proven;
                // Proven only with all six words and a VerifyJoin that accepts them. Without
                // VerifyJoin the JOIN is still taken, just unproven.
                if(words[0] == "JOIN") proven = words.Length == 6 &&
                    long.TryParse(words[4], out long matchMember) && VerifyJoin != null &&
                    VerifyJoin(id, matchMember, words[5]);
                else proven = words.Length == 5 && words[4] == "V";
                bool otherClient = !string.Equals(client, serverClient,
                                                  StringComparison.OrdinalIgnoreCase);
                if(otherClient && otherYears.TryGetValue(client, out int yearPort))
                { PassOn(packet.RemoteEndPoint, yearPort,
                         Encoding.ASCII.GetBytes($"{Magic}WEBJOIN {index} {id} {client}" +
                             (proven ? " V" : "")), client, words[0] == "JOIN");
                  return; }
                // The place index is bounded only for this server's own client. Other years
                // receive it unchanged.
                if(!otherClient && index >= places().Count) return;
                if(otherClient)
                {
                    byte[] wrongClient = Encoding.ASCII.GetBytes(
                        $"LBX1 CLIENT {serverClient}");
                    try { pub.Send(wrongClient, wrongClient.Length, packet.RemoteEndPoint); }
                    catch(SocketException) { }
                    return;
                }

                // The 1024 cap applies only to new endpoints; a known endpoint may register again.
                if(!chosen.ContainsKey(packet.RemoteEndPoint) &&
                   chosen.Count >= MaxRegistrations) return;
                Target target = new Target(index, isBanned(id),
                    DateTime.UtcNow, words[0] == "WEBJOIN", 0, id, proven);
                chosen[packet.RemoteEndPoint] = target;
                // Dropping the old session makes the next game datagram open one to the new
                // target.
                if(sessions.TryRemove(packet.RemoteEndPoint, out Session superseded))
                    superseded.Dispose();

                reply = (target.Remote ? "WEBOK " : "OK ") + index + (target.Ban ? " BAN" : "");
                // A start still running gives WAIT now and the OK later from ReplyWhenReady. A
                // start that ends false gets no reply at all.
                Task<bool> ready = prepare(target.Ban ? -1 : index);
                if(!ready.IsCompleted)
                {
                    log($"{packet.RemoteEndPoint.Address} is waiting for {NameOf(target)} to start");
                    ReplyWhenReady(ready, reply, packet.RemoteEndPoint);
                    reply = "WAIT";
                }
                else if(!ready.Result) return;
            }
            else return;

            answer = Encoding.ASCII.GetBytes(Magic + reply);
            try { pub.Send(answer, answer.Length, packet.RemoteEndPoint); }
            catch(SocketException) { }
        }

        void PassOn(IPEndPoint player, int yearPort, byte[] registration,
                    string client, bool plainOk)
        {
            if(!chosen.ContainsKey(player) && chosen.Count >= MaxRegistrations) return;
            if(sessions.TryRemove(player, out Session old)) old.Dispose();
            // The old session is removed first so its slot counts as free. If sessions are still
            // full, nothing is recorded and no reply is sent.
            if(sessions.Count >= MaxSessions) return;
            chosen[player] = new Target(0, false, DateTime.UtcNow, true, yearPort);
            // The other year answers with WEBOK; a player that sent a plain
            // JOIN gets it back as OK.
            Session session = new Session(player, yearPort, pub) { Forwarded = true, PlainOk = plainOk };
            sessions[player] = session;
            session.SendUp(registration);
            log($"{player.Address} goes to the {client} server");
        }

        async Task ReplyWhenReady(Task<bool> ready, string reply, IPEndPoint to)
        {
            if(!await ready) return;
            // Starting can take a while; count the registration's age from now.
            if(chosen.TryGetValue(to, out Target target))
            {
                // Target is a value type, so the changed copy has to be stored back.
                target.RegisteredAt = DateTime.UtcNow;
                chosen[to] = target;
            }
            byte[] answer = Encoding.ASCII.GetBytes(Magic + reply);
            try { await pub.SendAsync(answer, answer.Length, to); }
            catch(Exception exception) when(exception is SocketException ||
                                            exception is ObjectDisposedException) { }
        }

        async Task CleanupLoop()
        {
            try
            {
                while(!stop.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), stop.Token);
                    foreach(var entry in sessions)
                    {
                        if(DateTime.UtcNow - entry.Value.LastSeen <= IdleTimeout)
                            continue;
                        // An idle session is kept while its registration is under 5 minutes old.
                        // This covers a slow server start.
                        bool awaitingStart = chosen.TryGetValue(entry.Key, out Target pending) &&
                            DateTime.UtcNow - pending.RegisteredAt < RegistrationTimeout;
                        if(awaitingStart) continue;
                        if(sessions.TryRemove(entry.Key, out Session removed))
                        {
                            removed.Dispose();
                            // The registration goes with the session, so a returning player must
                            // JOIN again.
                            chosen.TryRemove(entry.Key, out _);
                            log($"{entry.Key.Address} left");
                        }
                    }
                    // Registrations never followed by game traffic expire after 5 minutes.
                    foreach(var entry in chosen)
                        if(!sessions.ContainsKey(entry.Key) &&
                           DateTime.UtcNow - entry.Value.RegisteredAt > RegistrationTimeout)
                            chosen.TryRemove(entry.Key, out Target stale);
                }
            }
            catch(TaskCanceledException) { }
        }

        // Keep Windows from reporting an ICMP port-unreachable as WSAECONNRESET
        // on the socket's next receive.
        internal static void IgnoreConnectionResets(Socket socket)
        {
            const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);
            // A failure is ignored and the socket is used as it is.
            try { socket.IOControl(SIO_UDP_CONNRESET, new byte[4], null); }
            catch(SocketException) { }
        }

        public void Dispose()
        {
            stop.Cancel();
            // Closing the public socket ends ReceiveLoop and any DownLoop sending on it.
            pub.Close();
            foreach(Session session in sessions.Values) session.Dispose();
            sessions.Clear();
        }

        /// <summary>One client's conversation, bridged with its own private socket.</summary>
        sealed class Session : IDisposable
        {
            readonly UdpClient pub;
            UdpClient up;
            int jobPort;
            bool disposed;
            readonly object gate = new object();

            public IPEndPoint Client { get; }
            public bool Forwarded { get; set; }
            // Turn the other year's WEBOK back into the OK a plain JOIN expects.
            public bool PlainOk { get; set; }
            public int UpstreamPort { get; private set; }

            /// <summary>
            /// The local game server port this session currently talks to.
            /// </summary>
            public int JobPort
            {
                get { lock(gate) return jobPort; }
            }

            public DateTime LastSeen { get; private set; } = DateTime.UtcNow;

            public Session(IPEndPoint client, int jobPort, UdpClient pub)
            {
                Client = client;
                this.jobPort = jobPort;
                this.pub = pub;
                Open();
            }

            void Open()
            {
                UdpClient socket = SocketHandles.NotInherited(
                    new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)));
                IgnoreConnectionResets(socket.Client);
                socket.Connect(IPAddress.Loopback, jobPort);
                up = socket;
                UpstreamPort = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
                // Each socket gets its own receive thread. Closing that socket in Retarget or
                // Dispose ends the thread through the exceptions DownLoop catches.
                new Thread(() => DownLoop(socket), 256 * 1024)
                { IsBackground = true, Name = "Relay session" }.Start();
            }

            public void SendUp(byte[] data)
            {
                LastSeen = DateTime.UtcNow;
                lock(gate)
                {
                    // After Retarget, the next datagram from the player opens a new socket to the
                    // new job port. UpstreamPort then changes, and lookups by the old job-side
                    // port no longer find this session. A disposed session opens nothing.
                    if(disposed) return;
                    if(up == null) Open();
                    try { up.Send(data, data.Length); }
                    catch(SocketException) { }
                    catch(ObjectDisposedException) { }
                }
            }

            void DownLoop(UdpClient socket)
            {
                while(true)
                {
                    byte[] data;
                    try
                    {
                        IPEndPoint ignored = new IPEndPoint(IPAddress.Any, 0);
                        data = socket.Receive(ref ignored);
                    }
                    catch(ObjectDisposedException) { break; }
                    catch(SocketException)
                    {
                        // A socket that has been closed ends the loop. Other socket errors are
                        // skipped and receiving goes on.
                        if(socket.Client == null) break;
                        continue;
                    }
                    catch(NullReferenceException) { break; }

                    // Only the first 11 bytes, the length of "LBX1 WEBOK ", are compared. For
                    // example, "LBX1 WEBOK 3" becomes "LBX1 OK 3". Shorter datagrams pass
                    // unchanged.
                    if(PlainOk && Encoding.ASCII.GetString(data, 0,
                        Math.Min(data.Length, 11)) == "LBX1 WEBOK ")
                    {
                        List<byte> rewritten = new List<byte>();
                        rewritten.AddRange(Encoding.ASCII.GetBytes("LBX1 OK "));
                        rewritten.AddRange(data.Skip("LBX1 WEBOK ".Length));
                        data = rewritten.ToArray();
                    }
                    try { pub.Send(data, data.Length, Client); }
                    catch(SocketException) { }
                    catch(ObjectDisposedException) { break; }
                }
            }

            public void Retarget(int port)
            {
                lock(gate)
                {
                    jobPort = port;
                    up?.Close();
                    up = null;
                }
            }

            public void Dispose()
            {
                lock(gate)
                {
                    disposed = true;
                    up?.Close();
                    up = null;
                }
            }
        }
    }
}
