/*
 * Checks HMAC-SHA256 tokens of the form base64url(JSON payload) "." base64url(signature), keyed by
 * the configured 32-byte key, and signs replies. VerifyUnlock turns an unlock token into a
 * time-limited Grant and stores its nonce in State to refuse reuse. VerifyPolicy replaces the
 * configured item map and policy revision. Each writes to Config or State only after all checks
 * pass, and either may copy auth blocks into Config. Rejections are thrown as ArgumentException.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RalleTec.Lock;

public static class Tokens
{
    /// <summary>
    /// 330,000 ms is 5.5 minutes.
    /// </summary>
    public const long MaxTokenLifeMs = 330_000;
    /// <summary>
    /// 12 hours is 43,200,000 ms.
    /// </summary>
    public const long MaxUnlockMs = 12L * 3600 * 1000;
    private static readonly Regex NonceRe = new(@"^[A-Za-z0-9_-]{16,64}$", RegexOptions.CultureInvariant);

    public static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] FromB64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: length 22 gets two '=' and length 24 gets none. A length with
        // remainder 1 stays invalid and throws.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// 32 raw bytes from base64url or hex. null on any invalid input.
    public static byte[]? ParseKey(string? hexOrB64)
    {
        var x = (hexOrB64 ?? "").Trim();
        // 64 hex characters give 32 bytes; anything else is tried as base64url.
        if (Regex.IsMatch(x, @"^[0-9a-fA-F]{64}$")) return Convert.FromHexString(x);
        try { var b = FromB64u(x); return b.Length == 32 ? b : null; }
        catch { return null; }
    }

    private static JsonObject Parse(string token, byte[] key)
    {
        var i = token.IndexOf('.');
        // The first '.' must sit at index 16 to 4000, so the head is at least 16 characters.
        if (i < 16 || i > 4000) throw new ArgumentException("malformed token");
        var head = token[..i];
        var sig = token[(i + 1)..];
        if (!Regex.IsMatch(head, @"^[A-Za-z0-9_-]+$") ||
            !Regex.IsMatch(sig, @"^[A-Za-z0-9_-]{43,86}$"))
            throw new ArgumentException("malformed token");
        // The MAC covers the ASCII head text, not the decoded JSON.
        var exp = B64u(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(head)));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(exp), Encoding.ASCII.GetBytes(sig)))
            throw new ArgumentException("bad signature");
        // Valid JSON that is not an object also ends up as "malformed token".
        try { return JsonNode.Parse(FromB64u(head))!.AsObject(); }
        catch { throw new ArgumentException("malformed token"); }
    }

    private static string S(JsonObject p, string k) => p[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static long L(JsonObject p, string k)
    {
        if (p[k] is JsonValue v)
        {
            // Missing or non-numeric fields give 0, and doubles are truncated (1.9 becomes 1).
            if (v.TryGetValue<long>(out var l)) return l;
            if (v.TryGetValue<int>(out var i)) return i;
            if (v.TryGetValue<double>(out var d)) return (long)d;
        }
        return 0;
    }

    /// Checks order: signature -> act/station/sid -> fresh exp -> durations/nonce -> items.
    /// Only after all checks pass: record the nonce in st and apply any auth block.
    public static Grant VerifyUnlock(string token, Config cfg, State st, long now, string sid)
    {
        var key = ParseKey(cfg.HmacKeyHex) ?? throw new ArgumentException("no lock HMAC key configured");
        if (token is null) throw new ArgumentException("malformed token");
        var p = Parse(token, key);
        if (L(p, "v") != 1 || S(p, "act") != "unlock") throw new ArgumentException("wrong action");
        // An empty configured station rejects every token.
        if (S(p, "station") != cfg.Station || cfg.Station.Length == 0) throw new ArgumentException("token for another PC");
        if (S(p, "sid") != sid) throw new ArgumentException("token for another account");
        var exp = L(p, "exp");
        var until = L(p, "untilMs");
        // With now=1,000,000, exp 1,330,000 passes and 1,330,001 fails.
        if (exp <= now || exp > now + MaxTokenLifeMs) throw new ArgumentException("token expired");
        if (until <= now || until > now + MaxUnlockMs) throw new ArgumentException("bad unlock duration");
        var nonce = S(p, "nonce");
        if (!NonceRe.IsMatch(nonce)) throw new ArgumentException("bad nonce");
        // Drops nonces whose stored expiry has passed, which keeps State from growing.
        foreach (var k in st.Nonces.Where(x => x.Value <= now).Select(x => x.Key).ToList()) st.Nonces.Remove(k);
        if (st.Nonces.ContainsKey(nonce)) throw new ArgumentException("token already used");
        // Non-string entries become "" and unknown names are dropped; a missing array ends in "no
        // valid items".
        var items = ((p["items"] as JsonArray) ?? new JsonArray())
            .Select(x => x is JsonValue v && v.TryGetValue<string>(out var t) ? t : "")
            .Where(Policy.ItemSet.Contains).Distinct().ToArray();
        if (items.Length == 0) throw new ArgumentException("no valid items");
        // Stored only after every check, so a rejected token does not use up its nonce.
        st.Nonces[nonce] = exp;
        var auth = p["auth"] as JsonObject;
        if (auth is not null) ApplyAuth(cfg, auth);
        return new Grant { Items = items, UntilMs = until };
    }

    /// Verify a server-signed policy token and pin it.
    public static Dictionary<string, bool> VerifyPolicy(string token, Config cfg, long now, string sid)
    {
        var key = ParseKey(cfg.HmacKeyHex) ?? throw new ArgumentException("no lock HMAC key configured");
        if (token is null) throw new ArgumentException("malformed token");
        var p = Parse(token, key);
        if (L(p, "v") != 1 || S(p, "act") != "policy") throw new ArgumentException("wrong action");
        if (S(p, "station") != cfg.Station || cfg.Station.Length == 0) throw new ArgumentException("token for another PC");
        if (S(p, "sid") != sid) throw new ArgumentException("token for another account");
        // Allows 1,000 ms more than unlock tokens do.
        if (L(p, "exp") <= now || L(p, "exp") > now + MaxTokenLifeMs + 1000) throw new ArgumentException("token expired");
        var rev = L(p, "rev");
        // An equal revision is accepted; only lower ones fail.
        if (rev < cfg.PolicyRev) throw new ArgumentException("stale policy");
        var items = Policy.AllOff();
        // Items that are missing or not booleans stay off, and a missing object leaves all off.
        if (p["items"] is JsonObject it)
            foreach (var k in Policy.Items)
                items[k] = it[k] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
        cfg.Items = items;
        cfg.PolicyRev = rev;
        var auth = p["auth"] as JsonObject;
        if (auth is not null) ApplyAuth(cfg, auth);
        return items;
    }

    private static void ApplyAuth(Config cfg, JsonObject auth)
    {
        // Only keys present replace the config. DeepClone is needed because a JsonNode can have
        // only one parent.
        if (auth["adminAuth"] is { } aa) cfg.AdminAuth = aa.DeepClone();
        if (auth["staffAuth"] is { } sa) cfg.StaffAuth = sa.DeepClone();
    }

    /// HMAC-SHA256 of "<nonce>\n<body>" with the raw reply-key bytes, base64url.
    public static string SignReply(string nonce, string body, byte[] replyKey) =>
        B64u(HMACSHA256.HashData(replyKey, Encoding.UTF8.GetBytes(nonce + "\n" + body)));
}
