using System;
using System.Collections.Generic;

namespace RevivalLauncher.Hosting
{
    public sealed class GameService : IDisposable
    {
        public sealed class Options
        {
            public Options(ClientProfile client, LauncherSettings settings, int port, int maxPlayers, IEnumerable<long> bannedIds)
            {
                Client = client; Settings = settings; Port = port; MaxPlayers = maxPlayers; BannedIds = new HashSet<long>(bannedIds);
            }
            public ClientProfile Client { get; }
            public LauncherSettings Settings { get; }
            public int Port { get; }
            public int MaxPlayers { get; }
            public HashSet<long> BannedIds { get; }
            public bool OnDemand { get; set; }
        }

        public sealed class Job
        {
            public int Id { get; }
            public string Name { get; }
            public bool Running { get; }
            public bool IsBanJob { get; }
        }

        public event Action<string> Log;

        public GameService(Options options) => throw new NotImplementedException("issue 7");
        public void Host(List<string> places) => throw new NotImplementedException("issue 7");
        public List<Job> GetAllJobs() => throw new NotImplementedException("issue 7");
        public Job OpenJob(string place, bool ban = false) => throw new NotImplementedException("issue 7");
        public void Execute(int jobId, string lua) => throw new NotImplementedException("issue 7");
        public void Offer(string name, string file) => throw new NotImplementedException("issue 7");
        public void WithdrawMissingPublished(ISet<string> keep) => throw new NotImplementedException("issue 7");
        public void Dispose() => throw new NotImplementedException("issue 7");
    }
}
