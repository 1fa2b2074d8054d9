/*
 * Builds the application options by layering up to three JSON files over the defaults of
 * AppOptions and then asking SecretStore for the passwords. Save does the reverse: it writes the
 * options to AppConstants.ConfigPath with every password blanked, and it hands the passwords to
 * SecretStore. Load reads ConfigPath last, so values saved by Save win over the two files beside
 * the executable. IsAlreadyConfigured checks the merged result together with the saved file and
 * SecretStore.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zamowienia.App;

/// <summary>
/// Konfiguracja:
/// 1) appsettings.json (portable)
/// 2) appsettings.local.json
/// 3) AppConstants.ConfigPath
///
/// Hasła: SecretStore.
/// </summary>
public static class ConfigService
{
    /// <summary>
    /// Save, Load and DiagnosticsPackager all hand SecretStore this same constant, so passwords
    /// written by one are looked up with the same value by the others.
    /// </summary>
    internal const string SecretsPassphrase = "<secrets-passphrase>";

    /// <summary>
    /// Case-insensitive names let hand-edited files use any casing. The enum converter reads and
    /// writes enums as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static AppOptions Load()
    {
        var o = new AppOptions();
        // Order matters because each merge overrides what came before: appsettings.json, then
        // appsettings.local.json, then ConfigPath. A missing or unreadable file is simply skipped.
        TryMerge(o, Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        TryMerge(o, Path.Combine(AppContext.BaseDirectory, "appsettings.local.json"));
        TryMerge(o, AppConstants.ConfigPath);
        // Runs after all merges because Save keeps passwords out of the JSON at ConfigPath.
        SecretStore.LoadPasswordsInto(SecretsPassphrase, o.Subiekt, o.License);
        return o;
    }

    /// <summary>Wszystkie wymagane pola są ustawione. Hasło SQL może być w SecretStore.</summary>
    public static bool IsAlreadyConfigured(AppOptions o)
    {
        if (o is null) return false;
        // Requires the saved file itself, so values that come only from the files beside the
        // executable never count as configured.
        if (!File.Exists(AppConstants.ConfigPath)) return false;
        if (string.IsNullOrWhiteSpace(o.Subiekt.SqlServer)) return false;
        if (string.IsNullOrWhiteSpace(o.Subiekt.Database)) return false;
        if (string.IsNullOrWhiteSpace(o.License.AllowedNip)) return false;
        if (string.IsNullOrWhiteSpace(o.License.AllowedDatabase)) return false;
        // With SQL authentication and no password in memory, any encrypted secrets at all are
        // accepted; this does not check which passwords they hold.
        if (!o.Subiekt.IntegratedSecurity && string.IsNullOrEmpty(o.Subiekt.SqlPassword))
        {
            if (!SecretStore.HasEncryptedSecrets()) return false;
        }
        return true;
    }

    public static void Save(AppOptions options, bool savePasswordsToEnv = true)
    {
        // JSON głównego configu zawsze bez haseł — w SecretStore.
        var json = JsonSerializer.Serialize(CloneWithoutSecrets(options), JsonOpts);
        // Overwrites the whole file and does not create its directory, so
        // AppConstants.ConfigPath's folder must already exist.
        File.WriteAllText(AppConstants.ConfigPath, json);
        if (savePasswordsToEnv)
        {
            SecretStore.SavePasswords(
                SecretsPassphrase,
                options.Subiekt.SqlPassword,
                options.Subiekt.OperatorPassword,
                options.License.FtpPassword);
        }
    }

    /// <summary>Usuwa wszystkie hasła z obiektu (do zapisu JSON).</summary>
    private static AppOptions CloneWithoutSecrets(AppOptions src)
    {
        // A JSON round trip gives an independent copy, so blanking the passwords below leaves the
        // caller's object untouched.
        var json = JsonSerializer.Serialize(src, JsonOpts);
        var c = JsonSerializer.Deserialize<AppOptions>(json, JsonOpts) ?? new AppOptions();
        c.Subiekt.SqlPassword = "";
        c.Subiekt.OperatorPassword = "";
        c.License.FtpPassword = "";
        return c;
    }

    private static void TryMerge(AppOptions target, string path)
    {
        // A missing file is not an error and is not logged; only read or parse failures reach the
        // warning below.
        if (!File.Exists(path)) return;
        try
        {
            var json = File.ReadAllText(path);
            var src = JsonSerializer.Deserialize<AppOptions>(json, JsonOpts);
            if (src is null) return;
            Merge(target, src);
        }
        catch (Exception ex)
        {
            // The rest of the file is skipped; install.log notes it, so the fallback is seen.
            InstallLog.Warn($"Pominięto konfigurację {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Most string fields are copied only when non-blank, so an empty value in a later file keeps
    /// the earlier one.
    /// </summary>
    private static void Merge(AppOptions target, AppOptions src)
    {
        if (!string.IsNullOrWhiteSpace(src.Subiekt.SqlServer))
            target.Subiekt.SqlServer = src.Subiekt.SqlServer;
        if (!string.IsNullOrWhiteSpace(src.Subiekt.Database))
            target.Subiekt.Database = src.Subiekt.Database;
        if (!string.IsNullOrWhiteSpace(src.Subiekt.SqlUser))
            target.Subiekt.SqlUser = src.Subiekt.SqlUser;
        if (!string.IsNullOrWhiteSpace(src.Subiekt.SqlPassword))
            target.Subiekt.SqlPassword = src.Subiekt.SqlPassword;
        // Boolean fields are copied unconditionally. A later file that omits IntegratedSecurity
        // therefore still resets it to the default that AppOptions gives on deserialization.
        target.Subiekt.IntegratedSecurity = src.Subiekt.IntegratedSecurity;
        if (src.Subiekt.Operator is not null) target.Subiekt.Operator = src.Subiekt.Operator;
        if (!string.IsNullOrWhiteSpace(src.Subiekt.OperatorPassword))
            target.Subiekt.OperatorPassword = src.Subiekt.OperatorPassword;
        if (src.Subiekt.SferaConfigPath is not null) target.Subiekt.SferaConfigPath = src.Subiekt.SferaConfigPath;
        target.Subiekt.RunInBackground = src.Subiekt.RunInBackground;
        if (!string.IsNullOrWhiteSpace(src.Subiekt.ConnectionString))
            target.Subiekt.ConnectionString = src.Subiekt.ConnectionString;

        // Analiza and License are replaced as whole objects, not field by field, whereas Contact
        // below is merged per field.
        if (src.Analiza is not null) target.Analiza = src.Analiza;
        if (src.License is not null) target.License = src.License;
        if (src.Contact is not null)
        {
            if (!string.IsNullOrWhiteSpace(src.Contact.Name)) target.Contact.Name = src.Contact.Name;
            if (!string.IsNullOrWhiteSpace(src.Contact.Email)) target.Contact.Email = src.Contact.Email;
            if (!string.IsNullOrWhiteSpace(src.Contact.Phone)) target.Contact.Phone = src.Contact.Phone;
        }
    }
}
