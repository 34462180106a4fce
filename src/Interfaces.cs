namespace RalleTec.Lock;

/// Account resolution lives in the platform layer so Target stays platform-free and testable.
public interface IAccounts
{
    /// <summary>
    /// Target treats a null result and Exists == false the same way.
    /// </summary>
    Account LookupBySid(string sid);
    Account LookupByName(string name);
}

/// Station re-enrollment; implemented by the host.
public interface IEnroller
{
    EnrollResult Enroll(string server, string stationToken, string password, string user, string sid);
}

public interface ILog
{
    void Info(string message);
    void Error(string message, Exception? e = null);
}

public interface IRegistry
{
    object? Read(Op op);
    void Set(Op op);
    void Delete(Op op);
    /// <summary>
    /// The returned handle must be disposed to leave the hive; ClearMatchingUserLocks wraps it in
    /// using.
    /// </summary>
    IDisposable EnterHive();
}

public interface ISessions
{
    /// <summary>
    /// Reports whether the given account currently has a signed-in session.
    /// </summary>
    bool UserHasSession(string sid, string userName);
}
