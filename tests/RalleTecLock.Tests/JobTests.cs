using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RalleTec.Lock.Tests;

// One test a job, each through Handler.HandleRaw (or the Handler entry the service calls).
public class JobTests
{
    const string Sys = Policy.SYS, Exp = Policy.EXP;

    [Fact]
    public void Lock_PinsThePlannedValues_AndSignsTheReply()
    {
        var rig = new Rig();
        var body = rig.Send("lock");

        Assert.True(body["ok"]!.GetValue<bool>());
        var expected = Policy.Plan(Policy.Effective(Hive.DefaultItems(), [], rig.Now));
        foreach (var op in expected)
            Assert.Equal(op.Value, rig.Reg.Get(op.Hive, op.Key, op.Name));
        Assert.Equal(6, rig.UserValues);
        Assert.Equal(2, rig.Reg.Get("user", Policy.CMD, "DisableCMD"));
    }

    [Fact]
    public void Lock_AdoptsTheSidOfAnAccountCreatedAfterConfigure()
    {
        var rig = new Rig();
        rig.Cfg.Sid = "";

        var body = rig.Send("lock");

        Assert.Equal(Rig.Sid, body["sid"]!.GetValue<string>());
        Assert.Equal(Rig.Sid, rig.Cfg.Sid);

        // The service's registry starts with no SID; a failed mount must not leave the hive entered.
        var reg = new WinRegistry("", new NoSessions(), log: new NullLog());
        Assert.Throws<InvalidOperationException>(() => reg.EnterHive());
        Assert.Throws<InvalidOperationException>(() => reg.EnterHive());
    }

    [Fact]
    public void CustomerSession_BlocksBrowserDownloadsOnlyWhileOpen()
    {
        var rig = new Rig();
        rig.Send("lock", new JsonObject { ["customer"] = true });
        Assert.All(rig.Downloads, v => Assert.Equal(3, v));

        rig.Send("set-downloads", new JsonObject { ["downloads"] = false });
        Assert.All(rig.Downloads, Assert.Null);
        rig.Send("set-downloads", new JsonObject { ["downloads"] = true });
        Assert.All(rig.Downloads, v => Assert.Equal(3, v));

        rig.Send("customer", new JsonObject { ["customer"] = false });
        Assert.All(rig.Downloads, Assert.Null);
        Assert.Equal(6, rig.UserValues);
    }

    [Fact]
    public void Unlock_WithServerToken_LiftsTheGrantedItemsOnce()
    {
        var rig = new Rig();
        rig.Send("lock");
        var token = rig.Token(rig.UnlockPayload());

        Assert.True(rig.Send("unlock", new JsonObject { ["token"] = token })["ok"]!.GetValue<bool>());
        Assert.Null(rig.Reg.Get("user", Sys, "DisableTaskMgr"));
        Assert.Null(rig.Reg.Get("user", Sys, "DisableRegistryTools"));
        Assert.Equal(1, rig.Reg.Get("user", Exp, "NoRun"));

        var again = rig.Send("unlock", new JsonObject { ["token"] = token });
        Assert.Equal("unlock refused: token already used", again["error"]!.GetValue<string>());
    }

