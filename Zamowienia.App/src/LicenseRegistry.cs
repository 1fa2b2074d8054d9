/*
 * Keeps per-program, per-NIP license entries in a registry. The registry is serialized to JSON and
 * encrypted with a master password into a prefixed file body. DecryptRegistry reads that body back
 * and also accepts bare JSON or unprefixed ciphertext. Upsert and Find key entries by program
 * name, ignoring case, and by normalized NIP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zamowienia.App;

/// <summary>
/// Holds one license for one program and NIP. A null Expires means no end date, and UpdatedUtc is
/// refreshed on every Upsert.
/// </summary>
public sealed class LicenseEntry
{
    public LicenseMode Mode { get; set; }
    public DateTime? Expires { get; set; }
    public string Program { get; set; } = "ZamowieniaGt";
    public string Nip { get; set; } = "";
    public string Database { get; set; } = "";
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>Rejestr indywidualnych licencji (jeden plik na program, np. ZamowieniaGt_licencje.json).</summary>
public sealed class LicenseRegistry
{
    public int Version { get; set; } = 1;
    public List<LicenseEntry> Entries { get; set; } = new();
}

public static class LicenseCrypto
{
    public const string FilePrefix = "ZAML1.";

    /// <summary>
    /// The string enum converter writes modes by name. Case-insensitive property names let files
    /// with differently cased keys still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string EncryptRegistry(LicenseRegistry registry, string masterPassword)
    {
        var json = JsonSerializer.Serialize(registry, JsonOpts);
        return FilePrefix + SecretStore.Encrypt(masterPassword, json);
    }

    public static LicenseRegistry DecryptRegistry(string fileBody, string masterPassword)
    {
        // Null, empty or whitespace-only input returns an empty registry instead of throwing.
        var text = (fileBody ?? "").Trim();
        if (string.IsNullOrEmpty(text))
        {
            return new LicenseRegistry();
        }

        string json;
        if (text.StartsWith(FilePrefix, StringComparison.Ordinal))
        {
            json = SecretStore.Decrypt(masterPassword, text[FilePrefix.Length..]);
        }
        else if (text.StartsWith('{'))
        {
            json = text; // legacy plain JSON
        }
        else
        {
            // Text that has no prefix and does not start with a brace is tried as raw ciphertext.
            // Any failure there becomes a single format error.
            try
            {
                json = SecretStore.Decrypt(masterPassword, text);
            }
            catch
            {
                throw new InvalidOperationException("Plik licencji nie jest w formacie ZAML1 (zaszyfrowany hasłem głównym).");
            }
        }

        return JsonSerializer.Deserialize<LicenseRegistry>(json, JsonOpts) ?? new LicenseRegistry();
    }

    public static void Upsert(LicenseRegistry registry, LicenseEntry entry)
    {
        // Fields are normalized before the lookup so the match below compares like with like.
        // OneTime entries always lose their expiry.
        entry.Nip = LicenseService.NormalizeNip(entry.Nip);
        entry.Database = (entry.Database ?? "").Trim();
        entry.Program = string.IsNullOrWhiteSpace(entry.Program) ? "ZamowieniaGt" : entry.Program.Trim();
        entry.UpdatedUtc = DateTime.UtcNow;
        if (entry.Mode == LicenseMode.OneTime)
        {
            entry.Expires = null;
        }

        // An existing entry with the same program and NIP is replaced whole and keeps its
        // position, so each key appears only once.
        var idx = registry.Entries.FindIndex(e =>
            string.Equals(e.Program, entry.Program, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(LicenseService.NormalizeNip(e.Nip), entry.Nip, StringComparison.Ordinal));
        if (idx >= 0)
        {
            registry.Entries[idx] = entry;
        }
        else
        {
            registry.Entries.Add(entry);
        }
    }

    public static LicenseEntry? Find(LicenseRegistry registry, string program, string nip)
    {
        var want = LicenseService.NormalizeNip(nip);
        // An empty normalized NIP returns null without searching the entries.
        if (string.IsNullOrEmpty(want))
        {
            return null;
        }

        return registry.Entries.FirstOrDefault(e =>
            string.Equals(e.Program, program, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(LicenseService.NormalizeNip(e.Nip), want, StringComparison.Ordinal));
    }

    /// <summary>
    /// An entry with no expiry is always active. Otherwise only the date parts are compared, so an
    /// entry stays active through its whole expiry day.
    /// </summary>
    public static bool IsActive(LicenseEntry entry, DateTime today) =>
        entry.Expires is not { } exp || exp.Date >= today.Date;

    public static string Describe(LicenseEntry e)
    {
        var mode = e.Mode == LicenseMode.OneTime ? "bezterminowa" : "czasowa";
        var exp = e.Expires is null ? "bez daty" : $"do {e.Expires:yyyy-MM-dd}";
        return $"{e.Program} / NIP {e.Nip} / DB {e.Database} / {mode} ({exp})";
    }
}
