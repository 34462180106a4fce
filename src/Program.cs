/*
 * Runs either as a Windows service, when started with no arguments, or as an elevated command line
 * that configures the player account, enrolls with a server, reports status, restores saved values
 * or toggles the lock. Both paths first call Store.EnsureProtected and then read config.json and
 * state.json from the data folder. The service resolves the account and builds one Handler over a
 * per-user registry wrapper. It then drives that Handler from a 30-second reapply timer and from a
 * named-pipe loop, and the two serialize on a single lock object. Refresh broadcasts a settings
 * change after successful work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RalleTec.Lock;

static class Program
{
    /// <summary>
    /// The pipe name is in full \\.\pipe\ form because it goes straight to CreateNamedPipeW rather
    /// than to a NamedPipeServerStream name constructor.
    /// </summary>
    public const string ServiceName = "RalleTecSessionLock", PipeName = @"\\.\pipe\RalleTecSessionLock";
    /// <summary>
    /// A hex copy of the reply key is written here; StartInner falls back to the executable folder
    /// when this directory cannot be created.
    /// </summary>
    public static readonly string ReplyKeyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RalleTec Client", "lock-reply.key");

    static int Main(string[] args)
    {
        // CleanError can throw as well, so a fixed message is the last resort; any escaping
        // exception ends with exit code 1.
        try { return Run(args); }
        catch (Exception ex) { try { Console.Error.WriteLine(Acl.CleanError(ex)); } catch { Console.Error.WriteLine("Unexpected error"); } return 1; }
    }

    static int Run(string[] args)
    {
        // With no arguments the service control manager started the process, and ServiceBase.Run
        // blocks until the service stops.
        if (args.Length == 0) { ServiceBase.Run(new LockService()); return 0; }
        // Every command needs an elevated administrator token; exit code 5 is kept for this case
        // alone.
        if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { Console.Error.WriteLine("Run from an elevated administrator prompt (zegab)."); return 5; }
        // The folder is checked and re-secured before the first config read, so every later Load
        // and Save runs against the locked-down folder.
        Store.EnsureProtected();
        var cfg = Store.Load<Config>("config.json");
        try
        {
            switch (args[0])
            {
                case "configure": return Configure(cfg, Arg(args, "--user") ?? "RalleTec");
                // A missing flag becomes an empty string, so Enroll's blank check prints usage and
                // returns 2 instead of failing later.
                case "enroll": return Enroll(cfg, Arg(args, "--server") ?? "", Arg(args, "--token") ?? "", Arg(args, "--password") ?? "").GetAwaiter().GetResult();
                case "enable": cfg.Enabled = true; Store.Save("config.json", cfg); Console.WriteLine("Enabled."); return 0;
                case "disable": cfg.Enabled = false; Store.Save("config.json", cfg); Console.WriteLine("Disabled."); return 0;
                case "status":
                    {
                        var st = Store.Load<State>("state.json");
                        var acc = string.IsNullOrEmpty(cfg.UserName) ? null : new WinAccounts().LookupByName(cfg.UserName);
                        // Prints one JSON object. stationKey only reports whether the stored hex
                        // parses as a key, so the key itself is never printed, and lastError
                        // prefers the state value over the config value.
                        Console.WriteLine(JsonSerializer.Serialize(new { cfg.Enabled, cfg.UserName, cfg.Sid, accountSid = acc?.Sid, acc?.Exists, acc?.IsAdmin, acc?.HiveLoaded, acc?.ProfileExists, stationKey = Tokens.ParseKey(cfg.HmacKeyHex) != null, cfg.Station, snapshot = st.Snapshot.Count, grants = st.Grants.Count, lastError = st.LastError ?? cfg.LastError }));
                        return 0;
                    }
                case "restore":
                    return RestoreCli(cfg);
                default: Console.Error.WriteLine("Unknown command. Use configure, enroll, status, restore, enable, disable."); return 1;
            }
        }
        catch (Exception ex) { Console.Error.WriteLine(Acl.CleanError(ex)); return 1; }
    }

    /// <summary>
    /// Exit 3 refuses administrator accounts and SIDs that Policy rejects. An existing account gets
    /// its SID cached, while an unknown name is saved with an empty SID. Either way the lock is
    /// enabled and the item list is seeded.
    /// </summary>
    static int Configure(Config cfg, string user)
    {
        var acc = new WinAccounts().LookupByName(user);
        if (acc.Exists)
        {
            if (acc.IsAdmin) { Console.Error.WriteLine("Refusing: " + user + " is an administrator."); return 3; }
            if (!Policy.ValidSid(acc.Sid)) { Console.Error.WriteLine("Refusing: invalid SID or built-in Administrator (RID 500)."); return 3; }
            cfg.Sid = acc.Sid;
            if (!acc.ProfileExists && !acc.HiveLoaded)
                Console.WriteLine("Account " + acc.Name + " (" + acc.Sid + ") exists but has no profile yet. Sign in to it once, then sign out. The service will apply locks after that.");
            else Console.WriteLine("Resolved " + acc.Name + " (" + acc.Sid + "). SID is cached as a hint only and will be re-resolved if the account is recreated.");
        }
        else
        {
            cfg.Sid = ""; // name-only mode: resolved at login in case this is the player account yet to be created
            Console.WriteLine("User \"" + user + "\" is not on this PC yet. The service will resolve it by name once you create a standard account called " + user + " and sign in once.");
        }
        // Keeps the typed name when the lookup returns no name, as it can for a missing account.
        cfg.UserName = acc.Name ?? user;
        cfg.Enabled = true;
        if (cfg.Items == null || cfg.Items.Count == 0) cfg.Items = Hive.DefaultItems();
        // The key is added only when absent, so an explicit false set by an administrator
        // survives; StartInner applies the same rule.
        if (!cfg.Items.ContainsKey("downloads")) cfg.Items["downloads"] = true;
        Store.Save("config.json", cfg);
        Store.Load<State>("state.json");
        // Removes machine browser-policy values left behind earlier and reports how many there
        // were.
        int cleared = BrowserPolicies.ClearLeftoverRestrictions();
        if (cleared > 0) Console.WriteLine("Cleared " + cleared + " leftover machine browser-policy value(s) from a previous install.");
        return 0;
    }

    /// <summary>
    /// Restores machine values first and user-hive values second. Grants are then cleared and both
    /// files saved, even when some steps failed. Each failure adds an entry, and any entry makes
    /// the exit code 1.
    /// </summary>
    static int RestoreCli(Config cfg)
    {
        var st = Store.Load<State>("state.json");
        var failures = new List<string>();
        // restoreMachine: true restores machine values without checking the user. restoreUser: false
        // leaves user-hive entries for the step below.
        try { failures.AddRange(Handler.Restore(new MachineOnlyRegistry(), st, restoreUser: false, restoreMachine: true)); }
        catch (Exception ex) { Log.Instance.Error("machine restore failed", ex); failures.Add("machine"); }
        try { BrowserPolicies.ClearLeftoverRestrictions(); }
        catch (Exception ex) { Log.Instance.Error("machine leftover clear failed", ex); failures.Add("machine-leftover"); }
        var sessions = new WinSessions();
        var accounts = new WinAccounts();
        Account acc = null; string targetErr = null;
        // Only the account and the error element of the tuple matter here. A thrown error is
        // turned into targetErr, so the user step is skipped while the machine results are still
        // saved.
        try { (acc, _, _, targetErr) = Target.Resolve(cfg, accounts); } catch (Exception ex) { targetErr = Acl.CleanError(ex); }
        // The SID is refreshed before the session check so that UserHasSession looks for the
        // current account.
        if (acc?.Sid != null) cfg.Sid = acc.Sid;
        bool hasSession = sessions.UserHasSession(cfg.Sid, cfg.UserName);
        // The hive is rewritten only when it is already loaded, or when nobody is signed in and a
        // profile exists. Example: signed in with no loaded hive means no rewrite, and if user|
        // snapshot keys remain, "user-hive-unavailable" is counted as a failure.
        bool canRewriteUser = acc != null && targetErr == null && Policy.ValidSid(acc.Sid) && (acc.HiveLoaded || (!hasSession && acc.ProfileExists));
        if (canRewriteUser)
        {
            try
            {
                var reg = new WinRegistry(acc.Sid, sessions, cfg.UserName);
                failures.AddRange(Handler.Restore(reg, st, restoreUser: true, restoreMachine: false));
                Policy.ClearMatchingUserLocks(reg);
            }
            catch (Exception ex) { Log.Instance.Error("user-hive restore failed", ex); failures.Add("user"); }
        }
        else if (st.Snapshot.Keys.Any(k => k.StartsWith("user|")))
        {
            Log.Instance.Info("restore: skipped user hive (" + (targetErr ?? (hasSession ? "session still connected" : "profile unavailable")) + ")");
            failures.Add("user-hive-unavailable");
        }
        st.Grants.Clear();
        Store.Save("state.json", st); Store.Save("config.json", cfg);
        try { Refresh.PolicyChanged(); } catch { }
        Console.WriteLine(failures.Count == 0 ? "Restored all original values." : failures.Count + " value(s) could not be restored; snapshot kept for those.");
        return failures.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Posts {password, user, sid} as JSON with the station token as a bearer header, using a
    /// 15-second timeout. Exit codes are 2 for missing arguments, 4 for HTTP 401 and 1 for any
    /// other failure.
    /// </summary>
    static async Task<int> Enroll(Config cfg, string server, string token, string password)
    {
        if (string.IsNullOrWhiteSpace(server) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(password))
        { Console.Error.WriteLine("enroll --server <url> --token <station token> --password <PC admin password>"); return 2; }
        var acc = Target.Resolve(cfg, new WinAccounts()).Acct;
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        var body = new Dictionary<string, string> { ["password"] = password, ["user"] = cfg.UserName, ["sid"] = acc?.Sid };
        var url = server.TrimEnd('/') + "/api/client/lock-enroll";
        var resp = await http.PostAsJsonAsync(url, body);
        var text = await resp.Content.ReadAsStringAsync();
        // An empty body is parsed as {} so the error path can still look for an "error" property.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        if (!resp.IsSuccessStatusCode)
        {
            string msg = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : "HTTP " + (int)resp.StatusCode;
            Console.Error.WriteLine(msg);
            return resp.StatusCode == HttpStatusCode.Unauthorized ? 4 : 1;
        }
        var r = doc.RootElement;
        // GetProperty throws when hmacKey is absent, and Run's catch turns that into exit 1 before
        // anything is saved.
        var key = r.GetProperty("hmacKey").GetString();
        if (Tokens.ParseKey(key) == null) { Console.Error.WriteLine("Server did not return a valid HMAC key."); return 1; }
        cfg.HmacKeyHex = key;
        cfg.Server = server.TrimEnd('/');
        cfg.StationToken = token;
        if (r.TryGetProperty("station", out var t) && t.ValueKind == JsonValueKind.String) cfg.Station = t.GetString() ?? cfg.Station;
        // stationId overrides station. A number keeps its raw text, so 12 becomes "12". A JSON
        // null is not a number, GetString returns null and the previous value is kept.
        if (r.TryGetProperty("stationId", out var stationId)) cfg.Station = stationId.ValueKind != JsonValueKind.Number ? (stationId.GetString() ?? cfg.Station) : stationId.GetRawText();
        if (r.TryGetProperty("adminAuth", out var aa)) cfg.AdminAuth = JsonNode.Parse(aa.GetRawText());
        if (r.TryGetProperty("staffAuth", out var sa)) cfg.StaffAuth = JsonNode.Parse(sa.GetRawText());
        if (acc?.Sid != null) cfg.Sid = acc.Sid;
        cfg.Enabled = true;
        Store.Save("config.json", cfg);
        Console.WriteLine("Enrolled. Staff/admin unlock tokens from the server will now be accepted.");
        return 0;
    }

    /// <summary>
    /// Only the first occurrence of the flag counts. Example: for ["enroll","--server"], i is 1 and
    /// 2 &lt; 2 is false, so the result is null.
    /// </summary>
    static string Arg(string[] args, string n) { int i = Array.IndexOf(args, n); return i >= 0 && i + 1 < args.Length ? args[i + 1] : null; }
}

// PC service: applies locks while the player user is active; reverts to originals otherwise.
sealed class LockService : ServiceBase
{
    /// <summary>
    /// Cancelling this stops Serve from creating further pipe instances.
    /// </summary>
    readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Serializes the timer reapply, each pipe request and the stop cleanup, so the Handler is
    /// never used by two threads at once.
    /// </summary>
    readonly object gate = new();
    readonly WinSessions sessions = new();
    Thread worker; Timer timer; Handler handler; WinRegistry reg; byte[] replyKey;
    long quietUntil; // unix ms until which periodic reapply is skipped
    /// <summary>
    /// Trustee of the pipe's read/write entry. "SY" is the SDDL alias for LocalSystem, so before a
    /// valid SID is known that entry only repeats SYSTEM's access.
    /// </summary>
    string pipeSid = "SY";

    /// <summary>
    /// CanHandleSessionChangeEvent must be set for OnSessionChange to be called.
    /// </summary>
    public LockService() { ServiceName = Program.ServiceName; CanStop = true; CanHandleSessionChangeEvent = true; CanShutdown = true; }

    /// <summary>
    /// On failure the cleaned message is also written to start-error.txt in the data folder, and
    /// the exception is rethrown so the start is reported as failed.
    /// </summary>
    protected override void OnStart(string[] args)
    {
        try { StartInner(); Log.Instance.Info("service started"); }
        catch (Exception ex)
        {
            string msg = Acl.CleanError(ex); Log.Instance.Error("service start failed", ex);
            try { File.WriteAllText(Path.Combine(Store.Dir, "start-error.txt"), msg); } catch { }
            throw new InvalidOperationException(msg, ex);
        }
    }

    /// <summary>
    /// Order matters. The folder is secured and the files loaded, leftovers are cleared, the reply
    /// key is prepared and the account resolved. Only then are the registry wrapper and the Handler
    /// built on the resulting SID.
    /// </summary>
    void StartInner()
    {
        Store.EnsureProtected();
        var cfg = Store.Load<Config>("config.json");
        var st = Store.Load<State>("state.json");
        if (cfg.Items == null || cfg.Items.Count == 0) cfg.Items = Hive.DefaultItems();
        if (!cfg.Items.ContainsKey("downloads")) cfg.Items["downloads"] = true;
        st.CustomerSession = false;
        try { BrowserPolicies.ClearLeftoverRestrictions(); } catch (Exception ex) { Log.Instance.Error("boot clear download policy failed", ex); }
        string keyPath = Path.Combine(AppContext.BaseDirectory, "lock-reply.key");
        // keyPath switches to the Program Files location only after its directory exists.
        try { Directory.CreateDirectory(Path.GetDirectoryName(Program.ReplyKeyPath)); keyPath = Program.ReplyKeyPath; } catch { }
        replyKey = Store.ReplyKey(keyPath);
        var accounts = new WinAccounts();
        var (acc, adopted, _, _) = Target.Resolve(cfg, accounts);
        // The config is written only when the resolved SID was adopted or differs from the cached
        // one.
        if (acc?.Sid != null && (adopted || cfg.Sid != acc.Sid)) { cfg.Sid = acc.Sid; Store.Save("config.json", cfg); }
        pipeSid = Policy.ValidSid(cfg.Sid) ? cfg.Sid : "SY";
        reg = new WinRegistry(cfg.Sid, sessions, cfg.UserName);
        // The config-save callback also runs UpdatePipeSid, so a SID resolved later reaches the
        // pipe ACL for the next pipe instance.
        handler = new Handler(cfg, accounts, reg, st, () => { Store.Save("config.json", cfg); UpdatePipeSid(cfg); }, () => Store.Save("state.json", st),
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), replyKey,
            new EnrollHttp());
        bool active = acc?.Sid != null && sessions.UserHasSession(acc.Sid, cfg.UserName);
        // Example: start at t=0 gives quietUntil=20000. The first tick at 5000 is skipped, and the
        // next at 35000 runs.
        if (active) quietUntil = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 20000;
        else
        {
            // No lock session for the player account: a restart/reboot here must still clear the
            // machine download block left by an earlier session.
            try { handler.Reapply(); } catch (Exception ex) { Log.Instance.Error("boot reapply (clear idle download policy)", ex); }
        }
        worker = new Thread(Serve) { IsBackground = true }; worker.Start();
        timer = new Timer(_ =>
        {
            lock (gate)
            {
                try
                {
                    if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < quietUntil) return;
                    var result = handler.Reapply();
                    // Policy is broadcast only when the Handler's result reports ok as true.
                    if (result["ok"]?.GetValue<bool>() == true) { try { Refresh.PolicyChanged(); } catch { } }
                }
                catch (Exception ex) { Log.Instance.Error("reapply failed", ex); }
            }
        }, null, active ? 5000 : 3000, 30000);
    }

    protected override void OnSessionChange(SessionChangeDescription c)
    {
        Log.Instance.Info("session change " + c.Reason + " id=" + c.SessionId);
        // Every session change, such as logon, logoff or lock, pushes periodic reapply back by 20
        // seconds; the timer keeps ticking but returns early.
        quietUntil = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 20000;
        base.OnSessionChange(c);
    }

    protected override void OnShutdown()
    {
        Log.Instance.Info("system shutdown");
        // ServiceBase does not call OnStop at system shutdown, so the same cleanup is run here.
        OnStop();
        base.OnShutdown();
    }

    protected override void OnStop()
    {
        Log.Instance.Info("service stopping");
        // Disposing the timer stops new ticks; a tick already running finishes before the cleanup
        // below, because both take gate.
        cts.Cancel(); timer?.Dispose();
        try
        {
            lock (gate)
            {
                // Do not leave the machine-wide download block behind when the lock service stops.
                if (handler != null) { try { handler.ClearMachineDownloads(); } catch { } }
                BrowserPolicies.ClearLeftoverRestrictions();
            }
        }
        catch (Exception ex) { Log.Instance.Error("stop clear download policy failed", ex); }
    }

    void UpdatePipeSid(Config cfg)
    {
        // Ignores invalid or unchanged SIDs. The connected pipe instance keeps its old descriptor,
        // and Create uses the new SID on the next loop.
        if (Policy.ValidSid(cfg.Sid) && cfg.Sid != pipeSid) { pipeSid = cfg.Sid; reg?.SetSid(cfg.Sid); }
    }

    /// <summary>
    /// D:P makes the DACL protected. The deny entry for network logons comes first, so it takes
    /// precedence even for administrators connecting over the network.
    /// </summary>
    string Sddl() => "D:P(D;;GA;;;NU)(A;;GA;;;SY)(A;;GA;;;BA)(A;;GRGW;;;" + pipeSid + ")"; // network logons denied; the player account gets read/write

    /// <summary>
    /// Serves one client per pipe instance. It reads one request, handles it under gate, writes the
    /// reply followed by a newline and waits for the drain so the client can read before the
    /// instance is disposed.
    /// </summary>
    void Serve()
    {
        bool first = true;
        while (!cts.IsCancellationRequested)
        {
            try
            {
                using var server = Create(first); first = false;
                server.WaitForConnection();
                Native.GetNamedPipeClientProcessId(server.SafePipeHandle, out uint pid);
                var buf = new byte[8193]; int total = 0, n;
                // Reading stops on a full buffer or when a chunk ends in a newline; a newline in
                // the middle of a chunk does not stop it. Example: a 10-byte line arriving in one
                // read gives total=10 and buf[9]=0x0A, so the loop breaks.
                while (total < buf.Length && (n = server.Read(buf, total, buf.Length - total)) > 0) { total += n; if (buf[total - 1] == 0x0A) break; }
                string replyJson;
                lock (gate) { replyJson = handler.HandleRaw(Encoding.UTF8.GetString(buf, 0, total).TrimEnd('\n')); }
                var resp = Encoding.UTF8.GetBytes(replyJson + "\n");
                server.Write(resp, 0, resp.Length); server.Flush(); server.WaitForPipeDrain();
                try { Refresh.PolicyChanged(); } catch { }
            }
            catch (Exception) when (!cts.IsCancellationRequested)
            {
                // first stays true only if the very first Create threw. For example, when another
                // process already holds the name, the service stops after 5 seconds; later
                // failures just retry after 200 ms.
                Thread.Sleep(first ? 5000 : 200);
                // The pipe could not be created on the first attempt: stop the service.
                if (first) { base.Stop(); break; }
            }
        }
    }

    NamedPipeServerStream Create(bool first)
    {
        // 1 is the SDDL revision, and the resulting descriptor is freed in the finally block
        // whether or not creation succeeds.
        if (!Native.ConvertStringSecurityDescriptorToSecurityDescriptorW(Sddl(), 1, out var psd, IntPtr.Zero)) throw new InvalidOperationException("SDDL");
        try
        {
            var sa = new Native.SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<Native.SECURITY_ATTRIBUTES>(), lpSecurityDescriptor = psd };
            // The first-instance flag makes creation fail when the name is already taken, so
            // another process cannot own the pipe first.
            uint open = 0x3 /*PIPE_ACCESS_DUPLEX*/ | (first ? 0x00080000u /*FIRST_PIPE_INSTANCE*/ : 0);
            uint mode = 0x0 /*PIPE_TYPE_BYTE*/ | 0x8 /*PIPE_REJECT_REMOTE_CLIENTS*/;
            // Up to 4 instances are allowed, each with 8192-byte in and out buffers and the
            // default timeout.
            var h = Native.CreateNamedPipeW(Program.PipeName, open, mode, 4, 8192, 8192, 0, ref sa);
            if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateNamedPipe");
            // Ownership of the handle passes to the stream, which is synchronous and not yet
            // connected.
            return new NamedPipeServerStream(PipeDirection.InOut, false, false, h);
        }
        finally { Native.LocalFree(psd); }
    }
}

