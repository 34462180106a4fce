namespace RalleTec.Lock;

/// Decides which account the app pins (with cfg.Sid → name fallback).
public static class Target
{
    /// error != null => untargetable. sidGone: cached SID has no account -> re-enroll possible.
    public static (Account? Acct, bool Changed, bool SidGone, string? Error) Resolve(Config cfg, IAccounts acct)
    {
        // Falls back to "RalleTec" when no name is configured.
        var name = string.IsNullOrWhiteSpace(cfg.UserName) ? "RalleTec" : cfg.UserName;
        Account? a = null;
        var sidGone = false;
        // Any non-empty cached SID is tried, valid or not; an invalid one still goes through
        // GuardResolved after lookup.
        if (Policy.ValidSid(cfg.Sid) || !string.IsNullOrEmpty(cfg.Sid))
        {
            a = acct.LookupBySid(cfg.Sid);
            // A missing SID account falls through to the name lookup and marks sidGone.
            if (a is null || !a.Exists) { sidGone = true; a = null; }
        }
        a ??= acct.LookupByName(name);
        if (a is null || !a.Exists)
            return (null, sidGone, sidGone,
                sidGone
                    ? $"cached SID is gone; player account \"{name}\" not found (create it, then sign in once)"
                    : $"player account \"{name}\" not found (create a standard user, then sign in once)");
        var error = Policy.GuardResolved(name, a);
        // Changed is true when the cached SID vanished or resolves to a different SID than the one
        // found.
        var changed = sidGone || (!string.IsNullOrEmpty(cfg.Sid) && cfg.Sid != a.Sid);
        return (a, changed, sidGone, error);
    }
}
