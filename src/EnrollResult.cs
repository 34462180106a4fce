/*
 * Carries an enroll request's outcome as settable properties: success flag, error text, numeric
 * status, key, station, and the admin and staff auth JSON.
 */
using System.Text.Json.Nodes;

namespace RalleTec.Lock;

/// <summary>Outcome of an enroll request.</summary>
public sealed class EnrollResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int Status { get; set; }

    /// <summary>HMAC key.</summary>
    public string? HmacKey { get; set; }

    public string? Station { get; set; }
    public JsonNode? AdminAuth { get; set; }
    public JsonNode? StaffAuth { get; set; }
}
