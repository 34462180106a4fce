using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleTec.Lock;

/// <summary>One planned registry write: hive, key, value name, value (null = delete) and the item it belongs to.</summary>
public sealed record Op(string Hive, string Key, string Name, object? Value, string Item);

public sealed class Grant
{
    public string[] Items { get; set; } = Array.Empty<string>();
    public long UntilMs { get; set; }
}

public sealed class Config
{
    /// <summary>
    /// A config that omits Enabled deserializes as enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public JsonNode? AdminAuth { get; set; }
    public JsonNode? StaffAuth { get; set; }
    /// <summary>
    /// A fresh config starts from Hive.DefaultItems, so "downloads" is on unless set otherwise.
    /// </summary>
    public Dictionary<string, bool> Items { get; set; } = Hive.DefaultItems();
    public string UserName { get; set; } = "RalleTec";
    /// <summary>
    /// Empty string rather than null, so a config missing these still holds non-null values.
    /// </summary>
    public string Sid { get; set; } = "";
    public string Station { get; set; } = "";
    public string HmacKeyHex { get; set; } = "";
    public string Server { get; set; } = "";
    public string StationToken { get; set; } = "";
    public long PolicyRev { get; set; }
    public string? LastError { get; set; }
}

public sealed class State
{
    public Dictionary<string, string?> Snapshot { get; set; } = new();   // id -> JSON-encoded prior value (null = absent)
    public Dictionary<string, long> Nonces { get; set; } = new();
    public List<Grant> Grants { get; set; } = new();
    /// <summary>Attended customer session; part of every effective-policy computation.</summary>
    public bool CustomerSession { get; set; }
    public string? LastError { get; set; }
}