    [Fact]
    public void Unlock_WithAdminPasswordStaffPinOrOneTimeCode()
    {
        var rig = new Rig();
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Scrypt.Derive(Encoding.UTF8.GetBytes("pc-admin-pw"), salt, 16, 1, 1, 32);
        rig.Cfg.AdminAuth = new JsonObject
        {
            ["salt"] = Convert.ToHexString(salt), ["hash"] = Convert.ToHexString(hash), ["N"] = 16, ["r"] = 1, ["p"] = 1,
        };
        var secret = RandomNumberGenerator.GetBytes(20);
        var pin = Rfc2898DeriveBytes.Pbkdf2("4321", salt, 10, HashAlgorithmName.SHA256, 32);
        rig.Cfg.StaffAuth = new JsonObject
        {
            ["salt"] = Convert.ToHexString(salt), ["iterations"] = 10, ["totpSecret"] = Convert.ToHexString(secret), ["totpStep"] = 100_000,
            ["codes"] = new JsonArray(new JsonObject { ["name"] = "Anna", ["hash"] = Convert.ToHexString(pin) }),
        };
        var oneTime = RuleTests.Totp(secret, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 100_000);

        foreach (var field in new[] { ("password", "pc-admin-pw"), ("code", "4321"), ("code", oneTime) })
        {
            rig.Send("lock");
            Assert.Equal(6, rig.UserValues);
            Assert.True(rig.Send("unlock", new JsonObject { [field.Item1] = field.Item2 })["ok"]!.GetValue<bool>());
            Assert.Equal(0, rig.UserValues);
        }

        rig.Send("lock");
        var wrong = rig.Send("unlock", new JsonObject { ["code"] = "9999" });
        Assert.Equal("unlock refused: wrong staff code or admin password", wrong["error"]!.GetValue<string>());
        Assert.Equal(6, rig.UserValues);
    }

    [Fact]
    public void ApplyPolicy_PinsTheSignedItems_AndRefusesALowerRev()
    {
        var rig = new Rig();
        JsonObject Policy(long rev) => new()
        {
            ["v"] = 1, ["act"] = "policy", ["station"] = "station-7", ["sid"] = Rig.Sid, ["exp"] = rig.Now + 60_000,
            ["rev"] = rev, ["items"] = new JsonObject { ["taskmgr"] = true, ["cmd"] = true },
        };

        Assert.True(rig.Send("apply-policy", new JsonObject { ["token"] = rig.Token(Policy(5)) })["ok"]!.GetValue<bool>());
        Assert.Equal(5, rig.Cfg.PolicyRev);
        Assert.Equal(1, rig.Reg.Get("user", Sys, "DisableTaskMgr"));
        Assert.Equal(2, rig.Reg.Get("user", Sys, "DisableCMD"));
        Assert.Null(rig.Reg.Get("user", Exp, "NoRun"));
        Assert.Equal(3, rig.UserValues);

        var stale = rig.Send("apply-policy", new JsonObject { ["token"] = rig.Token(Policy(4)) });
        Assert.Equal("policy refused: stale policy", stale["error"]!.GetValue<string>());
        Assert.Equal(5, rig.Cfg.PolicyRev);
    }

    [Fact]
    public void Status_ReportsEnforcement_AndCountsValuesChangedBehindItsBack()
    {
        var rig = new Rig();
        rig.Send("lock");
        var status = rig.Send("status");
        Assert.True(status["enforced"]!.GetValue<bool>());
        Assert.Equal(0, status["mismatched"]!.GetValue<int>());

        rig.Reg.Values[Policy.Id("user", Exp, "NoRun")] = 0;
        rig.Reg.Values[Policy.Id("user", Sys, "DisableTaskMgr")] = "1";   // the same value as text still matches
        status = rig.Send("status");
        Assert.False(status["enforced"]!.GetValue<bool>());
        Assert.Equal(1, status["mismatched"]!.GetValue<int>());
    }

