namespace Zamowienia.App;

/// <summary>Podmiot zidentyfikowany na połączonym SQL (Firma_KodDezyfrujacy — NIP, nazwa firmy).</summary>
public sealed record CompanyIdentity(string Database, string Nip, string NazwaFirmy);
