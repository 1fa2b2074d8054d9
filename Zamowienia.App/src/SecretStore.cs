/*
 * Encrypts and decrypts passwords with a passphrase and keeps the three results (SQL, operator,
 * FTP) in environment variables, both for the process and, where the platform allows, for the
 * user. Encrypt derives separate AES and HMAC keys from the passphrase and a fresh random salt,
 * then appends a MAC over the salt, IV and ciphertext. Decrypt checks that MAC before decrypting,
 * so a wrong passphrase throws CryptographicException rather than returning garbage. SavePasswords
 * writes all three variables. LoadPasswordsInto reads them back with the same passphrase and fills
 * only option fields that are still empty.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zamowienia.App;

/// <summary>
/// Hasła zaszyfrowane hasłem głównym w zmiennych środowiskowych użytkownika (ZAM_*_PASSWORD_ENC).
/// Format: Base64(sól 16 B | IV 16 B | AES-256-CBC | HMAC-SHA256 32 B), klucze z PBKDF2 hasła.
/// </summary>
public static class SecretStore
{
    private const string SqlVar = "ZAM_SQL_PASSWORD_ENC";
    private const string OperatorVar = "ZAM_OPERATOR_PASSWORD_ENC";
    private const string FtpVar = "ZAM_FTP_PASSWORD_ENC";
    /// <summary>
    /// Sizes are in bytes. The 16-byte IV matches the AES block size.
    /// </summary>
    private const int SaltSize = 16, IvSize = 16, MacSize = 32, Iterations = 10000;

    public static string Encrypt(string password, string plain)
    {
        var salt = RandomBytes(SaltSize);
        var iv = RandomBytes(IvSize);
        var (encKey, macKey) = DeriveKeys(password, salt);
        byte[] cipher;
        using (var aes = Aes.Create())
        using (var enc = aes.CreateEncryptor(encKey, iv))
        {
            // A null plaintext is encrypted as an empty string. With the default PKCS7 padding,
            // that still gives one full 16-byte cipher block.
            var data = Encoding.UTF8.GetBytes(plain ?? "");
            cipher = enc.TransformFinalBlock(data, 0, data.Length);
        }

        var body = Concat(salt, iv, cipher);
        using var hmac = new HMACSHA256(macKey);
        return Convert.ToBase64String(Concat(body, hmac.ComputeHash(body)));
    }

    public static string Decrypt(string password, string cipher)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String((cipher ?? "").Trim()); }
        catch (FormatException) { throw new CryptographicException("Tekst nie jest zaszyfrowanym hasłem (Base64)."); }
        // The smallest valid input is 16 salt + 16 IV + 16 (one cipher block) + 32 MAC = 80 bytes,
        // because even an empty plaintext pads to one block.
        if (raw.Length < SaltSize + IvSize + 16 + MacSize)
            throw new CryptographicException("Tekst nie jest zaszyfrowanym hasłem (za krótki).");

        var salt = Slice(raw, 0, SaltSize);
        var iv = Slice(raw, SaltSize, IvSize);
        // The MAC covers everything except the last 32 bytes: salt, IV and ciphertext. This is the
        // same body that Encrypt hashed.
        var bodyLen = raw.Length - MacSize;
        var (encKey, macKey) = DeriveKeys(password, salt);
        using (var hmac = new HMACSHA256(macKey))
        {
            var mac = hmac.ComputeHash(raw, 0, bodyLen);
            var diff = 0;
            // All 32 bytes are folded into one value instead of stopping at the first mismatch, so
            // the check takes the same time wherever the bytes differ.
            for (var i = 0; i < MacSize; i++) diff |= mac[i] ^ raw[bodyLen + i];
            if (diff != 0) throw new CryptographicException("Złe hasło albo uszkodzone dane.");
        }

        using var aes = Aes.Create();
        using var dec = aes.CreateDecryptor(encKey, iv);
        var start = SaltSize + IvSize;
        // The ciphertext runs from offset 32 up to bodyLen. For example, an 80-byte input has
        // bodyLen 48, so 16 bytes are decrypted from offset 32.
        return Encoding.UTF8.GetString(dec.TransformFinalBlock(raw, start, bodyLen - start));
    }

    public static void SavePasswords(string passphrase, string sqlPassword, string operatorPassword, string ftpPassword)
    {
        Store(SqlVar, passphrase, sqlPassword);
        Store(OperatorVar, passphrase, operatorPassword);
        Store(FtpVar, passphrase, ftpPassword);
    }

    /// <summary>Uzupełnia tylko puste pola; nieczytelne wartości są pomijane.</summary>
    public static void LoadPasswordsInto(string passphrase, SubiektOptions subiekt, LicenseOptions license)
    {
        // Load gives null when the variable is missing or unreadable. The ?? then keeps the
        // current empty value.
        if (string.IsNullOrEmpty(subiekt.SqlPassword)) subiekt.SqlPassword = Load(SqlVar, passphrase) ?? subiekt.SqlPassword;
        if (string.IsNullOrEmpty(subiekt.OperatorPassword)) subiekt.OperatorPassword = Load(OperatorVar, passphrase) ?? subiekt.OperatorPassword;
        if (string.IsNullOrEmpty(license.FtpPassword)) license.FtpPassword = Load(FtpVar, passphrase) ?? license.FtpPassword;
    }

    public static bool HasEncryptedSecrets() =>
        new[] { SqlVar, OperatorVar, FtpVar }.Any(v => !string.IsNullOrEmpty(Read(v)));

    private static void Store(string name, string passphrase, string? plain)
    {
        // A null or empty password gives null, which removes the variable, so saving an empty
        // password clears the stored one.
        var value = string.IsNullOrEmpty(plain) ? null : Encrypt(passphrase, plain!);
        // The process variable is set first, so Read in this process sees the new value even if
        // the user-level write fails.
        Environment.SetEnvironmentVariable(name, value);
        // Mono (Linux) nie ma środowiska użytkownika: tam wywołanie nic nie robi.
        try { Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User); }
        catch { /* brak uprawnień / platforma */ }
    }

    private static string? Read(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // A non-empty process value wins. The user-level variable is only consulted when the
        // process has none.
        if (!string.IsNullOrEmpty(v)) return v;
        try { return Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User); }
        catch { return null; }
    }

    private static string? Load(string name, string passphrase)
    {
        var v = Read(name);
        if (string.IsNullOrEmpty(v)) return null;
        // Any failure, including a wrong passphrase or corrupted data, becomes null. The caller
        // cannot tell these apart.
        try { return Decrypt(passphrase, v!); }
        catch { return null; }
    }

    private static (byte[] EncKey, byte[] MacKey) DeriveKeys(string password, byte[] salt)
    {
        using var kdf = new Rfc2898DeriveBytes(password ?? "", salt, Iterations, HashAlgorithmName.SHA256);
        // 64 bytes of PBKDF2-SHA256 output are split into a 32-byte AES-256 key and a separate
        // 32-byte HMAC key.
        var k = kdf.GetBytes(64);
        return (Slice(k, 0, 32), Slice(k, 32, 32));
    }

    private static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(b);
        return b;
    }

    private static byte[] Slice(byte[] src, int offset, int count)
    {
        var r = new byte[count];
        Buffer.BlockCopy(src, offset, r, 0, count);
        return r;
    }

    private static byte[] Concat(params byte[][] parts)
    {
        var r = new byte[parts.Sum(p => p.Length)];
        var o = 0;
        foreach (var p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
        return r;
    }
}
