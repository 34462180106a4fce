using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RalleTec.Lock;

// The pipe's enroll: the same request as the CLI's enroll, its reply turned into an EnrollResult.
internal sealed class EnrollHttp : IEnroller
{
    public EnrollResult Enroll(string server, string stationToken, string password, string user, string? sid)
    {
        // The timeout makes a stalled server throw instead of blocking the pipe call indefinitely.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", stationToken);
        var body = new Dictionary<string, string?> { ["password"] = password, ["user"] = user, ["sid"] = sid };
        // server must have no trailing slash, or the path gets a double slash; Handler trims it
        // before the call.
        using var resp = http.PostAsJsonAsync(server + "/api/client/lock-enroll", body).GetAwaiter().GetResult();
        var text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // An empty body parses as {}, so a bare status code still yields a result; non-JSON text
        // throws.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        var r = doc.RootElement;
        var res = new EnrollResult { Status = (int)resp.StatusCode };
        if (!resp.IsSuccessStatusCode)
        {
            res.Error = r.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : "HTTP " + res.Status;
            return res;
        }

        res.Ok = true;
        res.HmacKey = r.TryGetProperty("hmacKey", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        if (r.TryGetProperty("station", out var st) && st.ValueKind == JsonValueKind.String)
        {
            res.Station = st.GetString();
        }

        // stationId wins over station; a number is kept as its text.
        if (r.TryGetProperty("stationId", out var id))
        {
            // A JSON null stationId keeps the station value read above.
            res.Station = id.ValueKind == JsonValueKind.Number ? id.GetRawText() : id.GetString() ?? res.Station;
        }

        // The raw text is parsed again into a JsonNode so the result outlives the JsonDocument
        // disposed on return.
        res.AdminAuth = r.TryGetProperty("adminAuth", out var aa) ? JsonNode.Parse(aa.GetRawText()) : null;
        res.StaffAuth = r.TryGetProperty("staffAuth", out var sa) ? JsonNode.Parse(sa.GetRawText()) : null;
        return res;
    }
}
