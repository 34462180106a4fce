/*
 * Handles requests from the named pipe. HandleRaw checks each request's size, nonce, field names
 * and command, sends it to Handle, and signs the reply body with the request nonce. Handle first
 * resolves the target account and the effective lock set, then changes grants, the customer
 * session or the items according to the action, and calls Apply. Apply writes the planned registry
 * values, machine values first and then user values inside the entered hive, and records each
 * value's prior state the first time it is touched. Restore later writes back or deletes those
 * recorded values. Config and State are changed in place and saved through the saveCfg and
 * saveState callbacks.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalleTec.Lock;

/// <summary>
/// The pipe request handler. Given a request it returns a response and updates config and state
/// through its collaborators. This keeps the protocol, the auth gate and the apply/restore state
/// machine testable against a fake registry.
/// </summary>
public sealed class Handler
{
    /// <summary>
    /// A nonce must be 16 to 64 characters, each a letter, digit, underscore or hyphen.
    /// </summary>
    private static readonly Regex NonceRe = new("^[A-Za-z0-9_-]{16,64}$", RegexOptions.CultureInvariant);

    private readonly Config cfg;
    private readonly IAccounts acct;
    private readonly IRegistry reg;
    private readonly State st;
    /// <summary>
    /// Persistence callbacks. This class never writes files itself, so a change is stored only when
    /// one of these runs.
    /// </summary>
    private readonly Action saveCfg;
    private readonly Action saveState;
    /// <summary>
    /// Current time in milliseconds, compared against Grant.UntilMs.
    /// </summary>
    private readonly Func<long> now;
    private readonly byte[] replyKey;
    /// <summary>
    /// Optional. When it is null, every enroll request fails.
    /// </summary>
    private readonly IEnroller? enroller;

    public Handler(Config cfg, IAccounts acct, IRegistry reg, State st, Action saveCfg, Action saveState, Func<long> now, byte[] replyKey, IEnroller? enroller = null)
    {
        this.cfg = cfg; this.acct = acct; this.reg = reg; this.st = st;
        this.saveCfg = saveCfg; this.saveState = saveState; this.now = now; this.replyKey = replyKey;
        this.enroller = enroller;
    }

    /// <summary>
    /// Checked against the string length of the raw request, before any parsing.
    /// </summary>
    public const int MaxRequestBytes = 8192;

    /// <summary>Raw wire form: request JSON -> {"body":"<resp JSON>","sig":"<hex>"}.
    /// Every reply is signed with the request nonce, failures included.</summary>
    public string HandleRaw(string raw)
    {
        // Starts empty so a failure before a valid nonce is read is still signed, with an empty
        // nonce.
        var nonce = "";
        JsonObject resp;
        try
        {
            if (raw.Length > MaxRequestBytes) throw new ArgumentException("request too large");
            var req = (JsonNode.Parse(raw) as JsonObject) ?? throw new ArgumentException("bad request");
            nonce = StringField(req, "nonce") ?? "";
            // An invalid nonce is cleared before failing, so the failure reply is never signed
            // with that nonce.
            if (!NonceRe.IsMatch(nonce)) { nonce = ""; throw new ArgumentException("bad nonce"); }
            // Any field name outside Policy.RequestFields rejects the whole request, not just that
            // field.
            if (req.Any(kv => !Policy.RequestFields.Contains(kv.Key))) throw new ArgumentException("bad request");
            var action = StringField(req, "action") ?? "";
            if (!Policy.Commands.Contains(action)) throw new ArgumentException("bad request");
            resp = Handle(action, req);
        }
        catch (Exception e) { resp = FailObj(Acl.CleanError(e)); }

        // The body is sent as a string, so the signature covers exactly the text the client
        // receives.
        var body = resp.ToJsonString();
        var sig = Tokens.SignReply(nonce, body, replyKey);
        return new JsonObject { ["body"] = body, ["sig"] = sig }.ToJsonString();
    }

    /// <summary>String field of the request; null when missing or not a string.</summary>
    private static string? StringField(JsonObject req, string k)
    {
        // Numbers, booleans and JSON null all fail here, so {"nonce":123} gives null.
        if (req[k] is JsonValue v && v.TryGetValue<string>(out var s)) return s;
        return null;
    }

    /// <summary>Stateless failure response (no lastError persist) — used when <see cref="HandleRaw"/>
    /// must reply but must not touch State (e.g. bad framing).</summary>
    private static JsonObject FailObj(string err) => new()
    {
        ["ok"] = false, ["enforced"] = false, ["error"] = err, ["service"] = "ok",
    };

    /// <summary>
    /// Sets LastError in both state and config but saves only state. Config's copy is stored on the
    /// next saveCfg.
    /// </summary>
    private JsonObject Fail(string err) { st.LastError = err; cfg.LastError = err; saveState(); return FailObj(err); }

    private JsonObject LockedJson(Dictionary<string, bool> locked)
    {
        var o = new JsonObject();
        foreach (var (k, v) in locked) o[k] = v;
        return o;
    }

    /// <summary>Resolve the target account and its effective lock set, dropping expired grants.</summary>
    private (Account acc, Dictionary<string, bool> locked)? ResolveOrFail(out JsonObject? fail)
    {
        fail = null;
        // Checked before the account is resolved, so a disabled service never updates the cached
        // SID.
        if (!cfg.Enabled) { fail = Fail("session lock service is disabled"); return null; }

        var (acc, resolved, _, err) = Target.Resolve(cfg, acct);
        // The cached SID and name are refreshed when Resolve reports a resolve or returns a
        // different SID. An empty SID is never stored.
        if (acc != null && (resolved || cfg.Sid != acc.Sid) && !string.IsNullOrEmpty(acc.Sid))
        {
            cfg.Sid = acc.Sid;
            if (!string.IsNullOrEmpty(acc.Name)) cfg.UserName = acc.Name;
            saveCfg();
        }
        // Comes after the SID update, so a resolved account is cached even when Resolve also
        // returns an error.
        if (err != null || acc == null) { fail = Fail(err ?? "player account not found"); return null; }

        var t = now();
        // A grant whose UntilMs equals now counts as expired. The removal is saved only by a later
        // saveState.
        st.Grants.RemoveAll(g => g.UntilMs <= t);
        // An empty item map falls back to the defaults.
        var locked = Policy.Effective(cfg.Items.Count > 0 ? cfg.Items : Hive.DefaultItems(), st.Grants, t, st.CustomerSession);
        return (acc, locked);
    }

    /// <summary>
    /// Null arguments become JSON null nodes, which StringField treats as missing.
    /// </summary>
    public JsonObject Handle(string action, string? token, string? password, string? code)
        => Handle(action, new JsonObject { ["token"] = token, ["password"] = password, ["code"] = code });

    /// <summary>Boolean field that also accepts JSON ints (1/0) and the strings "1"/"true";
    /// defaults when missing.</summary>
    private bool Flag(JsonObject req, string k, bool fallback = false)
    {
        // A JSON null or a missing key is not a JsonValue, so the fallback is used. For example 1
        // gives true, "TRUE" gives true and "yes" gives false.
        if (req[k] is JsonValue v)
        {
            if (v.TryGetValue<bool>(out var b)) return b;
            if (v.TryGetValue<int>(out var i)) return i != 0;
            if (v.TryGetValue<string>(out var s)) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        return fallback;
    }

    /// <summary>Effective lock set from the configured items, the active grants and the customer session.</summary>
    private Dictionary<string, bool> EffectiveLocked() =>
        Policy.Effective(cfg.Items.Count > 0 ? cfg.Items : Hive.DefaultItems(), st.Grants, now(), st.CustomerSession);

    public JsonObject Handle(string action, JsonObject req)
    {
        // Runs before ResolveOrFail, so enrolling works while the service is disabled or the
        // account is unresolved.
        if (action == "enroll")
            return Enroll(StringField(req, "password"), StringField(req, "server"),
                          StringField(req, "stationToken"));

        var resolved = ResolveOrFail(out var fail);
        if (resolved == null) return fail!;
        var (acc, _) = resolved.Value;
        // The lock set from ResolveOrFail is discarded and computed again at the current time.
        var locked = EffectiveLocked();
        var sid = acc.Sid;

        var token = StringField(req, "token");
        var password = StringField(req, "password");
        var code = StringField(req, "code");

        if (action == "status") return Status(locked);

        // Clears every grant, temporary unlocks included. The change is saved by the saveState
        // inside Apply.
        if (action == "lock") { st.Grants.Clear(); if (req.ContainsKey("customer")) st.CustomerSession = Flag(req, "customer"); locked = EffectiveLocked(); return Apply(locked); }
        if (action == "customer") { st.CustomerSession = Flag(req, "customer"); saveState(); return Apply(EffectiveLocked()); }
        if (action == "set-downloads")
        {
            // This makes cfg.Items non-empty, so from then on the default items no longer fill in
            // the rest.
            cfg.Items["downloads"] = Flag(req, "downloads");
            saveCfg();
            return Apply(EffectiveLocked());
        }
        if (action == "apply-policy")
        {
            // Config is saved only when verification does not throw. An ArgumentException becomes
            // a refusal, and any other exception reaches HandleRaw's catch.
            try { Tokens.VerifyPolicy(token, cfg, now(), sid); saveCfg(); }
            catch (ArgumentException e) { return Fail("policy refused: " + e.Message); }
            if (req.ContainsKey("customer")) st.CustomerSession = Flag(req, "customer");
            locked = EffectiveLocked();
            return Apply(locked);
        }

        if (action == "unlock")
        {
            // An HMAC key that parses is required before any unlock method, admin password and
            // staff code included.
            if (Tokens.ParseKey(cfg.HmacKeyHex) == null) return Fail("Session locks not enrolled yet — enroll from the admin account");
            Grant grant;
            // Methods are tried in order: token, then admin password, then staff code. When code
            // is absent, a password that fails as admin is tried again as a staff code.
            if (!string.IsNullOrEmpty(token))
            {
                try { grant = Tokens.VerifyUnlock(token, cfg, st, now(), sid); }
                catch (ArgumentException e) { return Fail("unlock refused: " + e.Message); }
            }
            else if (!string.IsNullOrEmpty(password) && Auth.VerifyAdmin(password, cfg.AdminAuth))
            {
                // 12h timebox.
                grant = new Grant { Items = Policy.Items, UntilMs = now() + Tokens.MaxUnlockMs };
            }
            else if (!string.IsNullOrEmpty(code ?? password) && Auth.VerifyStaff(code ?? password, cfg.StaffAuth) != null)
            {
                // Staff code (no session token needed).
                grant = new Grant { Items = Policy.Items, UntilMs = now() + Tokens.MaxUnlockMs };
            }
            else if (!string.IsNullOrEmpty(password) || !string.IsNullOrEmpty(code))
                return Fail("unlock refused: wrong staff code or admin password");
            else return Fail("unlock refused: token, staff code or admin password required");
            // An unlock ends the customer session unless the request sets the flag explicitly.
            if (req.ContainsKey("customer")) st.CustomerSession = Flag(req, "customer");
            else st.CustomerSession = false;
            st.Grants.Add(grant);
            // The grant is saved before Apply, so it survives even if a registry write fails.
            saveState();
            locked = EffectiveLocked();
            return Apply(locked);
        }
        // Any other action that passed the command check lands here.
        return Fail("bad request");
    }

    private JsonObject Status(Dictionary<string, bool> locked)
    {
        var plan = Policy.Plan(locked);
        var mismatched = 0;
        foreach (var op in plan)
        {
            // Values are compared as strings. A read that throws counts as a mismatch, and Status
            // never writes.
            try { var v = reg.Read(op); if (v?.ToString() != op.Value?.ToString()) mismatched++; }
            catch { mismatched++; }
        }
        return new JsonObject
        {
            ["ok"] = true, ["enforced"] = mismatched == 0, ["mismatched"] = mismatched,
            ["locked"] = LockedJson(locked), ["sid"] = cfg.Sid, ["user"] = cfg.UserName,
            ["enrolled"] = Tokens.ParseKey(cfg.HmacKeyHex) != null, ["customerSession"] = st.CustomerSession,
            ["downloadsEnabled"] = cfg.Items.TryGetValue("downloads", out var d) && d,
            ["lastError"] = st.LastError, ["service"] = "ok",
        };
    }

    private void ApplyOne(Op o, List<string> failed)
    {
        var id = Policy.Id(o.Hive, o.Key, o.Name);
        try
        {
            // Only the first touch is recorded, so a later apply cannot replace the pre-lock value
            // with a locked one.
            if (!st.Snapshot.ContainsKey(id))
            {
                var original = reg.Read(o);
                // null marks a value that was absent, and Restore deletes it again.
                st.Snapshot[id] = original == null ? null : JsonSerializer.Serialize(original);   // first time we touch it
            }
            // A null planned value means delete.
            if (o.Value == null) reg.Delete(o); else reg.Set(o);
            var readback = reg.Read(o);
            // Each write is checked by reading it back. A value that does not read back as written
            // is added to failed.
            if (o.Value == null ? readback != null : readback?.ToString() != o.Value.ToString()) failed.Add(id);
        }
        catch { failed.Add(id); }
    }

    private JsonObject Apply(Dictionary<string, bool> locked)
    {
        var failed = new List<string>();
        var plan = Policy.Plan(locked);
        st.LastError = null;

        // Machine values are written without entering the user hive.
        foreach (var o in plan.Where(o => o.Hive == "machine")) ApplyOne(o, failed);
        // HKCU via the loaded hive. Mount failures must not be reported as a clean apply.
        try
        {
            // User values are written only inside this disposable scope. If entering the hive
            // throws, no user value is written.
            using var _ = reg.EnterHive();
            foreach (var o in plan.Where(o => o.Hive == "user")) ApplyOne(o, failed);
        }
        catch (Exception ex)
        {
            // Every user value is marked failed, without duplicates, because none of them were
            // written.
            foreach (var o in plan.Where(o => o.Hive == "user"))
            {
                var id = Policy.Id(o.Hive, o.Key, o.Name);
                if (!failed.Contains(id)) failed.Add(id);
            }
            st.LastError = Acl.CleanError(ex);
        }

        // Keep the mount error when exactly the user values failed; otherwise report the count.
        st.LastError = failed.Count > 0 ? (st.LastError != null && failed.Count == plan.Count(o => o.Hive == "user") ? st.LastError : $"could not write {failed.Count} value(s)") : null;
        // The line above keeps the mount error only when the failure count equals the number of
        // user ops. For example, 3 failed user ops and no machine failure keep the mount message,
        // while one extra machine failure gives "could not write 4 value(s)".
        cfg.LastError = st.LastError;
        // Also stores the snapshot entries and grant changes made during this request.
        saveState();
        return new JsonObject
        {
            ["ok"] = failed.Count == 0, ["enforced"] = failed.Count == 0, ["locked"] = LockedJson(locked),
            ["sid"] = cfg.Sid, ["user"] = cfg.UserName, ["error"] = st.LastError,
            ["service"] = "ok", ["mismatched"] = failed.Count,
        };
    }

    /// <summary>Re-apply the cached policy (startup / logon / periodically). When the account cannot be
    /// resolved and no customer session is open, the machine downloads restriction is cleared (best effort).</summary>
    public JsonObject Reapply()
    {
        var resolved = ResolveOrFail(out var fail);
        if (resolved == null)   // not enrolled / account missing / service disabled
        {
            // The downloads restriction is cleared only when no customer session is open. Any
            // exception is ignored.
            if (!st.CustomerSession)
            {
                try
                {
                    Policy.ClearMachineDownloadRestrictions(reg);
                    saveState();
                }
                catch { /* best effort */ }
            }
            // This failure has already recorded LastError through Fail.
            return fail!;
        }
        return Apply(resolved.Value.locked);
    }

    /// <summary>Remove the machine downloads restriction.</summary>
    public int ClearMachineDownloads() => Policy.ClearMachineDownloadRestrictions(reg);

    private JsonObject Enroll(string? password, string? server, string? stationToken)
    {
        // Checks run in this order, so a missing enroller is reported before any input problem.
        if (enroller == null) return Fail("enroll is only available from the session-lock service");
        if (string.IsNullOrEmpty(password)) return Fail("Type the PC admin password");
        if (!Acl.ValidEnrollServer(server)) return Fail("Server URL is missing or not https");
        if (string.IsNullOrEmpty(stationToken) || stationToken!.Length < 16)
            return Fail("This PC is not paired yet. Sign in as RalleTec, connect the station, then enroll.");

        EnrollResult res;
        try
        {
            // Only a SID that passes Policy.ValidSid is sent as a hint.
            var sidHint = Policy.ValidSid(cfg.Sid) ? cfg.Sid : null;   // only a valid hint
            res = enroller.Enroll(server!.TrimEnd('/'), stationToken!, password!, cfg.UserName, sidHint);
        }
        catch (Exception e) { return Fail("Enroll failed: " + Acl.CleanError(e)); }
        if (!res.Ok) return Fail(string.IsNullOrEmpty(res.Error) ? "Enroll failed" : res.Error!);
        // The key is checked before anything is stored, so a failed enrollment leaves the config
        // unchanged.
        if (Tokens.ParseKey(res.HmacKey!) == null) return Fail("Server did not return a valid HMAC key");

        cfg.HmacKeyHex = res.HmacKey!;
        cfg.Server = server!.TrimEnd('/');
        cfg.StationToken = stationToken!;
        if (!string.IsNullOrEmpty(res.Station)) cfg.Station = res.Station!;
        // The auth settings are replaced only when the server returns them, so existing ones are
        // kept otherwise.
        if (res.AdminAuth != null) cfg.AdminAuth = res.AdminAuth;
        if (res.StaffAuth != null) cfg.StaffAuth = res.StaffAuth;
        // A successful enrollment also turns the service back on.
        cfg.Enabled = true;
        cfg.LastError = null;
        saveCfg();
        return new JsonObject { ["ok"] = true, ["enforced"] = false, ["enrolled"] = true,
            ["service"] = "ok", ["sid"] = cfg.Sid, ["user"] = cfg.UserName };
    }

    /// <summary>Restore snapshotted values at disable/uninstall. Restored values leave the snapshot;
    /// a machine DownloadRestrictions value that is our own is deleted instead of written back.
    /// Returns the ids of values that could not be confirmed restored.</summary>
    public static List<string> Restore(IRegistry reg, State st, bool restoreUser = true, bool restoreMachine = true)
    {
        var failed = new List<string>();
        // Using a null resource is allowed, so the hive is entered only when user values are being
        // restored.
        using (restoreUser ? reg.EnterHive() : null)
        {
            // Iterates over a copy because restored entries are removed from the snapshot during
            // the loop.
            foreach (var (id, json) in st.Snapshot.ToList())
            {
                var parts = id.Split('|');
                // Malformed or disallowed ids are skipped and stay in the snapshot.
                if (parts.Length != 3 || !Policy.Allowed(parts[0], parts[1], parts[2])) continue;

                object? value = null;
                if (json != null)
                {
                    var el = JsonSerializer.Deserialize<JsonElement>(json);
                    // Numbers are restored as 32-bit integers and anything else as strings.
                    value = el.ValueKind == JsonValueKind.Number ? el.GetInt32() : el.GetString();
                }
                var op = new Op(parts[0], parts[1], parts[2], value, "");
                // Skipped hives keep their entries, so a later call can still restore them.
                if (op.Hive == "user" && !restoreUser) continue;
                if (op.Hive == "machine" && !restoreMachine) continue;
                // Our own downloads restriction is deleted rather than written back.
                if (op.Hive == "machine" && op.Name == "DownloadRestrictions" && Policy.IsOurDownloadRestriction(op.Value))
                    op = new Op(op.Hive, op.Key, op.Name, null, "downloads");

                try
                {
                    if (op.Value == null) reg.Delete(op); else reg.Set(op);
                    var readback = reg.Read(op);
                    // Only confirmed values leave the snapshot, so calling Restore again retries
                    // just the failures.
                    if (op.Value == null ? readback != null : readback?.ToString() != op.Value.ToString()) failed.Add(id);
                    else st.Snapshot.Remove(id);
                }
                catch { failed.Add(id); }
            }
            return failed;
        }
    }
}
