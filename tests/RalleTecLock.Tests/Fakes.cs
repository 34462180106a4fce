using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RalleTec.Lock.Tests;

// In-memory stand-in for the Windows registry: values keyed by Policy.Id.
sealed class MemRegistry : IRegistry
{
    public readonly Dictionary<string, object> Values = new();
    public readonly HashSet<string> FailSet = new();

    public object? Read(Op op) => Values.GetValueOrDefault(Policy.Id(op.Hive, op.Key, op.Name));

    public void Set(Op op)
    {
        var id = Policy.Id(op.Hive, op.Key, op.Name);
        if (FailSet.Contains(id)) throw new IOException("access denied");
        Values[id] = op.Value!;
    }

    public void Delete(Op op) => Values.Remove(Policy.Id(op.Hive, op.Key, op.Name));

    public IDisposable EnterHive() => new Scope();

    public object? Get(string hive, string key, string name) => Values.GetValueOrDefault(Policy.Id(hive, key, name));

    sealed class Scope : IDisposable { public void Dispose() { } }
}

// In-memory stand-in for the Windows account database.
sealed class MemAccounts : IAccounts
{
    public readonly List<Account> All = new();
    public Account LookupBySid(string sid) => All.FirstOrDefault(a => a.Sid == sid)!;
    public Account LookupByName(string name) => All.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))!;
}

// The Handler joined as LockService.StartInner joins it, over the in-memory registry and accounts.
sealed class Rig
{
    public const string Sid = "S-1-5-21-1000-2000-3000-1001";
    public static readonly string[] BrowserKeys =
        [@"Software\Policies\Google\Chrome", @"Software\Policies\Microsoft\Edge", @"Software\Policies\BraveSoftware\Brave"];

    public readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    public readonly byte[] ReplyKey = RandomNumberGenerator.GetBytes(32);
    public readonly Config Cfg;
    public readonly State St = new();
    public readonly MemRegistry Reg = new();
    public readonly MemAccounts Accounts = new();
    public readonly Handler Handler;
    public long Now = 1_800_000_000_000;

    public Rig()
    {
        Cfg = new Config { Sid = Sid, Station = "station-7", HmacKeyHex = Convert.ToHexString(Key) };
        Accounts.All.Add(Player());
        Handler = new Handler(Cfg, Accounts, Reg, St, () => { }, () => { }, () => Now, ReplyKey, new EnrollHttp());
    }

    public static Account Player(string sid = Sid, string name = "RalleTec", bool admin = false, bool profile = true) =>
        new(true, sid, name, admin, false, profile, @"C:\Users\" + name);

    /// Sends one request through the wire form and checks the reply's signature before returning its body.
    public JsonObject Send(string action, JsonObject? fields = null, string nonce = "nonce-0123456789ab")
    {
        var req = fields ?? new JsonObject();
        req["action"] = action;
        req["nonce"] = nonce;
        return Raw(req.ToJsonString(), nonce);
    }

    public JsonObject Raw(string raw, string signedNonce)
    {
        var reply = JsonNode.Parse(Handler.HandleRaw(raw))!.AsObject();
        var body = reply["body"]!.GetValue<string>();
        var mac = HMACSHA256.HashData(ReplyKey, Encoding.UTF8.GetBytes(signedNonce + "\n" + body));
        Assert.Equal(Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_'), reply["sig"]!.GetValue<string>());
        return JsonNode.Parse(body)!.AsObject();
    }

    public int UserValues => Reg.Values.Keys.Count(k => k.StartsWith("user|"));

    public object?[] Downloads => BrowserKeys.Select(k => Reg.Get("machine", k, "DownloadRestrictions")).ToArray();

    /// A server-signed token: base64url(JSON) "." base64url(HMAC-SHA256 of the head).
    public string Token(JsonObject payload)
    {
        var head = B64u(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return head + "." + B64u(HMACSHA256.HashData(Key, Encoding.ASCII.GetBytes(head)));
    }

    public JsonObject UnlockPayload() => new()
    {
        ["v"] = 1, ["act"] = "unlock", ["station"] = "station-7", ["sid"] = Sid, ["exp"] = Now + 60_000,
        ["untilMs"] = Now + 3_600_000, ["nonce"] = "unlock-nonce-000001", ["items"] = new JsonArray("taskmgr", "regedit"),
    };

    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
