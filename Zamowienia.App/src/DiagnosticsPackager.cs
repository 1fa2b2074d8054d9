/*
 * Gathers diagnostics: it appends one JSON line per event to events.jsonl and uploads an in-memory
 * ZIP over FTP. The ZIP holds logs, a metadata text, a password-free copy of the config and the
 * exception. Gate serializes appends to the events file and guards the shared last-upload time
 * behind a 30-second throttle. UploadInBackground is a fire-and-forget wrapper whose failures only
 * reach the install log. The FTP account is fixed, and its password is decrypted with
 * ConfigService's passphrase.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Zamowienia.App;

/// <summary>
/// Pakiet diagnostyczny: log instalacji, events.jsonl, wersja, sanityzowany config,
/// upload przez FTP na serwer.
/// </summary>
public static class DiagnosticsPackager
{
    /// <summary>
    /// One lock covers both the events-file appends and _lastUploadUtc.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Starts at MinValue so the first upload in a process is never throttled.
    /// </summary>
    private static DateTime _lastUploadUtc = DateTime.MinValue;

    public static string EventsPath => Path.Combine(AppConstants.ConfigDir, "events.jsonl");

    /// <summary>Zaszyfrowane hasło FTP do zbierania diagnostyk.</summary>
    private const string DiagFtpPasswordEnc = "<encrypted-diag-ftp-password>";

    private static LicenseOptions CreateDiagFtpOptions()
    {
        var pass = "";
        // If decryption fails, the password stays empty and the upload is still attempted with it.
        try { pass = SecretStore.Decrypt(ConfigService.SecretsPassphrase, DiagFtpPasswordEnc); } catch { /* ignore */ }
        return new LicenseOptions
        {
            FtpHost = "ftp.orders.example",
            FtpPort = 21,
            FtpUser = "diag@orders.example",
            FtpPassword = pass,
            FtpRemoteDir = "licencje/diag",
            FtpUsePassive = true
        };
    }

    /// <summary>Nazwa zdalnego ZIP — zawiera powód jako przyrostek.</summary>
    private static string BuildRemoteFileName(AppOptions options, string reason)
    {
        var nip = ToFileNamePart(options.License.AllowedNip);
        var db = ToFileNamePart(options.License.AllowedDatabase);
        // ToFileNamePart returns "x" for a blank license database, so the SQL database name is
        // used in that case.
        if (db == "x") db = ToFileNamePart(options.Subiekt.Database);
        var machine = ToFileNamePart(Environment.MachineName);
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The reason is cut to 24 characters before sanitizing. Example: "install-fail: timeout at
        // step 3" becomes "install-fail: timeout at", which is then sanitized to
        // "install-fail__timeout_at".
        var reasonPart = ToFileNamePart(reason.Length > 24 ? reason[..24] : reason);
        return $"ZamowieniaGt_{nip}_{db}_{machine}_{ts}_{reasonPart}.zip";
    }

    /// <summary>
    /// Blank input gives "x". Otherwise the text is trimmed, and every character that is not a
    /// letter, digit, '-' or '_' becomes '_'. char.IsLetterOrDigit also accepts non-ASCII letters.
    /// Example: "ACME Sp. z o.o." becomes "ACME_Sp__z_o_o_".
    /// </summary>
    internal static string ToFileNamePart(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "x";
        var chars = s.Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Each call writes one JSON object per line with a local ISO 8601 timestamp, and extra is
    /// serialized as a nested object. Every failure is swallowed, so callers never see an exception
    /// from here.
    /// </summary>
    public static void Event(string kind, string message, object? extra = null)
    {
        try
        {
            var line = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ts"] = DateTime.Now.ToString("o"),
                ["kind"] = kind,
                ["msg"] = message,
                ["extra"] = extra,
                ["machine"] = Environment.MachineName,
                ["user"] = Environment.UserName
            });
            lock (Gate)
            {
                // The directory is created on every call, inside the lock, so the first event also
                // works before any config exists.
                Directory.CreateDirectory(AppConstants.ConfigDir);
                File.AppendAllText(EventsPath, line + Environment.NewLine);
            }
            InstallLog.Info("event:" + kind + " " + message);
        }
        catch
        {
            // nie blokuj UI
        }
    }

    /// <summary>Pakuje pliki i wysyła w tle — UI nie czeka na FTP.</summary>
    public static void UploadInBackground(AppOptions options, string reason, Exception? error = null)
    {
        // The task is discarded. Exceptions are caught inside it so they never surface as
        // unobserved task failures. A throttled upload returns null and is not logged as a
        // failure.
        _ = Task.Run(async () =>
        {
            try { await UploadAsync(options, reason, error); }
            catch (Exception exFtp) { InstallLog.Warn("Diag FTP nieudane: " + exFtp.Message); }
        });
    }

    /// <summary>ZIP wysyłany na serwer FTP.</summary>
    public static async Task<string?> UploadAsync(
        AppOptions options,
        string reason,
        Exception? error = null,
        CancellationToken ct = default)
    {
        // install-* / admin-*: bez throttle
        var force = reason.StartsWith("install-ok", StringComparison.OrdinalIgnoreCase)
                    || reason.StartsWith("install-fail", StringComparison.OrdinalIgnoreCase)
                    || reason.StartsWith("admin-", StringComparison.OrdinalIgnoreCase);
        lock (Gate)
        {
            // Checking and setting the time under one lock means two concurrent callers cannot
            // both pass. The time is set before uploading, so a failed upload still starts the
            // window. Example: an upload at 12:00:00 means a "crash" upload at 12:00:20 is
            // skipped, while "install-fail" passes.
            if (!force && (DateTime.UtcNow - _lastUploadUtc).TotalSeconds < 30)
            {
                InstallLog.Info("Diag FTP pominięte (throttle)");
                return null;
            }
            _lastUploadUtc = DateTime.UtcNow;
        }
        // Tolerates a null argument by loading the options from disk.
        options ??= ConfigService.Load();
        // Recorded before the ZIP is built, so this event line itself is included in events.jsonl
        // inside the package.
        Event("diag-upload", reason, error is null ? null : new { type = error.GetType().Name, msg = error.Message });
        var ftp = CreateDiagFtpOptions();
        var zipBytes = BuildZip(options, reason, error);
        var fileName = BuildRemoteFileName(options, reason);
        var remotePath = ftp.FtpRemoteDir.TrimEnd('/') + "/" + fileName;
        // Exceptions propagate to the caller; UploadInBackground turns them into a log warning.
        await FtpLicenseClient.UploadBytesAsync(ftp, remotePath, zipBytes, ct);
        InstallLog.Info($"Diag FTP OK: {remotePath} ({zipBytes.Length} B)");
        return remotePath;
    }

    private static byte[] BuildZip(AppOptions options, string reason, Exception? error)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. The archive must
        // be disposed before ToArray, because ZipArchive writes its central directory on dispose.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            AddText(zip, "meta.txt", BuildMeta(options, reason, error));
            TryAddFile(zip, "install.log", InstallLog.LogPath);
            TryAddFile(zip, "setup-inno.log", Path.Combine(AppConstants.ConfigDir, "setup-inno.log"));
            TryAddFile(zip, "events.jsonl", EventsPath);
            TryAddFile(zip, "license-cache.json", Path.Combine(AppConstants.ConfigDir, "license-cache.json"));

            try
            {
                // The config is reloaded from disk rather than taken from the options argument.
                // Passwords, including those SecretStore supplies, are blanked before serializing.
                var sanitized = ConfigService.Load();
                sanitized.Subiekt.SqlPassword = "";
                sanitized.Subiekt.OperatorPassword = "";
                sanitized.License.FtpPassword = "";
                var cfgJson = JsonSerializer.Serialize(sanitized, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
                });
                AddText(zip, "config.sanitized.json", cfgJson);
            }
            catch (Exception exCfg)
            {
                // A failing load still produces a package, with the error text in place of the
                // config.
                AddText(zip, "config.error.txt", exCfg.Message);
            }

            if (error is not null)
                AddText(zip, "exception.txt", error.ToString());
        }
        return ms.ToArray();
    }

    private static string BuildMeta(AppOptions options, string reason, Exception? error)
    {
        // ToString(3) gives major.minor.build; "?" is used when the assembly has no version.
        var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        var sb = new StringBuilder();
        sb.AppendLine("Zamówienia GT — pakiet diagnostyczny");
        sb.AppendLine($"Utc: {DateTime.UtcNow:o}");
        sb.AppendLine($"Local: {DateTime.Now:o}");
        sb.AppendLine($"Reason: {reason}");
        sb.AppendLine($"Version: {ver}");
        sb.AppendLine($"Machine: {Environment.MachineName}");
        sb.AppendLine($"User: {Environment.UserName}");
        sb.AppendLine($"OS: {Environment.OSVersion}");
        sb.AppendLine($"64bitOS: {Environment.Is64BitOperatingSystem}; 64bitProc: {Environment.Is64BitProcess}");
        sb.AppendLine($"SQL: {options.Subiekt.SqlServer}");
        sb.AppendLine($"Database: {options.Subiekt.Database}");
        sb.AppendLine($"Operator: {options.Subiekt.Operator}");
        sb.AppendLine($"NIP: {options.License.AllowedNip}");
        sb.AppendLine($"AllowedDB: {options.License.AllowedDatabase}");
        sb.AppendLine($"Contact: {options.Contact.Name} | {options.Contact.Email} | {options.Contact.Phone}");
        sb.AppendLine($"ConfigDir: {AppConstants.ConfigDir}");
        if (error is not null)
        {
            sb.AppendLine();
            sb.AppendLine("ERROR: " + error.GetType().FullName);
            sb.AppendLine(error.Message);
        }
        return sb.ToString();
    }

    private static void AddText(ZipArchive zip, string name, string content)
    {
        // With Encoding.UTF8, the StreamWriter starts each text entry with a byte-order mark.
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        using var w = new StreamWriter(entry.Open(), Encoding.UTF8);
        w.Write(content);
    }

    /// <summary>
    /// Missing files and files that cannot be read, such as ones locked by another writer, are
    /// skipped silently, so a partial package is still sent.
    /// </summary>
    private static void TryAddFile(ZipArchive zip, string entryName, string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            zip.CreateEntryFromFile(path, entryName, CompressionLevel.Optimal);
        }
        catch
        {
            // ignore locked files
        }
    }
}
