namespace RalleTec.Lock;

// The service log: timestamped lines appended to a file in the data folder.
internal sealed class Log : ILog
{
    public static readonly Log Instance = new();

    private static readonly object Gate = new();

    public void Info(string message) => Write("INFO  " + message);

    public void Error(string message, Exception? e = null) =>
        Write("ERROR " + message + (e is null ? "" : ": " + Acl.CleanError(e)));

    // Logging must never take the service down, so every failure is swallowed.
    private static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(Store.Dir, "service.log"),
                    DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + " " + line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
