// Stands in for the game website's debug-log upload, which beta launchers send a game's logs to after it exits.
namespace StubSite;

public sealed record DebugLog(long UserId, string Kind, string Client, int Pid, string Text, DateTime Received);

public sealed partial class Site {
    public List<DebugLog> DebugLogs { get; } = [];

    [Route("POST", "api/debug/log")]
    static object DebugLogUpload(Call c) {
        Account account = c.Account;
        DebugLog log = new(account.Id, c.Query("kind"), c.Query("client"), (int)c.Number("pid"), c.Text(), DateTime.UtcNow);
        c.Site.DebugLogs.Add(log);
        c.Site.Log?.Invoke($"  {log.Kind} log of {log.Client} game {log.Pid} from {account.Name}: {log.Text.Length} characters");
        return new { };
    }
}
