/*
 * Holds the fixed table of registry values the lock may write, and turns a per-item
 * locked/unlocked map into registry operations. Effective builds that map from the configured
 * items and any unexpired grants. Plan turns it into one op per table row, and an allowlist built
 * from the same rows checks each op. The two Clear methods read current values through the
 * injected IRegistry and delete only values equal to what the lock itself writes. Account checks
 * return an error string instead of throwing.
 */
using System.Text.RegularExpressions;

namespace RalleTec.Lock;

public sealed record Account(bool Exists, string Sid, string Name, bool IsAdmin, bool HiveLoaded, bool ProfileExists, string ProfilePath);

/// Pure logic. No registry, no SAM — those are injected.
public static class Policy
{
    public const string POL = @"Software\Microsoft\Windows\CurrentVersion\Policies";
    public const string SYS = @"Software\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string EXP = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    public const string CMD = @"Software\Policies\Microsoft\Windows\System";
    public const int DownloadRestrictionBlockAll = 3;
    public const string DownloadMarkerKey = @"Software\RalleTec\SessionLock";
    public const string DownloadMarkerName = "WroteDownloadRestrictions";

    /// <summary>
    /// Key order for AllOn, AllOff and Effective; every name here has at least one row in Rows.
    /// </summary>
    public static readonly string[] Items = ["controlpanel", "taskmgr", "cmd", "regedit", "run", "downloads"];
    public static readonly HashSet<string> ItemSet = new(Items, StringComparer.Ordinal);
    public static readonly HashSet<string> Commands =
        ["status", "lock", "unlock", "apply-policy", "enroll", "set-downloads", "customer"];
    public static readonly HashSet<string> RequestFields =
        ["action", "nonce", "token", "password", "code", "server", "stationToken", "customer", "downloads"];

    // The ONLY writable registry targets (hive, key, name, value, item). "downloads"
    // has no DisableCMD analog: it is browser *machine* policy — block downloads
    // while signed in, clear it again (only if unchanged) at login.
    private static readonly (string Hive, string Key, string Name, int Val, string Item)[] Rows =
    [
        ("user",    EXP, "NoControlPanel",       1, "controlpanel"),
        ("user",    SYS, "DisableTaskMgr",       1, "taskmgr"),
        ("user",    SYS, "DisableRegistryTools", 1, "regedit"),
        ("user",    CMD, "DisableCMD",           2, "cmd"),
        ("user",    SYS, "DisableCMD",           2, "cmd"),
        ("user",    EXP, "NoRun",                1, "run"),
        ("machine", @"Software\Policies\Google\Chrome", "DownloadRestrictions", DownloadRestrictionBlockAll, "downloads"),
        ("machine", @"Software\Policies\Microsoft\Edge", "DownloadRestrictions", DownloadRestrictionBlockAll, "downloads"),
        ("machine", @"Software\Policies\BraveSoftware\Brave", "DownloadRestrictions", DownloadRestrictionBlockAll, "downloads"),
    ];

    /// <summary>
    /// Ids come from Rows itself, so both DisableCMD rows give distinct entries because their keys
    /// differ.
    /// </summary>
    public static readonly HashSet<string> Allow =
        new(Rows.Select(r => Id(r.Hive, r.Key, r.Name)), StringComparer.Ordinal);

    /// <summary>
    /// The three browser policy keys, in row order; ClearMachineDownloadRestrictions probes exactly
    /// these.
    /// </summary>
    public static readonly string[] DownloadKeys =
        Rows.Where(r => r.Item == "downloads").Select(r => r.Key).ToArray();

    /// <summary>
    /// Example: "machine|Software\Policies\Microsoft\Edge|DownloadRestrictions"; '|' keeps hive,
    /// key and name apart.
    /// </summary>
    public static string Id(string hive, string key, string name) => $"{hive}|{key}|{name}";
    public static bool Allowed(string hive, string key, string name) => Allow.Contains(Id(hive, key, name));
    public static Dictionary<string, bool> AllOn() => Items.ToDictionary(k => k, _ => true);
    public static Dictionary<string, bool> AllOff() => Items.ToDictionary(k => k, _ => false);

    /// <summary>
    /// Emits an op for all nine rows whether or not the item is locked: locked rows carry their
    /// value and the rest carry null. Example: {cmd:true} gives two ops with 2 (both DisableCMD
    /// rows) and seven with null.
    /// </summary>
    public static List<Op> Plan(IReadOnlyDictionary<string, bool> locked)
    {
        var ops = Rows
            .Select(r =>
            {
                // An item missing from the map counts as unlocked.
                var on = locked.TryGetValue(r.Item, out var v) && v;
                return new Op(r.Hive, r.Key, r.Name, on ? r.Val : null, r.Item);
            })
            .ToList();
        // defense in depth: every op must be within the allowlist
        foreach (var o in ops)
            if (!Allowed(o.Hive, o.Key, o.Name))
                throw new InvalidOperationException("op outside allowlist");
        return ops;
    }

