namespace RalleTec.Lock;

/// <summary>No session manager in the headless case (tests, scripted runs).</summary>
public sealed class NoSessions : ISessions { public bool Has; public bool UserHasSession(string sid, string userName) => Has; }

/// <summary>
/// Discards every message and exception, for runs with no log sink.
/// </summary>
public sealed class NullLog : ILog
{
    public void Info(string message) { }
    public void Error(string message, Exception? e = null) { }
}
