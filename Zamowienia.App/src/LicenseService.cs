using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Zamowienia.Licensing;

namespace Zamowienia.App;

/// <summary>
/// Licencja: odczyt podmiotu z bazy, publikacja rejestru na FTP, weryfikacja przy starcie
/// (API, potem plik z URL, potem bufor offline).
/// </summary>
public static class LicenseService
{
    private const int AdresLicencyjny = 8;

    private const string SqlLicNip = """
        SELECT TOP (1) ISNULL(pd_LicNIP, N'')
        FROM pd_Podmiot WITH (NOLOCK)
        """;

    private const string SqlAdresLicencyjny = """
        SELECT TOP (1) ISNULL(adr_NIP, N''), ISNULL(adr_Nazwa, N'')
        FROM adr__Ewid WITH (NOLOCK)
        WHERE adr_TypAdresu = @typ
        ORDER BY adr_IdObiektu
        """;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static string CachePath => Path.Combine(AppConstants.ConfigDir, "license-cache.json");

    public static string NormalizeNip(string? nip) => LicCrypto.NormalizeNip(nip);

    /// <summary>Np. ZamowieniaGt_0000000000_DEMO.lic</summary>
    public static string BuildLicenseFileName(string program, string nip, string database) =>
        $"{(program ?? "").Trim()}_{NormalizeNip(nip)}_{(database ?? "").Trim()}.lic";

    /// <summary>ftp.host + /public_html/katalog → https://host/katalog/plik</summary>
    public static string BuildPublicUrl(LicenseOptions lic, string? fileName = null)
    {
        var host = (lic.FtpHost ?? "").Trim();
        if (host.StartsWith("ftp.", StringComparison.OrdinalIgnoreCase)) host = host.Substring(4);
        var dir = (lic.FtpRemoteDir ?? "").Replace('\\', '/').Trim().Trim('/');
        if (dir.Equals("public_html", StringComparison.OrdinalIgnoreCase)) dir = "";
        else if (dir.StartsWith("public_html/", StringComparison.OrdinalIgnoreCase)) dir = dir.Substring("public_html/".Length);
        var file = !string.IsNullOrWhiteSpace(fileName) ? fileName!.Trim()
            : !string.IsNullOrWhiteSpace(lic.FtpFileName) ? lic.FtpFileName.Trim()
            : BuildLicenseFileName(lic.ProgramName, lic.AllowedNip, lic.AllowedDatabase);
        return $"https://{host}/{(dir.Length > 0 ? dir + "/" : "")}{Uri.EscapeDataString(file)}";
    }

    /// <summary>NIP z pd_Podmiot.pd_LicNIP, inaczej z adresu licencyjnego (typ 8); pusty NIP nie jest błędem.</summary>
    public static async Task<CompanyIdentity> ReadCompanyAsync(SubiektOptions subiekt, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(subiekt.ResolveConnectionString());
        await conn.OpenAsync(ct);

        string licNip;
        await using (var cmd = new SqlCommand(SqlLicNip, conn))
        {
            licNip = NormalizeNip(await cmd.ExecuteScalarAsync(ct) as string);
        }

        string adrNip = "", nazwa = "";
        await using (var cmd = new SqlCommand(SqlAdresLicencyjny, conn))
        {
            cmd.Parameters.AddWithValue("@typ", AdresLicencyjny);
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            if (await rd.ReadAsync(ct))
            {
                adrNip = rd.IsDBNull(0) ? "" : rd.GetString(0);
                nazwa = rd.IsDBNull(1) ? "" : rd.GetString(1).Trim();
            }
        }

        var nip = licNip.Length > 0 ? licNip : NormalizeNip(adrNip);
        return new CompanyIdentity((subiekt.Database ?? "").Trim(), nip, nazwa);
    }

    /// <summary>Szyfruje rejestr z jednym wpisem i wysyła go na FTP jako Program_NIP_Baza.lic.</summary>
    public static async Task<string> PublishAsync(AppOptions options, LicenseEntry entry, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(NormalizeNip(entry.Nip)))
            throw new InvalidOperationException("Brak NIP — pobierz NIP z bazy albo wpisz go ręcznie.");
        if (string.IsNullOrWhiteSpace(entry.Database))
            throw new InvalidOperationException("Brak nazwy bazy.");

