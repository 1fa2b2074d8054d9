/*
 * Holds fixed application values and builds the license-order address. ConfigDir and ConfigPath
 * create the per-user settings folder on every read, and when config.json is missing there they
 * copy it from an older folder location. BuildLicenseOrderUrl assembles a query string from the
 * options and an optional license check result. OpenLicenseOrder hands that address to the shell
 * browser and shows it in a message box if starting the browser fails.
 */
namespace Zamowienia.App;

public static class AppConstants
{
    public const string MasterPassword = "CHANGE_ME";
    public const string LicenseOrderUrl = "https://vendor.example/licencje/";

    public const int TrialMaxProductsPerZd = 3;

    public static string ConfigDir
    {
        get
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "vendor.example", "ZamowieniaGt");
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string ConfigPath
    {
        get
        {
            var path = System.IO.Path.Combine(ConfigDir, "config.json");
            // The copy runs only when the new file is missing, so an existing config is never
            // overwritten. A failed copy is ignored and the path is returned anyway, leaving the
            // caller to find no file there.
            if (!System.IO.File.Exists(path))
            {
                var legacy = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZamowieniaGt", "config.json");
                if (System.IO.File.Exists(legacy))
                {
                    try { System.IO.File.Copy(legacy, path); } catch { }
                }
            }
            return path;
        }
    }

    public static string BuildLicenseOrderUrl(
        AppOptions options,
        LicenseCheckResult? license = null,
        string? kind = null,
        int? months = null,
        string? message = null)
    {
        // Each field prefers the license result's company data and falls back to the options. The
        // database name falls back twice: first to AllowedDatabase, then to the Subiekt database
        // name.
        var company = license?.Company?.NazwaFirmy ?? options.Contact.Name ?? "";
        var nip = !string.IsNullOrWhiteSpace(license?.Company?.Nip)
            ? license!.Company.Nip
            : options.License.AllowedNip;
        var database = !string.IsNullOrWhiteSpace(license?.Company?.Database)
            ? license!.Company.Database
            : !string.IsNullOrWhiteSpace(options.License.AllowedDatabase)
                ? options.License.AllowedDatabase
                : options.Subiekt.Database;

        kind ??= "extend";
        // When there is no license, or the result is neither Ok nor Expired, kind is forced to
        // "new". An expired, trial or subscription license forces "extend". Any other valid
        // license keeps the caller's kind, which defaults to "extend".
        if (license is not { Ok: true } && license is not { Expired: true })
            kind = "new";
        else if (license.Expired || license.Mode is LicenseMode.Trial or LicenseMode.Subscription)
            kind = "extend";

        months ??= 12;
        message ??= license?.Expired == true
            ? $"Przedłużenie z aplikacji — wygasła {license.Expires:yyyy-MM-dd}"
            : "Zamówienie z aplikacji Zamówienia GT";

        // Every text value is trimmed and percent-escaped, while months is written as a plain
        // integer. Email and phone are trimmed without a null check, so ContactOptions must keep
        // them non-null.
        var q = new List<string>
        {
            "src=app",
            "program=" + Uri.EscapeDataString(options.License.ProgramName ?? "ZamowieniaGt"),
            "company=" + Uri.EscapeDataString(company.Trim()),
            "nip=" + Uri.EscapeDataString(LicenseService.NormalizeNip(nip)),
            "database=" + Uri.EscapeDataString(database.Trim()),
            "email=" + Uri.EscapeDataString(options.Contact.Email.Trim()),
            "phone=" + Uri.EscapeDataString(options.Contact.Phone.Trim()),
            "kind=" + Uri.EscapeDataString(kind),
            "months=" + months.Value,
            "message=" + Uri.EscapeDataString(message)
        };

        return LicenseOrderUrl.TrimEnd('/') + "/?" + string.Join("&", q);
    }

    /// <summary>Otwiera przeglądarkę w stronie licencji z parametrami programu (bez hasła Sfery).</summary>
    public static void OpenLicenseOrder(AppOptions options, LicenseCheckResult? license = null)
    {
        var url = BuildLicenseOrderUrl(options, license);

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(
                ex.Message + "\n\n" + url,
                "Przeglądarka",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
    }
}