// Registry used while the player account is not resolved: every access fails.
sealed class NullRegistry : IRegistry
{
    /// <summary>
    /// Returns a do-nothing disposable so callers' using blocks still work; only the actual reads
    /// and writes throw.
    /// </summary>
    public IDisposable EnterHive() => new Noop();
    public object Read(Op o) => throw new InvalidOperationException("player account not resolved yet");
    public void Set(Op o) => throw new InvalidOperationException("player account not resolved yet");
    public void Delete(Op o) => throw new InvalidOperationException("player account not resolved yet");
    sealed class Noop : IDisposable { public void Dispose() { } }
}

// Tells running apps and the shell to re-read policy/environment; best effort.
static class Refresh
{
    public static void PolicyChanged()
    {
        // 0xFFFF broadcasts to all top-level windows. Flag 0x0002 skips hung windows, and each
        // window gets at most 1000 ms.
        try { Native.SendMessageTimeoutW((IntPtr)0xFFFF, 0x1A /*WM_SETTINGCHANGE*/, IntPtr.Zero, "Policy", 0x0002, 1000, out _); } catch { }
        try { Native.SendMessageTimeoutW((IntPtr)0xFFFF, 0x1A, IntPtr.Zero, "Environment", 0x0002, 1000, out _); } catch { }
        // A service's broadcast reaches only windows in its own session, so the same messages are
        // repeated from inside the console user's session.
        try { InUserSession(); } catch { }
    }

