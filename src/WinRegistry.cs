/*
 * Reads, writes and deletes allowlisted registry values in HKEY_LOCAL_MACHINE or in one user's
 * hive under HKEY_USERS, loading that user's NTUSER.DAT when needed. Each public operation checks
 * Policy, takes a depth-counted hive scope for user values, walks to the key one segment at a time
 * while refusing registry links, then queries or sets the value and closes the handle. The scope
 * counter and the held lease are shared state: the first EnterHive opens or loads the hive, and
 * the last Scope dispose hands it to HiveLease, which unloads it only if it was loaded here.
 * WinSessions supplies the session check by enumerating terminal sessions.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;

namespace RalleTec.Lock;

internal sealed class WinRegistry : IRegistry
{
    /// <summary>
    /// Access-mask and option values for the native registry calls; KeyQueryValue and OpenLink are
    /// also used by WinAccounts.
    /// </summary>
    internal const int KeyQueryValue = 1;
    private const int KeySetValue = 2;
    private const int KeyCreateSubKey = 4;
    private const int KeyWow64_64Key = 256;
    internal const uint OpenLink = 8;
    /// <summary>
    /// Value type a link key reports, as checked by IsLink.
    /// </summary>
    private const uint RegLink = 6;

    /// <summary>
    /// Not readonly because SetSid retargets the instance; every user-hive path and every new lease
    /// uses the current value.
    /// </summary>
    private string sid;
    private readonly string userName;
    private readonly ISessions sessions;
    private readonly ILog log;
    /// <summary>
    /// Nesting depth of EnterHive; held is set while the depth is above zero and cleared when it
    /// returns to zero.
    /// </summary>
    private int scope;
    private HiveLease? held;

    public WinRegistry(string sid, ISessions? sessions = null, string? userName = null, ILog? log = null)
    {
        this.sid = sid;
        // Name used, alongside the SID, to recognise the account's sessions.
        this.userName = userName ?? "RalleTec";
        this.sessions = sessions ?? new WinSessions();
        this.log = log ?? Log.Instance;
    }

    /// <summary>
    /// A lease already held keeps its own copy of the old SID, so changing the SID inside an open
    /// scope does not move that lease.
    /// </summary>
    public void SetSid(string sid) => this.sid = sid;

    // A key carrying a SymbolicLinkValue, or of link type, is treated as a link.
    private static bool IsLink(nuint key)
    {
        // Only the size is queried; any result other than ERROR_FILE_NOT_FOUND, such as success or
        // ERROR_MORE_DATA, means the value exists.
        var len = 0u;
        return Native.RegQueryValueExW(key, "SymbolicLinkValue", nint.Zero, out var type,
                   null, ref len) != Native.ERROR_FILE_NOT_FOUND
            || type == RegLink;
    }

    public IDisposable EnterHive()
    {
        // Only the outermost scope opens or loads the hive; if OpenOrLoad throws, the depth is not
        // raised and no Scope is returned.
        if (scope == 0)
        {
            held = OpenOrLoad();
        }

        scope++;
        return new Scope(this);
    }

    // Is the SID mounted under HKU?
    private bool SidMounted()
    {
        // The handle is only a probe and is closed straight away.
        if (Native.RegOpenKeyExW(Native.HKEY_USERS, sid, 0, KeyQueryValue, out var h) == Native.NO_ERROR)
        {
            Native.RegCloseKey(h);
            return true;
        }

        return false;
    }

    // If the SID is already mounted it is used as is and never unloaded here.
    // Otherwise the hive is loaded only when the account has no session; when it
    // is signed in but the mount has not landed yet, wait briefly, then fail.
    private HiveLease OpenOrLoad()
    {
        // Checked before the SID is used as a subkey name or a hive mount point.
        if (!Policy.ValidSid(sid))
        {
            throw new InvalidOperationException("invalid SID");
        }

        // A hive already mounted is borrowed with loaded false, so its lease never unloads it.
        if (SidMounted())
        {
            return new HiveLease(sid, loaded: false, sessions: sessions, userName: userName, log: log);
        }

        var hasSession = sessions.UserHasSession(sid, userName);

        if (Hive.ShouldWaitForLiveHive(alreadyMounted: false, hasSession))
        {
            log.Info($"waiting for live HKU hive for {sid} (session is active; not loading NTUSER.DAT)");

            // Polls SidMounted up to LiveHiveRetries times with a sleep before each check; with 10
            // retries of 500 ms the caller would block about 5 s before the exception.
            for (int attempt = 0; attempt < Hive.LiveHiveRetries; attempt++)
            {
                Thread.Sleep(Hive.LiveHiveRetryMs);
                if (SidMounted())
                {
                    // (attempt + 1) times LiveHiveRetryMs is the time slept so far, since every
                    // check follows a sleep.
                    log.Info($"live HKU hive appeared for {sid} after {(attempt + 1) * Hive.LiveHiveRetryMs} ms");
                    return new HiveLease(sid, loaded: false, sessions: sessions, userName: userName, log: log);
                }
            }

            log.Info($"live HKU hive did not appear for {sid}");
            throw new InvalidOperationException("RalleTec is signed in but its registry hive is not mounted yet; will retry");
        }

        // Reached only when no wait was chosen; Hive.CanLoad decides before NTUSER.DAT is touched.
        if (!Hive.CanLoad(alreadyMounted: false, hasSession))
        {
            log.Info($"skip RegLoadKey for {sid}: account has an active or disconnected session");
            throw new InvalidOperationException("RalleTec session is still active or disconnected; not loading NTUSER.DAT");
        }

        var profile = WinAccounts.ProfilePath(sid);
        if (profile is null || !File.Exists(Path.Combine(profile, "NTUSER.DAT")))
        {
            throw new InvalidOperationException(
                "RalleTec profile not created yet — sign in to the RalleTec account once, then sign out");
        }

        // RegLoadKey needs the backup and restore privileges enabled in the process token.
        Native.EnablePrivileges(new[] { "SeBackupPrivilege", "SeRestorePrivilege" });
        // Mounts the file under HKEY_USERS with the SID as key name, the same place SidMounted
        // probes; loaded true makes the lease eligible to unload it.
        Native.Check(Native.RegLoadKeyW(Native.HKEY_USERS, sid, Path.Combine(profile, "NTUSER.DAT")), "RegLoadKey");
        log.Info($"loaded hive for {sid}");
        return new HiveLease(sid, loaded: true, sessions: sessions, userName: userName, log: log);
    }

    // Walks the key one step at a time, refusing any step that is a registry link.
    private nuint Open(string hive, string key, int sam, bool create)
    {
        // The key must prefix-match an allowlist entry of the form hive|key|…; the trailing
        // separator stops Foo from matching FooBar.
        if (!Policy.Allow.Any(a => a.StartsWith(hive + "|" + key + "|", StringComparison.Ordinal)))
        {
            throw new UnauthorizedAccessException("key outside allowlist");
        }

        var start = hive == "machine" ? Native.HKEY_LOCAL_MACHINE : Native.HKEY_USERS;
        var steps = new List<string>();
        // User keys go through the SID subkey, so hive user with key Software\X walks sid,
        // Software, X.
        if (hive == "user")
        {
            steps.Add(sid);
        }

        steps.AddRange(key.Split('\\'));

        var current = start;
        var owned = false;
        try
        {
            for (int i = 0; i < steps.Count; i++)
            {
                // Only the last step gets the caller's mask; earlier steps get read access plus
                // create-subkey when creating. Read is always added so IsLink can query each step,
                // and the 64-bit view flag keeps the walk in the 64-bit registry.
                int stepSam = (i == steps.Count - 1 ? sam : KeyQueryValue | (create ? KeyCreateSubKey : 0))
                    | KeyQueryValue | KeyWow64_64Key;

                // OpenLink opens a link key itself instead of following it, so IsLink can inspect
                // it.
                int r = Native.RegOpenKeyExW(current, steps[i], OpenLink, stepSam, out var next);
                // Missing keys are created only when asked, and never at the SID step of a user
                // path, so an absent SID key is reported as missing rather than created under
                // HKEY_USERS.
                if (r == Native.ERROR_FILE_NOT_FOUND && create && (hive == "machine" || i >= 1))
                {
                    Native.Check(Native.RegCreateKeyExW(current, steps[i], 0, null, 0, stepSam, nint.Zero, out next, out _), "create " + steps[i]);
                }
                else if (r == Native.ERROR_FILE_NOT_FOUND)
                {
                    // Returning 0 signals a missing key; finally still closes any handle opened so
                    // far.
                    return 0;
                }
                else
                {
                    Native.Check(r, "open " + steps[i]);
                }

                // The predefined root handle is never closed; each later handle is closed once its
                // child is open.
                if (owned)
                {
                    Native.RegCloseKey(current);
                }

                current = next;
                owned = true;

                // Checked after the handle is taken over, so a refused link is closed by finally.
                if (IsLink(current))
                {
                    throw new UnauthorizedAccessException("registry link refused at " + steps[i]);
                }
            }

            // Ownership passes to the caller, who must close the handle.
            owned = false;
            return current;
        }
        finally
        {
            if (owned)
            {
                Native.RegCloseKey(current);
            }
        }
    }

    /// <summary>
    /// Returns null when the key or value is absent, an int for a REG_DWORD of at least 4 bytes, a
    /// string for REG_SZ, and a marker string for any other type.
    /// </summary>
    public object? Read(Op op)
    {
        if (!Policy.Allowed(op.Hive, op.Key, op.Name))
        {
            throw new UnauthorizedAccessException("value outside allowlist");
        }

        // For user values the scope keeps the hive mounted until the method returns.
        using var _ = op.Hive == "user" ? EnterHive() : Noop.Instance;
        var key = Open(op.Hive, op.Key, KeyQueryValue, false);
        if (key == 0)
        {
            return null;
        }

        try
        {
            var size = 0u;
            // The first call passes no buffer and only fetches the size and type.
            int r = Native.RegQueryValueExW(key, op.Name, 0, out var type, null, ref size);
            if (r == Native.ERROR_FILE_NOT_FOUND)
            {
                return null;
            }

            Native.Check(r, "query");
            var buf = new byte[size];
            Native.Check(Native.RegQueryValueExW(key, op.Name, 0, out type, buf, ref size), "query");
            if (type == Native.REG_DWORD && size >= 4)
            {
                return BitConverter.ToInt32(buf, 0);
            }

            if (type == Native.REG_SZ)
            {
                // Trailing NULs are stripped; on stored as 6 bytes (o, n, NUL in UTF-16) comes
                // back as on.
                return Encoding.Unicode.GetString(buf, 0, (int)size).TrimEnd('\0');
            }

            return "<unexpected type " + type + ">";
        }
        finally
        {
            Native.RegCloseKey(key);
        }
    }

    public void Set(Op op)
    {
        if (!Policy.Allowed(op.Hive, op.Key, op.Name))
        {
            throw new UnauthorizedAccessException("value outside allowlist");
        }

        using var _ = op.Hive == "user" ? EnterHive() : Noop.Instance;
        // Opens with create, so missing keys below the root or the SID are made along the way.
        var key = Open(op.Hive, op.Key, KeySetValue, true);
        if (key == 0)
        {
            // Reached only when a user hive's SID key is absent, since creation is skipped at that
            // step.
            throw new InvalidOperationException("key missing");
        }

        try
        {
            switch (op.Value)
            {
                case int i:
                    // An int is written as a 4-byte REG_DWORD.
                    var bytes = BitConverter.GetBytes(i);
                    Native.Check(Native.RegSetValueExW(key, op.Name, 0, Native.REG_DWORD, bytes, 4), "set");
                    break;
                default:
                    // Any other value is stored as its ToString text in NUL-terminated UTF-16 as
                    // REG_SZ; true becomes True.
                    var data = Encoding.Unicode.GetBytes(op.Value.ToString() + "\0");
                    Native.Check(Native.RegSetValueExW(key, op.Name, 0, Native.REG_SZ, data, (uint)data.Length), "set");
                    break;
            }
        }
        finally
        {
            Native.RegCloseKey(key);
        }

        // The marker is set after the handle is closed, and only for a machine
        // DownloadRestrictions value that Policy counts as ours.
        if (op.Hive == "machine" && op.Name == "DownloadRestrictions" && Policy.IsOurDownloadRestriction(op.Value))
        {
            BrowserPolicies.SetMarker();
        }
    }

    public void Delete(Op op)
    {
        if (!Policy.Allowed(op.Hive, op.Key, op.Name))
        {
            throw new UnauthorizedAccessException("value outside allowlist");
        }

        using var _ = op.Hive == "user" ? EnterHive() : Noop.Instance;
        // No create: a missing key means the value is already gone.
        var key = Open(op.Hive, op.Key, KeySetValue, false);
        if (key == 0)
        {
            return;
        }

        try
        {
            int r = Native.RegDeleteValueW(key, op.Name);
            // An absent value is not an error, so deleting twice succeeds.
            if (r != Native.ERROR_FILE_NOT_FOUND)
            {
                Native.Check(r, "delete");
            }
        }
        finally
        {
            Native.RegCloseKey(key);
        }

        // The marker may only be destroyed when nothing of ours is left in it.
        if (op.Hive == "machine" && op.Name == "DownloadRestrictions")
        {
            var ours = false;
            foreach (var browserKey in BrowserPolicies.Keys)
            {
                // Each browser key is re-read through Read, which does its own allowlist check and
                // gives null for missing keys.
                var v = Read(new Op("machine", browserKey, "DownloadRestrictions", null, "downloads"));
                if (Policy.IsOurDownloadRestriction(v))
                {
                    ours = true;
                    break;
                }
            }

            if (!ours)
            {
                BrowserPolicies.ClearMarker();
            }
        }
    }

    // Depth-counted so an operation that itself takes the hive (every Set/Read/Delete
    // above does, to remain callable on its own) nests instead of double-mounting.
    private sealed class Scope : IDisposable
    {
        private readonly WinRegistry o;
        private bool done;
        public Scope(WinRegistry o) => this.o = o;

        public void Dispose()
        {
            // done makes a second Dispose a no-op, so the depth cannot be lowered twice by one
            // scope.
            if (done)
            {
                return;
            }

            done = true;
            // Only the outermost dispose releases the lease.
            if (--o.scope > 0)
            {
                return;
            }

            try
            {
                o.held?.Dispose();
            }
            finally
            {
                // held is cleared even if releasing throws, so the next EnterHive starts afresh.
                o.held = null;
            }
        }
    }

    /// <summary>
    /// Used instead of a hive scope for machine values, so the using statement has something to
    /// dispose.
    /// </summary>
    private sealed class Noop : IDisposable
    {
        public static readonly Noop Instance = new();
        public void Dispose() { }
    }
}

// Unloads the hive on dispose, but only when it was loaded here and the
// account has no session.
internal sealed class HiveLease : IDisposable
{
    /// <summary>
    /// Shared lease with an empty SID that was not loaded here.
    /// </summary>
    public static readonly HiveLease None = new("", loaded: false, sessions: new NoSessions(), userName: null, log: new NullLog());

    private readonly string sid;
    private readonly bool loaded;
    private readonly ISessions sessions;
    private readonly string userName;
    private readonly ILog log;

    public HiveLease(string sid, bool loaded, ISessions sessions, string userName, ILog log)
    {
        this.sid = sid;
        this.loaded = loaded;
        this.sessions = sessions;
        this.userName = userName;
        this.log = log;
    }

    public void Dispose()
    {
        // The session is checked again at release time, not taken from when the hive was opened.
        if (!Hive.CanUnload(loaded, sessions.UserHasSession(sid, userName)))
        {
            return;
        }

        // Unload failures are logged and swallowed so Dispose does not throw out of a using block.
        try
        {
            Native.Check(Native.RegUnLoadKeyW(Native.HKEY_USERS, sid), "RegUnLoadKey");
            log.Info($"unloaded hive for {sid}");
        }
        catch (Exception e)
        {
            log.Error($"RegUnLoadKey failed for {sid}", e);
        }
    }
}

// Is the account logged in? Enumerates terminal sessions and resolves each
// session's user name, matching it by name or by SID.
internal sealed class WinSessions : ISessions
{
    private const int WTSActive = 0;
    private const int WTSConnected = 1;
    private const int WTSDisconnected = 4;
    private const int WTSShadow = 3;

    /// <summary>
    /// Only sessions in these states count; any other state is skipped.
    /// </summary>
    private static readonly int[] Counted = { WTSActive, WTSConnected, WTSDisconnected, WTSShadow };

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessionsW(nint server, int reserved, int version, out nint list, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(nint server, int sessionId, int infoClass, out nint buf, out int bytes);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint p);

    /// <summary>
    /// Returns true for the first counted session whose user name matches userName
    /// case-insensitively or resolves to the given SID; any failure, including a failed
    /// enumeration, gives false.
    /// </summary>
    public bool UserHasSession(string sid, string userName)
    {
        try
        {
            // Version must be 1; list is an array of count WTS_SESSION_INFO entries, freed in
            // finally.
            if (!WTSEnumerateSessionsW(nint.Zero, 0, 1, out var list, out int count) || list == 0)
            {
                return false;
            }

            try
            {
                int size = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    // Entries are read by stride, the marshalled size of the struct.
                    var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                    if (!Counted.Contains(info.State))
                    {
                        continue;
                    }

                    // 5 = WTSUserName
                    var name = Query(info.SessionId, 5);
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(userName) && string.Equals(name, userName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(sid))
                    {
                        try
                        {
                            // Resolves the session's user name to a SID, catching a match when the
                            // names differ.
                            var account = new WinAccounts().LookupByName(name);
                            if (account.Exists && string.Equals(account.Sid, sid, StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                WTSFreeMemory(list);
            }
        }
        catch { }

        return false;
    }

    private static string? Query(int sessionId, int infoClass)
    {
        // The returned buffer must be released with WTSFreeMemory, done in finally.
        if (!WTSQuerySessionInformationW(nint.Zero, sessionId, infoClass, out var buf, out _))
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(buf);
        }
        finally
        {
            WTSFreeMemory(buf);
        }
    }

    /// <summary>
    /// Field order follows the native struct: session id, station name, connection state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public string WinStationName;
        public int State;
    }
}