    public static Dictionary<string, bool> Effective(
        IReadOnlyDictionary<string, bool> configured, IEnumerable<Grant> grants, long now, bool customerSession = false)
    {
        // Keys outside Items are ignored, and missing keys become false.
        var eff = Items.ToDictionary(k => k, k => configured.TryGetValue(k, out var v) && v);
        // Only customer sessions get the browser download block.
        if (!customerSession) eff["downloads"] = false; // managed accounts stay normal
        // UntilMs must be strictly greater than now, so a grant ending exactly now no longer
        // applies. Grants only switch items off, and unknown item names are skipped.
        foreach (var g in grants.Where(g => g.UntilMs > now))
            foreach (var it in g.Items)
                if (ItemSet.Contains(it))
                    eff[it] = false;
        return eff;
    }

    /// <summary>
    /// Needs three sub-authorities after S-1-5-21 and a RID of 3 to 10 digits.
    /// </summary>
    private static readonly Regex SidRe = new(@"^S-1-5-21-\d{1,10}-\d{1,10}-\d{1,10}-\d{3,10}$", RegexOptions.CultureInvariant);

    public static int? Rid(string? sid)
    {
        if (sid is null) return null;
        // Takes the text after the last '-': "S-1-5-21-1-2-3-1001" gives 1001. It is null when
        // there is no dash past position 0 or the tail does not parse as an int.
        var i = sid.LastIndexOf('-');
        return i > 0 && int.TryParse(sid[(i + 1)..], out var r) ? r : null;
    }

    /// <summary>
    /// RID 500 matches the pattern, so it is excluded separately.
    /// </summary>
    public static bool ValidSid(string? s) => s is not null && SidRe.IsMatch(s) && Rid(s) != 500;

    /// <summary>
    /// A long is cast without a range check, and any other type gives null.
    /// </summary>
    public static int? AsDword(object? v) => v switch
    {
        int i => i,
        long l => (int)l,
        string s when int.TryParse(s, out var i) => i,
        _ => null,
    };

    public static bool IsOurDownloadRestriction(object? v) => AsDword(v) == DownloadRestrictionBlockAll;

    /// The only value-dependent command: remove DownloadRestrictions only when
    /// it is exactly our block-all. If anything else owns the key, leave it.
    public static int ClearMachineDownloadRestrictions(IRegistry reg)
    {
        var cleared = 0;
        foreach (var key in DownloadKeys)
        {
            // Value stays null because the op only addresses the value for Read and Delete.
            var probe = new Op("machine", key, "DownloadRestrictions", null, "downloads");
            // A missing value or any value other than 3 is left in place.
            if (!IsOurDownloadRestriction(reg.Read(probe))) continue;
            reg.Delete(probe);
            cleared++;
        }
        return cleared;
    }

    /// Logon sweep: remove our pinned lock policies from the user hive only when
    /// they still match exactly what RalleTec set at lock time.
    public static int ClearMatchingUserLocks(IRegistry reg)
    {
        // Planning with every user item locked gives each op the exact value a lock writes, which
        // is what the comparison needs.
        var locks = AllOn();
        locks["downloads"] = false; // browser policy belongs to customer-sessions only
        var cleared = 0;
        // The hive stays entered for the whole sweep and is released on return.
        using (reg.EnterHive())
        {
            foreach (var o in Plan(locks))
            {
                // Skips the browser rows, which are machine hive and carry null here anyway.
                if (o.Hive != "user" || o.Value is null) continue;
                var cur = reg.Read(new Op(o.Hive, o.Key, o.Name, null, o.Item));
                // Comparing string forms lets a stored "1" or 1 match an expected 1; a changed
                // value is left alone.
                if (cur is null || cur.ToString() != o.Value.ToString()) continue;
                reg.Delete(new Op(o.Hive, o.Key, o.Name, null, o.Item));
                cleared++;
            }
            return cleared;
        }
    }

    /// Account checks — pure. error == null means in principle OK to act on the account.
    public static string? GuardResolved(string expectedName, Account a)
    {
        // Checks run in order, and the first failure is returned.
        if (!a.Exists)
            return $"player account \"{expectedName}\" not found (create a standard user, then sign in once)";
        if (!ValidSid(a.Sid))
            return Rid(a.Sid) == 500 ? "refusing built-in Administrator (RID 500)" : "invalid SID";
        // An empty expected name skips this check, and case is ignored.
        if (!string.IsNullOrEmpty(expectedName) && !string.Equals(a.Name, expectedName, StringComparison.OrdinalIgnoreCase))
            return "account name changed";
        if (a.IsAdmin)
            return "pinned account is an administrator - refusing";
        // Either a loaded hive or an existing profile is enough.
        if (!a.HiveLoaded && !a.ProfileExists)
            return "RalleTec profile not created yet — sign in to the RalleTec account once, then sign out";
        return null;
    }
}