        var lic = options.License;
        var registry = new LicenseRegistry();
        LicenseCrypto.Upsert(registry, entry);
        lic.AllowedNip = entry.Nip;
        lic.AllowedDatabase = entry.Database;
        lic.FtpFileName = BuildLicenseFileName(entry.Program, entry.Nip, entry.Database);
        lic.SubscriptionUrl = BuildPublicUrl(lic);

        var body = LicenseCrypto.EncryptRegistry(registry, AppConstants.MasterPassword);
        var dir = (lic.FtpRemoteDir ?? "").Trim();
        var remotePath = dir.Length == 0 ? lic.FtpFileName : dir.TrimEnd('/') + "/" + lic.FtpFileName;
        await FtpLicenseClient.UploadBytesAsync(lic, remotePath, Encoding.UTF8.GetBytes(body), ct);
        return $"{LicenseCrypto.Describe(entry)}\n{lic.SubscriptionUrl}";
    }

    /// <summary>
    /// Start zawsze sprawdza API. Gdy API nie odpowiada: plik z SubscriptionUrl, potem bufor ostatniego
    /// udanego sprawdzenia (tylko w buforze offline i przed datą wygaśnięcia).
    /// </summary>
    public static async Task<LicenseCheckResult> VerifyAsync(AppOptions options, CancellationToken ct = default)
    {
        var lic = options.License;
        CompanyIdentity company;
        try
        {
            company = await ReadCompanyAsync(options.Subiekt, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new LicenseCheckResult { Ok = false, Message = "Nie odczytano danych firmy z bazy: " + ex.Message };
        }

        var allowedNip = NormalizeNip(lic.AllowedNip);
        if (allowedNip.Length > 0 && allowedNip != company.Nip)
            return Refused(company, $"NIP bazy ({Or(company.Nip)}) jest inny niż NIP licencji ({allowedNip}).");
        if (!string.IsNullOrWhiteSpace(lic.AllowedDatabase) &&
            !string.Equals(lic.AllowedDatabase.Trim(), company.Database, StringComparison.OrdinalIgnoreCase))
            return Refused(company, $"Baza {Or(company.Database)} jest inna niż baza licencji ({lic.AllowedDatabase.Trim()}).");

        LicenseApiClient.CheckResult api;
        try
        {
            api = await LicenseApiClient.CheckAsync(lic.ProgramName, company.Nip, company.Database, ct: ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return await VerifyOfflineAsync(lic, company, Inner(ex), ct);
        }

        LicenseMode? mode = Enum.TryParse<LicenseMode>(api.Mode ?? "", true, out var m) ? m : null;
        var expired = api.Expired || api.Expires is { } exp && exp.Date < DateTime.Today;
        var ok = api.Ok && !expired;
        var message = !string.IsNullOrWhiteSpace(api.Message) ? api.Message
            : expired ? $"Licencja wygasła {api.Expires:yyyy-MM-dd}."
            : ok ? "Licencja aktywna." : "Licencja nieaktywna.";
        if (ok)
            SaveCache(new LicenseCache(DateTime.UtcNow, lic.ProgramName, company.Nip, company.Database, mode, api.Expires));
        return new LicenseCheckResult
        {
            Ok = ok, Message = message, Expires = api.Expires, Company = company, Mode = mode, Expired = expired,
        };
    }

    private static async Task<LicenseCheckResult> VerifyOfflineAsync(
        LicenseOptions lic, CompanyIdentity company, string apiError, CancellationToken ct)
    {
        var today = DateTime.Today;
        var reasons = new List<string> { "API licencji niedostępne: " + apiError };
        LicenseEntry? expiredEntry = null;

        if (string.IsNullOrWhiteSpace(lic.SubscriptionUrl))
        {
            reasons.Add("brak URL pliku licencji");
        }
        else
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, lic.SubscriptionUrl.Trim());
                req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using var resp = await Http.SendAsync(req, ct);
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"HTTP {(int)resp.StatusCode}");
                var body = (await resp.Content.ReadAsStringAsync()).Trim();
                var entry = LicenseCrypto.Find(LicenseCrypto.DecryptRegistry(body, AppConstants.MasterPassword), lic.ProgramName, company.Nip);
                if (entry is null)
                    reasons.Add($"plik licencji nie ma wpisu dla NIP {Or(company.Nip)}");
                else if (!string.Equals((entry.Database ?? "").Trim(), company.Database, StringComparison.OrdinalIgnoreCase))
                    reasons.Add($"plik licencji jest dla bazy {Or(entry.Database)}, nie {Or(company.Database)}");
                else if (!LicenseCrypto.IsActive(entry, today))
                {
                    expiredEntry = entry;
                    reasons.Add($"licencja z pliku wygasła {entry.Expires:yyyy-MM-dd}");
                }
                else
                {
                    return new LicenseCheckResult
                    {
                        Ok = true, Company = company, Mode = entry.Mode, Expires = entry.Expires,
                        Message = "Licencja potwierdzona plikiem (API niedostępne): " + LicenseCrypto.Describe(entry),
                    };
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                reasons.Add("plik licencji nieczytelny: " + Inner(ex));
            }
        }

        var cache = LoadCache();
        if (cache is null)
            reasons.Add("brak zapisu udanego sprawdzenia");
        else if (!string.Equals(cache.Program, lic.ProgramName, StringComparison.OrdinalIgnoreCase) || cache.Nip != company.Nip ||
                 !string.Equals(cache.Database, company.Database, StringComparison.OrdinalIgnoreCase))
            reasons.Add("zapis ostatniego sprawdzenia dotyczy innej firmy lub bazy");
        else if (cache.Expires is { } exp && exp.Date < today)
        {
            expiredEntry ??= new LicenseEntry { Expires = exp, Mode = cache.Mode ?? LicenseMode.Subscription };
            reasons.Add($"licencja wygasła {exp:yyyy-MM-dd}");
        }
        else if (cache.CheckedUtc > DateTime.UtcNow.AddMinutes(5) ||
                 (DateTime.UtcNow - cache.CheckedUtc).TotalDays > Math.Max(0, lic.OfflineGraceDays))
            reasons.Add($"ostatnie udane sprawdzenie {cache.CheckedUtc.ToLocalTime():yyyy-MM-dd HH:mm} — poza buforem offline ({lic.OfflineGraceDays} dni)");
        else
        {
            return new LicenseCheckResult
            {
                Ok = true, Company = company, Mode = cache.Mode, Expires = cache.Expires,
                Message = $"Licencja z ostatniego sprawdzenia {cache.CheckedUtc.ToLocalTime():yyyy-MM-dd HH:mm} (API niedostępne, bufor offline {lic.OfflineGraceDays} dni).",
            };
        }

        return new LicenseCheckResult
        {
            Ok = false, Company = company, Expired = expiredEntry is not null, Expires = expiredEntry?.Expires, Mode = expiredEntry?.Mode,
            Message = $"Nie potwierdzono licencji ({reasons[0]}).\n" + string.Join("\n", reasons.Skip(1).Select(r => "• " + r)),
        };
    }

    private sealed record LicenseCache(DateTime CheckedUtc, string Program, string Nip, string Database, LicenseMode? Mode, DateTime? Expires);

    /// <summary>Zapis szyfrowany hasłem głównym, żeby nie dało się go dopisać ręcznie.</summary>
    private static void SaveCache(LicenseCache cache)
    {
        try
        {
            File.WriteAllText(CachePath, SecretStore.Encrypt(AppConstants.MasterPassword, JsonSerializer.Serialize(cache)));
        }
        catch (Exception ex)
        {
            InstallLog.Warn("Zapis license-cache.json nieudany: " + ex.Message);
        }
    }

    private static LicenseCache? LoadCache()
    {
        try
        {
            return File.Exists(CachePath)
                ? JsonSerializer.Deserialize<LicenseCache>(SecretStore.Decrypt(AppConstants.MasterPassword, File.ReadAllText(CachePath)))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static LicenseCheckResult Refused(CompanyIdentity company, string message) =>
        new() { Ok = false, Company = company, Message = message };

    private static string Or(string? s) => string.IsNullOrWhiteSpace(s) ? "brak" : s!.Trim();

    private static string Inner(Exception ex)
    {
        while (ex.InnerException is not null && ex is HttpRequestException or AggregateException) ex = ex.InnerException;
        return ex.Message;
    }
}
