/*
 * Exercises the licence, configuration and diagnostics jobs against servers started on loopback
 * for each test: an FTP server run from a Python script, a one-file HTTP listener and a company
 * schema on the SQL database. LicenseJobsFixture moves the config folder to a temporary directory
 * before any test of the class runs, so every Save, Load and diagnostics package here works in
 * that shared folder. Tests that save passwords always save default options at the end, which
 * clears the stored secrets before the next test. The rule tests call the crypto, URL, order-link
 * and status-bar helpers directly, with no servers.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Zamowienia.App;

namespace Zamowienia.Tests;

/// <summary>
/// Points AppConstants.ConfigDir at a temporary folder: under Mono LocalApplicationData follows
/// XDG_DATA_HOME, so config.json, install.log and events.jsonl stay out of the user's folder.
/// </summary>
public sealed class LicenseJobsFixture : IDisposable
{
    /// <summary>
    /// A fresh GUID in N format (32 hex digits, no dashes) keeps separate runs from ever sharing a
    /// folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zam-tests-" + Guid.NewGuid().ToString("N"));

    public LicenseJobsFixture()
    {
        Directory.CreateDirectory(_dir);
        // xUnit builds a class fixture before the first test of the class, so the variable is
        // already set when these tests first save or load configuration.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
    }

    public void Dispose()
    {
        // Any failure here, such as a file still held open, is swallowed so cleanup never fails
        // the run; the folder may then be left behind.
        try { Directory.Delete(_dir, true); } catch { }
    }
}

/// <summary>
/// The fixture is never injected: declaring IClassFixture is enough for xUnit to create it once and
/// dispose it after the class. Tests of one class run one after another, which the shared config
/// folder and the Db tables rely on.
/// </summary>
public class LicenseJobsTests : IClassFixture<LicenseJobsFixture>
{
    /// <summary>
    /// Digits-only NIP; the tests pass dashed forms and expect this value back, so the code under
    /// test normalizes every NIP it stores or compares.
    /// </summary>
    const string Nip = "1234567890";

    // ---- jobs ----

    [Fact]
    public async Task Publish_UploadsTheEncryptedRegistryToFtp_AndItDecryptsBack()
    {
        // Port 0 lets the script pick a free port, which is read back into Port. The published
        // file is read later from Root/lic, so that folder holds the files of user lic.
        using var ftp = new FtpStandIn(0, "lic:tajne:lic");
        // The default FtpRemoteDir leads the upload into this folder, which the test creates
        // beforehand; the public URL checked below leaves its public_html part out.
        var dir = Path.Combine(ftp.Root, "lic", "public_html", "serwis", "licencje");
        Directory.CreateDirectory(dir);
        var o = new AppOptions();
        // l is the same object PublishAsync gets, so the fields it fills in (file name, allowed
        // NIP and database, subscription URL) are read back through it.
        var l = o.License;
        (l.FtpHost, l.FtpPort, l.FtpUser, l.FtpPassword) = ("127.0.0.1", ftp.Port, "lic", "tajne");
        // An expired entry: the file published here can never pass a check.
        var entry = new LicenseEntry { Nip = "123-456-78-90", Database = "DEMO", Mode = LicenseMode.Subscription, Expires = new DateTime(2020, 1, 31) };

        // Publishing stores the entry in a registry encrypted with AppConstants.MasterPassword,
        // uploads it and returns a text that names the public URL.
        var info = await LicenseService.PublishAsync(o, entry);

        // The file name is program, digits-only NIP and database joined by underscores, built here
        // from the dashed NIP of the entry.
        Assert.Equal(("ZamowieniaGt_1234567890_DEMO.lic", Nip, "DEMO"), (l.FtpFileName, l.AllowedNip, l.AllowedDatabase));
        // The URL uses https on the FTP host, with public_html removed from the remote folder and
        // the file name appended.
        Assert.Equal("https://127.0.0.1/serwis/licencje/ZamowieniaGt_1234567890_DEMO.lic", l.SubscriptionUrl);
        Assert.Contains(l.SubscriptionUrl, info);
        var body = File.ReadAllText(Path.Combine(dir, l.FtpFileName));
        // Decrypting with the same master password and finding the entry by program and NIP proves
        // the upload holds this entry, not just any file.
        var back = LicenseCrypto.Find(LicenseCrypto.DecryptRegistry(body, AppConstants.MasterPassword), "ZamowieniaGt", Nip);
        Assert.Equal(("DEMO", new DateTime(2020, 1, 31)), (back!.Database, back.Expires));

        // A wrong password makes the server answer with FTP reply 530, which PublishAsync passes
        // on inside its InvalidOperationException.
        l.FtpPassword = "zle";
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.PublishAsync(o, entry));
        Assert.Contains("530", ex.Message);
        // With the password still wrong, an entry holding only a database must fail with the same
        // exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseService.PublishAsync(o, new LicenseEntry { Database = "DEMO" }));
    }

    [Fact]
    public async Task ReadCompany_TakesTheLicenceNip_ElseTheLicenceAddress()
    {
        // With no licence NIP, the NIP and name come from the address row filled from adrNip,
        // normalized from its dashed form.
        var s = await Db.CompanyAsync(licNip: null, adrNip: "123-456-78-90", name: "Firma Testowa");
        Assert.Equal(new CompanyIdentity(Db.Name, Nip, "Firma Testowa"), await LicenseService.ReadCompanyAsync(s));

        // When both are set the licence NIP wins: 987-654-32-10 comes back as 9876543210, not the
        // address NIP.
        s = await Db.CompanyAsync(licNip: "987-654-32-10", adrNip: Nip, name: "Firma Testowa");
        Assert.Equal("9876543210", (await LicenseService.ReadCompanyAsync(s)).Nip);
    }

    [Fact]
    public async Task Verify_RefusesOnOtherNipOrDatabase_AndWhenTheApiIsUnreachable()
    {
        // The database holds licence NIP 1234567890 and no address NIP.
        var o = new AppOptions { Subiekt = await Db.CompanyAsync(licNip: Nip, adrNip: null, name: "Firma Testowa") };

        // A different allowed NIP is refused with the database NIP named in the message; Company
        // is still filled, so the company is read before the comparison.
        o.License.AllowedNip = "111-111-11-11";
        var r = await LicenseService.VerifyAsync(o);
        Assert.False(r.Ok);
        Assert.Contains("NIP bazy (1234567890)", r.Message);
        Assert.Equal("Firma Testowa", r.Company!.NazwaFirmy);

        (o.License.AllowedNip, o.License.AllowedDatabase) = (Nip, "INNA");
        r = await LicenseService.VerifyAsync(o);
        Assert.False(r.Ok);
        Assert.Contains("baza licencji (INNA)", r.Message);

        // The API host does not resolve here; the file at SubscriptionUrl holds an expired entry.
        o.License.AllowedDatabase = Db.Name;
        // The registry is encrypted with the master password, the same one the publish test
        // decrypts with, so VerifyAsync can read the served file.
        var reg = new LicenseRegistry();
        LicenseCrypto.Upsert(reg, new LicenseEntry { Nip = Nip, Database = Db.Name, Mode = LicenseMode.Subscription, Expires = DateTime.Today.AddDays(-1) });
        // The server is disposed before the asserts; the result is already held in r.
        using (var http = new OneFileServer(LicenseCrypto.EncryptRegistry(reg, AppConstants.MasterPassword)))
        {
            o.License.SubscriptionUrl = http.Url;
            r = await LicenseService.VerifyAsync(o);
        }
        Assert.False(r.Ok);
        Assert.True(r.Expired);
        // Expired comes from the served file even though the message also reports the API outage,
        // and the message says no successful check is on record.
        Assert.Contains("API licencji niedostępne", r.Message);
        Assert.Contains("brak zapisu udanego sprawdzenia", r.Message);

        // Port 1 on loopback, in SqlClient's host,port form, takes no connections, so reading the
        // company fails and Company stays null.
        o.Subiekt.SqlServer = "127.0.0.1,1";
        r = await LicenseService.VerifyAsync(o);
        Assert.False(r.Ok);
        Assert.Null(r.Company);
        Assert.StartsWith("Nie odczytano danych firmy", r.Message);
    }

    [Fact]
    public void ConfigSave_KeepsPasswordsOutOfConfigJson_AndLoadBringsThemBack()
    {
        var o = new AppOptions();
        (o.Subiekt.Database, o.Subiekt.SqlPassword, o.Subiekt.OperatorPassword, o.License.FtpPassword) = ("DEMO", "sql-Haslo1", "op-Haslo2", "ftp-Haslo3");
        try
        {
            ConfigService.Save(o);
            var json = File.ReadAllText(AppConstants.ConfigPath);
            Assert.DoesNotContain("Haslo", json);
            // The value kept in ZAM_SQL_PASSWORD_ENC must not show the plain password either.
            Assert.DoesNotContain("Haslo", Environment.GetEnvironmentVariable("ZAM_SQL_PASSWORD_ENC"));
            // Saving non-empty passwords leaves encrypted secrets stored outside config.json, and
            // Load merges them back.
            Assert.True(SecretStore.HasEncryptedSecrets());
            var back = ConfigService.Load();
            Assert.Equal(("DEMO", "sql-Haslo1", "op-Haslo2", "ftp-Haslo3"),
                (back.Subiekt.Database, back.Subiekt.SqlPassword, back.Subiekt.OperatorPassword, back.License.FtpPassword));

            // Merge: blank values keep the defaults, the licence section is taken whole, and a
            // password already in the file is not replaced by the stored one.
            File.WriteAllText(AppConstants.ConfigPath, """
                {"Subiekt": {"SqlServer": " ", "Database": "DB1", "SqlPassword": "z-pliku"},
                 "License": {"AllowedNip": "1234567890", "OfflineGraceDays": 3}}
                """);
            back = ConfigService.Load();
            // Traced: the blank SqlServer falls back to the default, Database and SqlPassword come
            // from the file, and OperatorPassword, absent from the file, comes from the stored
            // secret.
            Assert.Equal((new SubiektOptions().SqlServer, "DB1", "z-pliku", "op-Haslo2"),
                (back.Subiekt.SqlServer, back.Subiekt.Database, back.Subiekt.SqlPassword, back.Subiekt.OperatorPassword));
            // The NIP and OfflineGraceDays 3 come from the file, FtpHost missing there is the
            // default, and FtpPassword is the stored one.
            Assert.Equal((Nip, 3, new LicenseOptions().FtpHost, "ftp-Haslo3"),
                (back.License.AllowedNip, back.License.OfflineGraceDays, back.License.FtpHost, back.License.FtpPassword));
        }
        finally
        {
            // Saving default options with empty passwords clears the stored secrets, so the next
            // test starts without them, as the asserts after the block check.
            ConfigService.Save(new AppOptions());
        }
        Assert.False(SecretStore.HasEncryptedSecrets());
        Assert.Equal("", ConfigService.Load().Subiekt.SqlPassword);
    }

    [Fact]
    public async Task Diagnostics_UploadLandsAZipOnFtp_AndSkipsRepeatsWithin30Seconds()
    {
        // The diagnostics upload goes to a fixed host name on port 21, so that name has to resolve
        // to loopback for the upload to reach the local server.
        Assert.True(Dns.GetHostAddresses("ftp.orders.example").Any(IPAddress.IsLoopback),
            "ftp.orders.example must map to 127.0.0.1 in /etc/hosts (the start script adds it)");
        using var ftp = FtpStandIn.ForDiagnostics();
        // Uploads land under Root/diag/licencje/diag, and that folder is created up front.
        Directory.CreateDirectory(Path.Combine(ftp.Root, "diag", "licencje", "diag"));
        var o = new AppOptions();
        (o.Subiekt.Database, o.Subiekt.SqlPassword, o.License.AllowedNip) = ("DEMO", "sql-Haslo1", Nip);
        try
        {
            // Saving first puts an SQL password into the stored configuration, so the sanitized
            // copy below has something to leave out.
            ConfigService.Save(o);
            // The returned remote path is relative to the user's folder; the reason ends up in
            // meta.txt and in the zip name.
            var remote = await DiagnosticsPackager.UploadAsync(o, "admin-manual", new InvalidOperationException("próba"));

            // The name is program, NIP and database, then a variable part, then the reason.
            Assert.Matches(@"^licencje/diag/ZamowieniaGt_1234567890_DEMO_.+_admin-manual\.zip$", remote);
            using var zip = new ZipArchive(File.OpenRead(Path.Combine(ftp.Root, "diag", remote!)));
            // xUnit's Subset takes the superset first: all five files must be in the zip, and more
            // may be.
            Assert.Subset(new HashSet<string>(zip.Entries.Select(e => e.FullName)),
                new HashSet<string> { "meta.txt", "install.log", "events.jsonl", "config.sanitized.json", "exception.txt" });
            Assert.Contains("Reason: admin-manual", Text(zip, "meta.txt"));
            // events.jsonl already holds the diag-upload event, so that event is written before
            // the zip is built.
            Assert.Contains("diag-upload", Text(zip, "events.jsonl"));
            var cfg = Text(zip, "config.sanitized.json");
            Assert.Contains("\"Database\": \"DEMO\"", cfg);
            Assert.DoesNotContain("Haslo", cfg);

            // Another reason right after returns null and is skipped, yet install-ok still
            // uploads, so the repeat window does not hold back every reason.
            Assert.Null(await DiagnosticsPackager.UploadAsync(o, "blad-analizy"));
            Assert.NotNull(await DiagnosticsPackager.UploadAsync(o, "install-ok"));
        }
        finally
        {
            ConfigService.Save(new AppOptions());
        }
    }

    // ---- rules ----

    [Fact]
    public void Registry_RoundTripsUnderItsPassword_AndAnotherPasswordThrows()
    {
        var reg = new LicenseRegistry();
        // The dashed NIP and the padded database are stored as digits and a trimmed DEMO.
        LicenseCrypto.Upsert(reg, new LicenseEntry { Nip = "123-456-78-90", Database = " DEMO ", Mode = LicenseMode.Subscription, Expires = new DateTime(2020, 1, 31) });
        var text = LicenseCrypto.EncryptRegistry(reg, "haslo-testowe");
        Assert.StartsWith(LicenseCrypto.FilePrefix, text);
        // The NIP must not appear anywhere in the encrypted text.
        Assert.DoesNotContain(Nip, text);

        var back = LicenseCrypto.DecryptRegistry(text, "haslo-testowe").Entries.Single();
        Assert.Equal((Nip, "DEMO", LicenseMode.Subscription), (back.Nip, back.Database, back.Mode));
        // ThrowsAny accepts any CryptographicException subtype, since the exact type raised for a
        // wrong password is not pinned down.
        Assert.ThrowsAny<CryptographicException>(() => LicenseCrypto.DecryptRegistry(text, "inne-haslo"));
        // Text without FilePrefix is turned away with InvalidOperationException, not a crypto
        // error.
        Assert.Throws<InvalidOperationException>(() => LicenseCrypto.DecryptRegistry("to nie jest licencja", "haslo-testowe"));
        Assert.ThrowsAny<CryptographicException>(() => SecretStore.Decrypt("haslo-testowe", "<encrypted-diag-ftp-password>"));
    }

    [Fact]
    public void Registry_UpsertReplacesByProgramAndNip_FindNormalizes_IsActiveCountsToday()
    {
        var reg = new LicenseRegistry();
        LicenseCrypto.Upsert(reg, new LicenseEntry { Nip = "123-456-78-90", Database = "A", Mode = LicenseMode.Trial, Expires = DateTime.Today });
        // Program is matched trimmed and ignoring case, and the NIP as digits, so this replaces
        // the first entry.
        LicenseCrypto.Upsert(reg, new LicenseEntry { Program = " zamowieniagt ", Nip = Nip, Database = "B", Mode = LicenseMode.OneTime, Expires = DateTime.Today });
        // A blank Program is stored under ZamowieniaGt, since Find with that name finds NIP 999.
        LicenseCrypto.Upsert(reg, new LicenseEntry { Program = "", Nip = "999" });

        Assert.Equal(2, reg.Entries.Count);
        // Find ignores the program's case and a leading PL before the NIP.
        var e = LicenseCrypto.Find(reg, "ZAMOWIENIAGT", "PL 1234567890")!;
        Assert.Equal(("B", null), (e.Database, e.Expires)); // OneTime drops the date
        Assert.NotNull(LicenseCrypto.Find(reg, "ZamowieniaGt", "999"));
        // An empty NIP finds nothing.
        Assert.Null(LicenseCrypto.Find(reg, "ZamowieniaGt", ""));
        Assert.Null(LicenseCrypto.Find(reg, "InnyProgram", Nip));

        Assert.True(LicenseCrypto.IsActive(new LicenseEntry(), DateTime.Today));
        // An expiry at 01:00 still counts at 20:00 the same day: the whole expiry day is active.
        Assert.True(LicenseCrypto.IsActive(new LicenseEntry { Expires = DateTime.Today.AddHours(1) }, DateTime.Today.AddHours(20)));
        Assert.False(LicenseCrypto.IsActive(new LicenseEntry { Expires = DateTime.Today.AddDays(-1) }, DateTime.Today));
    }

    [Theory]
    [InlineData("ftp.licencje.example", "/public_html/serwis/licencje", "", null, "https://licencje.example/serwis/licencje/ZamowieniaGt_1234567890_DEMO.lic")]
    [InlineData("FTP.licencje.example", "public_html", "plik.lic", null, "https://licencje.example/plik.lic")]
    [InlineData("licencje.example", "/lic/", "plik.lic", "inny.lic", "https://licencje.example/lic/inny.lic")]
    [InlineData("ftp.licencje.example", "", "", null, "https://licencje.example/ZamowieniaGt_1234567890_DEMO.lic")]
    public void BuildPublicUrl_DropsFtpHostPrefixAndPublicHtml(string host, string dir, string ftpFile, string? file, string expected)
    {
        // Rows: the ftp. host prefix goes in any case; a leading or lone public_html folder and
        // outer slashes are dropped; an empty FtpFileName gives the name built from NIP and
        // database; a file argument overrides FtpFileName; an empty folder puts the file at the
        // root.
        var l = new LicenseOptions { FtpHost = host, FtpRemoteDir = dir, FtpFileName = ftpFile, AllowedNip = "123-456-78-90", AllowedDatabase = "DEMO" };
        Assert.Equal(expected, LicenseService.BuildPublicUrl(l, file));
        // The built name does not depend on the row: the dashed NIP becomes digits.
        Assert.Equal("ZamowieniaGt_1234567890_DEMO.lic", LicenseService.BuildLicenseFileName("ZamowieniaGt", "123-456-78-90", "DEMO"));
    }

    [Fact]
    public void LicenseOrderUrl_KindIsNewWithoutALicence_ExtendForTimedOrExpired_ElseAsAsked()
    {
        var o = new AppOptions();
        (o.License.AllowedNip, o.Subiekt.Database) = ("123-456-78-90", "DEMO");
        // Q builds the order link for o from an optional check result and a requested kind.
        string Q(LicenseCheckResult? r, string? kind = null) => AppConstants.BuildLicenseOrderUrl(o, r, kind);

        // No check result means kind=new even when upgrade is asked; the NIP is sent as digits
        // with the database from the Subiekt options.
        var none = Q(null, "upgrade");
        Assert.Contains("kind=new", none);
        Assert.Contains("nip=1234567890&database=DEMO", none);
        Assert.Contains("kind=new", Q(new LicenseCheckResult { Ok = false }));
        // An expired result picks extend and adds the escaped note with the expiry date.
        var expired = Q(new LicenseCheckResult { Ok = false, Expired = true, Expires = new DateTime(2026, 1, 31) });
        Assert.Contains("kind=extend", expired);
        Assert.Contains(Uri.EscapeDataString("wygasła 2026-01-31"), expired);
        // A trial is timed, so extend overrides an upgrade request, while OneTime keeps upgrade
        // and falls back to extend when no kind is given.
        Assert.Contains("kind=extend", Q(new LicenseCheckResult { Ok = true, Mode = LicenseMode.Trial }, "upgrade"));
        Assert.Contains("kind=upgrade", Q(new LicenseCheckResult { Ok = true, Mode = LicenseMode.OneTime }, "upgrade"));
        Assert.Contains("kind=extend", Q(new LicenseCheckResult { Ok = true, Mode = LicenseMode.OneTime }));
    }

    [Fact]
    public void StatusBar_NamesCompanyAndLicenceKind()
    {
        var c = new CompanyIdentity("DEMO", Nip, "");
        string Bar(LicenseMode? m, DateTime? exp, CompanyIdentity? co = null) =>
            new LicenseCheckResult { Ok = true, Mode = m, Expires = exp, Company = co ?? c }.FormatStatusBar();

        // An empty company name shows as Podmiot; the parts are joined by two spaces, a middle dot
        // and two spaces.
        Assert.Equal("Podmiot  ·  NIP 1234567890  ·  baza DEMO  ·  licencja do 2027-01-31", Bar(LicenseMode.Subscription, new DateTime(2027, 1, 31)));
        Assert.StartsWith("Firma  ·", Bar(null, null, c with { NazwaFirmy = "Firma" }));
        // A trial adds the per-ZD line limit text, with or without a date.
        Assert.EndsWith("licencja testowa (max 3 poz./ZD)", Bar(LicenseMode.Trial, null));
        Assert.EndsWith("licencja testowa do 2027-01-31 (max 3 poz./ZD)", Bar(LicenseMode.Trial, new DateTime(2027, 1, 31)));
        // OneTime ignores its date, and Subscription without a date reads the same: licencja
        // bezterminowa.
        Assert.EndsWith("licencja bezterminowa", Bar(LicenseMode.OneTime, new DateTime(2027, 1, 31)));
        Assert.EndsWith("licencja bezterminowa", Bar(LicenseMode.Subscription, null));
        // A failed check without a company shows a dash, and only the first line of Message is
        // kept.
        Assert.Equal("Podmiot: —  ·  licencja NIEPOTWIERDZONA: API niedostępne",
            new LicenseCheckResult { Message = "API niedostępne\n• szczegóły" }.FormatStatusBar());
    }

    // ---- helpers ----

    static string Text(ZipArchive zip, string name)
    {
        // GetEntry returns null for a missing name, so the ! turns a missing file into a failed
        // test.
        using var r = new StreamReader(zip.GetEntry(name)!.Open());
        return r.ReadToEnd();
    }


    /// <summary>stubs/ftp/ftp-server.py on loopback (port 0 = a free one) in a temporary folder.</summary>
    sealed class FtpStandIn : IDisposable
    {
        public string Root { get; }
        public int Port { get; }
        /// <summary>
        /// Null when reusing a server started elsewhere; Dispose then leaves both that process and
        /// its folder alone.
        /// </summary>
        readonly Process? _process;

        FtpStandIn(string root, int port) => (Root, Port) = (root, port);

        public FtpStandIn(int port, params string[] users)
        {
            Root = Path.Combine(Path.GetTempPath(), "zam-ftp-" + Guid.NewGuid().ToString("N"));
            // Each user spec goes as its own --user argument; paths are quoted in case they hold
            // spaces.
            var args = $"\"{Path.Combine(TestDb.RepoRoot, "stubs", "ftp", "ftp-server.py")}\" --root \"{Root}\" --port {port}"
                       + string.Concat(users.Select(u => $" --user \"{u}\""));
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // stderr is drained on another thread, hence the lock, and kept for the start-up error
            // message.
            var err = new StringBuilder();
            _process.ErrorDataReceived += (_, e) => { lock (err) err.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
            // Blocks until the server prints its first line, so Port is known before any test uses
            // it.
            var line = _process.StandardOutput.ReadLine(); // "ftp stand-in on 127.0.0.1:PORT, root …"
            // Null means stdout closed, so the script exited before serving.
            if (line is null)
            {
                // The parameterless WaitForExit also waits for the redirected stderr to be read to
                // its end, so err is complete.
                _process.WaitForExit();
                lock (err) throw new InvalidOperationException("FTP stand-in did not start: " + err);
            }
            Port = int.Parse(line.Split(':')[1].Split(',')[0]);
        }

        /// <summary>The diagnostics host is fixed at port 21: a server already there names its folder in ZAM_DIAG_FTP_ROOT.</summary>
        public static FtpStandIn ForDiagnostics() =>
            Environment.GetEnvironmentVariable("ZAM_DIAG_FTP_ROOT") is { Length: > 0 } root
                ? new FtpStandIn(root, 21)
                : new FtpStandIn(21, "diag@orders.example::diag");

        public void Dispose()
        {
            if (_process is null) return;
            // Errors from a process that has already exited are ignored.
            try { _process.Kill(); _process.WaitForExit(); } catch { }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>Serves one text at http://127.0.0.1:port/lic.lic.</summary>
    sealed class OneFileServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Url { get; }

        public OneFileServer(string body)
        {
            // HttpListener prefixes need a concrete port, so a TcpListener on port 0 finds a free
            // one and releases it for the listener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/lic.lic";
            // The prefix is the site root, so every path, not just lic.lic, gets the same body.
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // A background loop answers each request with the body as UTF-8 and stops once Dispose
            // closes the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A company database (schema) of the SQL stand-in, made by its setup-db.sh.</summary>
    static class Db
    {
        public const string Name = "LICTEST";
        /// <summary>
        /// Lazy makes the schema once, on the first CompanyAsync, and all tests of the class share
        /// it.
        /// </summary>
        static readonly Lazy<SubiektOptions> Setup = new(() => TestDb.Create(Name));

        /// <summary>
        /// Both tables are wiped and refilled on every call, so each test sets its own company; the
        /// returned task is already complete.
        /// </summary>
        public static Task<SubiektOptions> CompanyAsync(string? licNip, string? adrNip, string name)
        {
            var s = Setup.Value;
            TestDb.Exec(s, "DELETE FROM pd_Podmiot");
            TestDb.Exec(s, "DELETE FROM adr__Ewid");
            TestDb.Exec(s, "INSERT INTO pd_Podmiot (pd_LicNIP) VALUES (@p0)", licNip);
            // The address row of type 1 carries its own NIP and the type 8 row the name and
            // adrNip; the tests get the name and NIP of the type 8 row, never this one.
            TestDb.Exec(s, "INSERT INTO adr__Ewid (adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_NIP) VALUES (1, 1, @p0, @p1)", "Adres główny", "555-555-55-55");
            TestDb.Exec(s, "INSERT INTO adr__Ewid (adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_NIP) VALUES (1, 8, @p0, @p1)", name, adrNip);
            return Task.FromResult(s);
        }
    }
}
