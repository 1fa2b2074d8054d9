/*
 * Talks to a remote licence service over HTTP. One method checks licence status with a GET request
 * and the other registers a trial by POSTing JSON. Both parse the reply into the same result type
 * and share one static HttpClient. Both throw InvalidOperationException with the status code and
 * response body on a non-success status.
 */
using System.Text;
using System.Text.Json;

namespace Zamowienia.Licensing;

/// <summary>
/// Klient API licencji (check.php i trial.php).
/// </summary>
public static class LicenseApiClient
{
    public const string DefaultBaseUrl = "https://license-server.example/licencje/api/";

    /// <summary>
    /// The single client is reused by both methods, so the 25-second timeout applies to every
    /// request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Filled from the server's JSON by case-insensitive name matching, so any field the reply
    /// omits keeps its default.
    /// </summary>
    public sealed class CheckResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public bool Expired { get; set; }
        public string? Mode { get; set; }
        public DateTime? Expires { get; set; }
        public string? Company { get; set; }
        public string? Nip { get; set; }
        public string? Database { get; set; }
    }

    public sealed class TrialRequest
    {
        public string Program { get; set; } = "ZamowieniaGt";
        public string Nip { get; set; } = "";
        public string Database { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string SqlServer { get; set; } = "";
        public string ContactName { get; set; } = "";
        public string ContactEmail { get; set; } = "";
        public string ContactPhone { get; set; } = "";
        /// <summary>
        /// Read once when the object is constructed, from the machine running the client.
        /// </summary>
        public string MachineName { get; set; } = Environment.MachineName;
        public int TrialDays { get; set; } = 14;
    }

    public static async Task<CheckResult> CheckAsync(string program, string nip,
                                                     string database, string? baseUrl = null,
                                                     CancellationToken ct = default)
    {
        // Trailing slashes are trimmed before the endpoint is appended. For example, a base ending
        // in "api/" becomes "api/check.php" rather than "api//check.php". The NIP is normalized
        // before escaping.
        var url = $"{(baseUrl ?? DefaultBaseUrl).TrimEnd('/')}/check.php"
                + $"?program={Uri.EscapeDataString(program)}"
                + $"&nip={Uri.EscapeDataString(LicCrypto.NormalizeNip(nip))}"
                + $"&database={Uri.EscapeDataString(database)}"
                + $"&_={DateTime.UtcNow.Ticks}";   // omija cache serwera/proxy

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

        using var resp = await Http.SendAsync(req, ct);
        // The body is read before the status check so the exception message can include the
        // server's error text.
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"API check HTTP {(int)resp.StatusCode}: {json}");
        var result = JsonSerializer.Deserialize<CheckResult>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // A JSON null body deserializes to null, which becomes a failed result instead of being
        // returned as null.
        return result ?? new CheckResult { Ok = false, Message = "Pusta odpowiedź API" };
    }

    public static async Task<CheckResult> RegisterTrialAsync(TrialRequest trial,
                                                             string? baseUrl = null,
                                                             CancellationToken ct = default)
    {
        var url = (baseUrl ?? DefaultBaseUrl).TrimEnd('/') + "/trial.php";
        // Serialized with default options, so property names are sent exactly as declared.
        var body = JsonSerializer.Serialize(trial);
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var resp = await Http.PostAsync(url, content, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"API trial HTTP {(int)resp.StatusCode}: {json}");
        var result = JsonSerializer.Deserialize<CheckResult>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        return result ?? new CheckResult { Ok = false, Message = "Pusta odpowiedź API" };
    }
}