    [Fact]
    public void Enroll_StoresWhatTheServerIssues_AndReturnsItsError()
    {
        var rig = new Rig();
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _ = Task.Run(() =>
        {
            for (var i = 0; i < 2; i++)
            {
                var ctx = listener.GetContext();
                var ok = ctx.Request.Url!.AbsolutePath == "/api/client/lock-enroll"
                    && ctx.Request.Headers["Authorization"] == "Bearer station-token-00000001";
                var reply = ok
                    ? new JsonObject { ["hmacKey"] = key, ["station"] = "old", ["stationId"] = 42, ["adminAuth"] = new JsonObject { ["N"] = 16 }, ["staffAuth"] = new JsonObject { ["iterations"] = 10 } }
                    : new JsonObject { ["error"] = "unknown station" };
                ctx.Response.StatusCode = ok ? 200 : 401;
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }
        });
        rig.Cfg.HmacKeyHex = "";
        JsonObject Enroll(string token) => rig.Send("enroll", new JsonObject
        {
            ["server"] = $"http://127.0.0.1:{port}/", ["stationToken"] = token, ["password"] = "pc-admin-pw",
        });

        Assert.True(Enroll("station-token-00000001")["enrolled"]!.GetValue<bool>());
        Assert.Equal(key, rig.Cfg.HmacKeyHex);
        Assert.Equal("42", rig.Cfg.Station);
        Assert.Equal(16, rig.Cfg.AdminAuth!["N"]!.GetValue<int>());
        Assert.Equal(10, rig.Cfg.StaffAuth!["iterations"]!.GetValue<int>());

        Assert.Equal("unknown station", Enroll("wrong-token-00000001")["error"]!.GetValue<string>());
        Assert.Equal(key, rig.Cfg.HmacKeyHex);

        var plain = rig.Send("enroll", new JsonObject { ["server"] = "http://lock.example.test/", ["stationToken"] = "station-token-00000001", ["password"] = "pc-admin-pw" });
        Assert.StartsWith("Server URL", plain["error"]!.GetValue<string>());
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void Reapply_RepinsLocks_AndClearsOnlyOurDownloadBlockWhenTheAccountIsGone()
    {
        var rig = new Rig();
        rig.Send("lock");
        rig.Reg.Values.Remove(Policy.Id("user", Exp, "NoRun"));

        Assert.True(rig.Handler.Reapply()["ok"]!.GetValue<bool>());
        Assert.Equal(1, rig.Reg.Get("user", Exp, "NoRun"));

        rig.Accounts.All.Clear();
        rig.Reg.Values[Policy.Id("machine", Rig.BrowserKeys[0], "DownloadRestrictions")] = 3;
        rig.Reg.Values[Policy.Id("machine", Rig.BrowserKeys[1], "DownloadRestrictions")] = 1;
        Assert.False(rig.Handler.Reapply()["ok"]!.GetValue<bool>());
        Assert.Equal(new object?[] { null, 1, null }, rig.Downloads);
    }

    [Fact]
    public void Restore_WritesBackTheSnapshot_DeletesOurOwnDownloadBlock_AndKeepsFailures()
    {
        var rig = new Rig();
        rig.Reg.Values[Policy.Id("user", Exp, "NoRun")] = 0;
        rig.Reg.Values[Policy.Id("user", Sys, "DisableTaskMgr")] = 7;
        rig.Reg.Values[Policy.Id("machine", Rig.BrowserKeys[0], "DownloadRestrictions")] = 1;
        rig.Reg.Values[Policy.Id("machine", Rig.BrowserKeys[2], "DownloadRestrictions")] = 3;
        rig.Send("lock", new JsonObject { ["customer"] = true });
        var taskMgr = Policy.Id("user", Sys, "DisableTaskMgr");
        rig.Reg.FailSet.Add(taskMgr);
        rig.St.Snapshot.Remove(Policy.Id("user", Sys, "DisableRegistryTools"));

        var failed = Handler.Restore(rig.Reg, rig.St);
        var cleared = Policy.ClearMatchingUserLocks(rig.Reg);

        Assert.Equal([taskMgr], failed);
        Assert.Equal([taskMgr], rig.St.Snapshot.Keys);
        Assert.Equal(0, rig.Reg.Get("user", Exp, "NoRun"));
        Assert.Equal(new object?[] { 1, null, null }, rig.Downloads);
        Assert.Equal(2, cleared);   // DisableRegistryTools, which the snapshot had lost, and the unrestored DisableTaskMgr
        Assert.Equal(1, rig.Reg.Values.Count(k => k.Key.StartsWith("user|")));
    }
}
