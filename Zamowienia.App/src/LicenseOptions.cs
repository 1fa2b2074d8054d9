/*
 * Carries the settings for checking and publishing licenses. These are the database and NIP a
 * check must match, how long a dated license may run without a successful online attempt, and the
 * FTP target that receives the registry file so it can be read from a public URL.
 */
using System;

namespace Zamowienia.App;

/// <summary>Opcje weryfikacji licencji (jeden rejestr per program, np. Zamowienia_licencje.json).</summary>
public sealed class LicenseOptions
{
    /// <summary>Tryb używany przy nowej publikacji (jedna licencja na cały plik).</summary>
    public LicenseMode Mode { get; set; }

    /// <summary>Data ważności generowanej publikacji.</summary>
    public DateTime? PublishExpires { get; set; }

    /// <summary>Baza danych wymagana przy weryfikacji; pusto = dowolna.</summary>
    public string AllowedDatabase { get; set; } = "";

    /// <summary>NIP wymagany przy weryfikacji (cyfry); pusto = nie sprawdzaj NIP.</summary>
    public string AllowedNip { get; set; } = "";

    /// <summary>Opcjonalny URL pliku z identyfikatorem (online), np. https://host/licencja.txt</summary>
    public string SubscriptionUrl { get; set; } = "";

    /// <summary>Nazwa programu w komunikatach i kategorii zdarzeń SQL.</summary>
    public string ProgramName { get; set; } = "ZamowieniaGt";

    /// <summary>Ile dni program może działać przy licencji czasowej bez udanej próby online.</summary>
    public int OfflineGraceDays { get; set; } = 7;

    /// <summary>Serwer FTP do publikacji rejestru licencji (plik na publicznym URL).</summary>
    public string FtpHost { get; set; } = "ftp.licencje.example";
    /// <summary>
    /// These are the port, account, password and remote folder for the FTP upload, used together
    /// with FtpHost. The password defaults to empty.
    /// </summary>
    public int FtpPort { get; set; } = 21;
    public string FtpUser { get; set; } = "licencje@serwis.example";
    public string FtpPassword { get; set; } = "";
    public string FtpRemoteDir { get; set; } = "/public_html/serwis/licencje";
    /// <summary>Nazwa pliku na serwerze i w URL, np. Zamowienia_licencje.json. Pusto = {NazwaProgramu}_licencje.json.</summary>
    public string FtpFileName { get; set; } = "";
    /// <summary>
    /// Passive mode is on by default, so the client opens the FTP data connections.
    /// </summary>
    public bool FtpUsePassive { get; set; } = true;
}