    static void InUserSession()
    {
        uint session = Native.WTSGetActiveConsoleSessionId();
        // uint.MaxValue means no session is attached to the console; a failed token query means
        // nobody is signed in there.
        if (session == uint.MaxValue) return;
        if (!Native.WTSQueryUserToken(session, out var token)) return;
        try
        {
            var si = new Native.STARTUPINFO { cb = Marshal.SizeOf<Native.STARTUPINFO>(), desktop = "winsta0\\default" };
            var cmd = "powershell.exe -NoProfile -WindowStyle Hidden -Command \"Add-Type -TypeDefinition 'using System;using System.Runtime.InteropServices;public class N{[DllImport(\\\"user32.dll\\\",CharSet=CharSet.Unicode)]public static extern IntPtr SendMessageTimeout(IntPtr h,uint m,IntPtr w,string l,uint f,uint t,out IntPtr r);}' ; [void][N]::SendMessageTimeout([IntPtr]0xffff,0x1A,[IntPtr]::Zero,'Policy',2,1000,[ref]([IntPtr]::Zero)); [void][N]::SendMessageTimeout([IntPtr]0xffff,0x1A,[IntPtr]::Zero,'Environment',2,1000,[ref]([IntPtr]::Zero))\"";
            // The PowerShell process runs with the user's token on the interactive desktop, and
            // flag 0x08000000 gives it no console window. The service does not wait for it and
            // only closes the returned handles.
            Native.CreateProcessAsUserW(token, null, cmd, IntPtr.Zero, IntPtr.Zero, false, 0x08000000, IntPtr.Zero, null, ref si, out var pi);
            if (pi.process != IntPtr.Zero) Native.CloseHandle(pi.process);
            if (pi.thread != IntPtr.Zero) Native.CloseHandle(pi.thread);
        }
        finally { Native.CloseHandle(token); }
    }
}

