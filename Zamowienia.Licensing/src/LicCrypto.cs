namespace Zamowienia.Licensing;

/// <summary>
/// Wspólne przekształcenia danych licencji.
/// </summary>
public static class LicCrypto
{
    /// <summary>NIP w postaci samych cyfr ("" dla null), np. "123-456-78-90" → "1234567890".</summary>
    public static string NormalizeNip(string? nip) =>
        new((nip ?? "").Where(char.IsDigit).ToArray());
}
