using System.Net;

namespace Zamowienia.App;

/// <summary>Wysyłka pliku na FTP (rejestr licencji, pakiet diagnostyczny).</summary>
public static class FtpLicenseClient
{
    /// <summary>
    /// Ścieżka zaczynająca się od „/” jest bezwzględna, inna — względem katalogu po zalogowaniu.
    /// Błąd serwera trafia do wyjątku z jego odpowiedzią.
    /// </summary>
    public static async Task UploadBytesAsync(LicenseOptions ftp, string remotePath, byte[] data, CancellationToken ct = default)
    {
        var host = (ftp.FtpHost ?? "").Trim();
        if (string.IsNullOrEmpty(host)) throw new InvalidOperationException("Brak hosta FTP.");
        var port = ftp.FtpPort > 0 ? ftp.FtpPort : 21;
        var path = (remotePath ?? "").Replace('\\', '/');
        // W adresie FTP ścieżka jest względna; „%2F” na początku oznacza katalog główny serwera.
        var segments = string.Join("/", path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString));
        var uri = new Uri($"ftp://{host}:{port}/{(path.StartsWith("/") ? "%2F" : "")}{segments}");

        var req = (FtpWebRequest)WebRequest.Create(uri);
        req.Method = WebRequestMethods.Ftp.UploadFile;
        req.Credentials = new NetworkCredential(ftp.FtpUser ?? "", ftp.FtpPassword ?? "");
        req.UsePassive = ftp.FtpUsePassive;
        req.UseBinary = true;
        req.KeepAlive = false;
        req.ContentLength = data.Length;
        using var reg = ct.Register(() => req.Abort());
        try
        {
            using (var stream = await req.GetRequestStreamAsync().ConfigureAwait(false))
            {
                await stream.WriteAsync(data, 0, data.Length, ct).ConfigureAwait(false);
            }

            using var resp = (FtpWebResponse)await req.GetResponseAsync().ConfigureAwait(false);
        }
        catch (WebException ex)
        {
            ct.ThrowIfCancellationRequested();
            var answer = (ex.Response as FtpWebResponse)?.StatusDescription?.Trim();
            throw new InvalidOperationException(
                $"FTP {host}:{port} {path}: {(string.IsNullOrEmpty(answer) ? ex.Message : answer)}", ex);
        }
    }
}