sealed class Store
{
    /// <summary>
    /// All config, state and key files live directly in this folder.
    /// </summary>
    public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalleTra");
    static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    /// <summary>
    /// Refuses a folder that is a reparse point or has an untrusted owner. It then rewrites the
    /// access rules and refuses any reparse-point entry directly inside.
    /// </summary>
    public static void EnsureProtected()
    {
        var di = new DirectoryInfo(Dir);
        if (!di.Exists) { Directory.CreateDirectory(Dir); di.Refresh(); }
        if (di.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new UnauthorizedAccessException("session-lock data folder is a reparse point");
        var owner = di.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        bool adoptableBuiltinAdmin = false;
        // An untrusted owner can still be accepted when it is an existing local administrator
        // account; a failed lookup means it is not accepted.
        if (owner != null && !Acl.OwnerTrusted(owner.Value, false))
        {
            try { var a = new WinAccounts().LookupBySid(owner.Value); adoptableBuiltinAdmin = a.Exists && a.IsAdmin; }
            catch { adoptableBuiltinAdmin = false; }
        }
        if (!Acl.OwnerTrusted(owner?.Value, adoptableBuiltinAdmin)) throw new UnauthorizedAccessException("session-lock data folder has an untrusted owner; delete C:\\ProgramData\\GalleTra as an administrator and retry");
        // Explicit access rules only; the folder owner is never changed.
        di.SetAccessControl(AccessRulesOnly(di));
        foreach (var e in di.GetFileSystemInfos()) if (e.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new UnauthorizedAccessException("reparse point in session-lock data folder");
    }

    static readonly SecurityIdentifier System_ = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    static readonly SecurityIdentifier Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    public static System.Security.AccessControl.DirectorySecurity AccessRulesOnly(DirectoryInfo di)
    {
        // Throws if the Acl settings ask for an owner change, which keeps this method to access
        // rules only.
        if (Acl.SetOwner || Acl.PersistOwnerSection) throw new InvalidOperationException("ACL policy must not set or persist a folder owner");
        var ds = di.GetAccessControl(System.Security.AccessControl.AccessControlSections.Access);
        // Protects the DACL and drops inherited entries; all explicit rules are then removed,
        // leaving SYSTEM and Administrators as the only grants, inherited by children.
        ds.SetAccessRuleProtection(true, false);
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in ds.GetAccessRules(true, true, typeof(SecurityIdentifier))) ds.RemoveAccessRule(rule);
        foreach (var sid in new[] { System_, Admins }) ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(sid, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        return ds;
    }

    static string P(string n) => Path.Combine(Dir, n);

    public static T Load<T>(string n) where T : new()
    {
        var p = P(n);
        // A missing file or a JSON null yields a fresh T; malformed JSON throws.
        return File.Exists(p) ? JsonSerializer.Deserialize<T>(File.ReadAllText(p)) ?? new T() : new T();
    }
    public static void Save<T>(string n, T v)
    {
        // The new content goes to a .tmp file and is then swapped in, so a failed write leaves the
        // previous file intact.
        var p = P(n); var tmp = p + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(v, J));
        if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
    }

    /// <summary>
    /// 32 random bytes are created on first use and kept raw in the data folder. Every call
    /// rewrites the lowercase hex copy at publicOut and ignores failures there. An existing file is
    /// used at whatever length it has.
    /// </summary>
    public static byte[] ReplyKey(string publicOut)
    {
        var p = P("reply.key");
        byte[] k = File.Exists(p) ? File.ReadAllBytes(p) : System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        if (!File.Exists(p)) { string t = p + ".tmp"; File.WriteAllBytes(t, k); File.Move(t, p); }
        try { File.WriteAllText(publicOut, Convert.ToHexString(k).ToLowerInvariant()); } catch { }
        return k;
    }
}
