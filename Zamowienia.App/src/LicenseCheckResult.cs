/*
 * Holds the outcome of a license check and turns it into one status-bar line of the form "company
 * · license".
 */
using System;

namespace Zamowienia.App;

public sealed class LicenseCheckResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public DateTime? Expires { get; init; }
    public CompanyIdentity? Company { get; init; }
    public LicenseMode? Mode { get; init; }
    public bool Expired { get; init; }

    public string FormatStatusBar()
    {
        var company = Company is { } c
            ? $"{(string.IsNullOrWhiteSpace(c.NazwaFirmy) ? "Podmiot" : c.NazwaFirmy)}  ·  NIP {c.Nip}  ·  baza {c.Database}"
            : "Podmiot: —";

        string license;
        // Branch order matters. Expiry wins over a failed check, and a trial wins over the
        // open-ended fallback. Only the first line of a multi-line Message is shown.
        if (Expired && Expires is not null)
        {
            license = $"licencja WYGASŁA {Expires:yyyy-MM-dd}";
        }
        else if (!Ok)
        {
            license = "licencja NIEPOTWIERDZONA: " + Message.Split('\n')[0];
        }
        else if (Mode is LicenseMode.Trial)
        {
            license = Expires is null
                ? $"licencja testowa (max {3} poz./ZD)"
                : $"licencja testowa do {Expires:yyyy-MM-dd} (max {3} poz./ZD)";
        }
        else if (Mode is LicenseMode.OneTime || Expires is null)
        {
            license = "licencja bezterminowa";
        }
        else
        {
            license = $"licencja do {Expires:yyyy-MM-dd}";
        }

        return $"{company}  ·  {license}";
    }
}
