// TEMPORARY skeleton so the program compiles while the gaps are filled; each class moves to its own file.
using Zamowienia.Licensing;
namespace Zamowienia.App;
public static class LicenseService
{
    public static string NormalizeNip(string? nip) => LicCrypto.NormalizeNip(nip);
    public static string BuildLicenseFileName(string program, string nip, string database) => throw new NotImplementedException();
    public static string BuildPublicUrl(LicenseOptions lic, string? fileName = null) => throw new NotImplementedException();
    public static Task<CompanyIdentity> ReadCompanyAsync(SubiektOptions subiekt, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<string> PublishAsync(AppOptions options, LicenseEntry entry, CancellationToken ct = default) => throw new NotImplementedException();
    public static Task<LicenseCheckResult> VerifyAsync(AppOptions options, CancellationToken ct = default) => throw new NotImplementedException();
}
public static class SecretStore
{
    public static string Encrypt(string password, string plain) => throw new NotImplementedException();
    public static string Decrypt(string password, string cipher) => throw new NotImplementedException();
    public static void SavePasswords(string passphrase, string sqlPassword, string operatorPassword, string ftpPassword) => throw new NotImplementedException();
    public static void LoadPasswordsInto(string passphrase, SubiektOptions subiekt, LicenseOptions license) => throw new NotImplementedException();
    public static bool HasEncryptedSecrets() => throw new NotImplementedException();
}
public static class InstallLog
{
    public static string LogPath => throw new NotImplementedException();
    public static void Info(string msg) { }
    public static void Warn(string msg) { }
    public static void Error(string msg, Exception? ex = null) { }
    public static void Step(int step, string title) { }
}
public static class FtpLicenseClient
{
    public static Task UploadBytesAsync(LicenseOptions ftp, string remotePath, byte[] data, CancellationToken ct = default) => throw new NotImplementedException();
}
public sealed class SubiektXmlConfig
{
    public string? SqlServer { get; set; }
    public string? Database { get; set; }
    public string? SqlLoginHint { get; set; }
    public string? AuthMode { get; set; }
}
public static class SubiektXmlReader
{
    public static string? FindFile() => null;
    public static SubiektXmlConfig Read(string path) => throw new NotImplementedException();
}
