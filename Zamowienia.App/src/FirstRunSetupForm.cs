/*
 * A dialog that takes the user through three steps: connecting to an SQL server, picking one of
 * the databases the scanner reports, and entering contact details. It then registers a 14-day
 * trial and saves the options. Fields are prefilled from the XML config found by SubiektXmlReader
 * when it can be read, and otherwise from the options passed in. The register button is enabled
 * only after a scan lists at least one database, and each new scan disables it again. On success,
 * RunAsync writes into the caller's AppOptions, saves them through ConfigService and closes with
 * DialogResult.OK.
 */
using System.Drawing;
using Zamowienia.Licensing;

namespace Zamowienia.App;

public sealed class FirstRunSetupForm : Form
{
    private readonly TextBox _sqlServer;
    private readonly TextBox _sqlUser;
    private readonly TextBox _sqlPassword;
    private readonly ComboBox _database;
    private readonly Button _btnConnect;
    private readonly TextBox _contactName;
    private readonly TextBox _contactEmail;
    private readonly TextBox _contactPhone;
    private readonly Label _info;
    private readonly Button _btnRegister;
    /// <summary>
    /// The caller's object, changed in place. RunAsync writes the SQL fields before the license
    /// steps, so if a later step throws, the object keeps the new SQL values although nothing was
    /// saved.
    /// </summary>
    private readonly AppOptions _options;
    /// <summary>
    /// Chosen once in the constructor and used after every scan to preselect a database.
    /// </summary>
    private string _preferredDatabase;

    public FirstRunSetupForm(AppOptions options)
    {
        _options = options;
        Text = "Instalacja — Zamówienia GT";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        // Running vertical position. Every block advances it so the controls stack without fixed
        // coordinates.
        var y = 16;
        Controls.Add(new Label
        {
            Text = "1) Serwer SQL  →  2) wybór bazy InsERT GT  →  3) kontakt i trial 14 dni.",
            Location = new Point(16, y),
            AutoSize = true,
            MaximumSize = new Size(520, 0)
        });
        y += 36;

        var xmlPath = SubiektXmlReader.FindFile();
        SubiektXmlConfig? xml = null;
        try { if (xmlPath is not null) xml = SubiektXmlReader.Read(xmlPath); }
        catch { /* opcjonalnie */ }
        // A non-blank database from the XML takes precedence over the one in the options.
        _preferredDatabase = !string.IsNullOrWhiteSpace(xml?.Database) ? xml!.Database! : options.Subiekt.Database;

        // ?? falls back only on null, so an empty server name from the XML still replaces the
        // value in the options.
        _sqlServer = AddField(ref y, "Serwer SQL", xml?.SqlServer ?? options.Subiekt.SqlServer, false);
        _sqlUser = AddField(ref y, "Użytkownik SQL", xml?.SqlLoginHint ?? options.Subiekt.SqlUser ?? "sa");
        // The password never comes from the XML, only from the options.
        _sqlPassword = AddField(ref y, "Hasło SQL", options.Subiekt.SqlPassword, password: true);

        _btnConnect = new Button { Text = "Połącz i wczytaj bazy InsERT", Location = new Point(16, y), Size = new Size(240, 32) };
        AppUi.StyleButton(_btnConnect, primary: true);
        _btnConnect.Click += async (_, _) => await ConnectAndLoadDatabasesAsync();
        Controls.Add(_btnConnect);
        y += 40;

        Controls.Add(new Label { Text = "Baza Subiekta (inspdm = true)", Location = new Point(16, y), AutoSize = true });
        y += 20;
        // DropDownList allows only scanned names. The box stays disabled until a scan succeeds.
        _database = new ComboBox
        {
            Location = new Point(16, y),
            Width = 510,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Enabled = false
        };
        AppUi.StyleCombo(_database);
        Controls.Add(_database);
        y += 36;

        _contactName = AddField(ref y, "Imię i nazwisko / firma (kontakt)", options.Contact.Name);
        _contactEmail = AddField(ref y, "E-mail", options.Contact.Email);
        _contactPhone = AddField(ref y, "Telefon", options.Contact.Phone);

        _info = new Label
        {
            Location = new Point(16, y),
            AutoSize = true,
            MaximumSize = new Size(520, 0),
            ForeColor = Color.DimGray,
            Text = xmlPath is null
                ? "Podaj serwer SQL i kliknij „Połącz…”. Bazy InsERT filtrujemy po właściwości inspdm."
                : $"Podpowiedź z subiekt.xml: {xmlPath} — i tak potwierdź połączenie SQL."
        };
        Controls.Add(_info);
        y += 48;

        _btnRegister = new Button { Text = "Zarejestruj trial i zapisz", Location = new Point(16, y), Size = new Size(220, 36), Enabled = false };
        AppUi.StyleButton(_btnRegister, primary: true);
        _btnRegister.Click += async (_, _) => await RunAsync();

        // DialogResult.Cancel closes the dialog without saving, and CancelButton also maps Esc to
        // it.
        var btnCancel = new Button { Text = "Anuluj", Location = new Point(250, y), Size = new Size(100, 36), DialogResult = DialogResult.Cancel };
        AppUi.StyleButton(btnCancel, primary: false);

        Controls.Add(_btnRegister);
        Controls.Add(btnCancel);
        CancelButton = btnCancel;
    }

    /// <summary>
    /// Each field takes 52 px: 20 for the label and 32 for the box. Example: starting at y = 52,
    /// the label sits at 52, the box at 72, and y comes back as 104.
    /// </summary>
    private TextBox AddField(ref int y, string label, string value, bool password = false)
    {
        Controls.Add(new Label { Text = label, Location = new Point(16, y), AutoSize = true });
        y += 20;
        var tb = new TextBox { Location = new Point(16, y), Width = 510, Text = value ?? "", UseSystemPasswordChar = password };
        AppUi.StyleTextBox(tb);
        Controls.Add(tb);
        y += 32;
        return tb;
    }

    /// <summary>
    /// Both buttons and the list are disabled while scanning. The finally block re-enables only the
    /// connect button, so registering becomes possible again only on the success path below.
    /// </summary>
    private async Task ConnectAndLoadDatabasesAsync()
    {
        try
        {
            UseWaitCursor = true;
            _btnConnect.Enabled = false;
            _btnRegister.Enabled = false;
            _database.Enabled = false;
            _database.Items.Clear();

            var server = _sqlServer.Text.Trim();
            var user = _sqlUser.Text.Trim();
            if (string.IsNullOrWhiteSpace(server))
                throw new InvalidOperationException("Podaj serwer SQL (np. .\\INSERTGT lub HOST\\INSTANCJA).");
            if (string.IsNullOrWhiteSpace(user))
                throw new InvalidOperationException("Podaj użytkownika SQL.");

            _info.Text = "Łączenie z serwerem…";
            _info.ForeColor = Color.DimGray;

            // Always uses SQL authentication. The server test runs first so that an unreachable
            // server fails before the database query.
            await InsertGtDatabaseScanner.TestServerAsync(
                server, user, _sqlPassword.Text, integratedSecurity: false, ct: default);

            _info.Text = "Połączono. Szukam baz InsERT (inspdm = true)…";
            var dbs = await InsertGtDatabaseScanner.ListInsertDatabasesAsync(
                server, user, _sqlPassword.Text, integratedSecurity: false, ct: default);

            // No databases found counts as a warning, not an error: no message box appears and the
            // register button stays disabled.
            if (dbs.Count == 0)
            {
                _info.ForeColor = Color.DarkOrange;
                _info.Text = "Połączenie OK, ale nie znaleziono baz z właściwością inspdm = true.\n" +
                             "Sprawdź uprawnienia SQL albo czy na tym serwerze są bazy Subiekta GT.";
                return;
            }

            foreach (var db in dbs)
                _database.Items.Add(db);

            _database.Enabled = true;
            if (!string.IsNullOrWhiteSpace(_preferredDatabase))
            {
                // FindStringExact ignores case. When the preferred name is not in the list, the
                // first database is selected.
                var idx = _database.FindStringExact(_preferredDatabase);
                _database.SelectedIndex = idx >= 0 ? idx : 0;
            }
            else
            {
                _database.SelectedIndex = 0;
            }

            _btnRegister.Enabled = true;
            _info.ForeColor = Color.DarkGreen;
            _info.Text = $"Połączono. Znaleziono {dbs.Count} baz(y) InsERT GT — wybierz podmiot.";
        }
        catch (Exception ex)
        {
            _info.ForeColor = Color.Firebrick;
            _info.Text = "Brak połączenia: " + ex.Message;
            MessageBox.Show(this, ex.Message, "SQL — błąd połączenia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            _btnConnect.Enabled = true;
        }
    }

    private async Task RunAsync()
    {
        try
        {
            UseWaitCursor = true;
            // With nothing selected, this yields null and the check below stops the run before
            // anything is changed.
            var db = _database.SelectedItem as string;
            if (db is null || string.IsNullOrWhiteSpace(db))
                throw new InvalidOperationException("Najpierw połącz z SQL i wybierz bazę InsERT.");

            // At least one of e-mail or phone is required; the name is optional.
            if (string.IsNullOrWhiteSpace(_contactEmail.Text) && string.IsNullOrWhiteSpace(_contactPhone.Text))
                throw new InvalidOperationException("Podaj e-mail lub telefon — do kontaktu w sprawie zakupu.");

            _options.Subiekt.SqlServer = _sqlServer.Text.Trim();
            _options.Subiekt.Database = db.Trim();
            _options.Subiekt.SqlUser = _sqlUser.Text.Trim();
            _options.Subiekt.SqlPassword = _sqlPassword.Text;

            // The NIP is read from the chosen database. A blank NIP stops the run before any
            // registration request is sent.
            var company = await LicenseService.ReadCompanyAsync(_options.Subiekt);
            if (string.IsNullOrWhiteSpace(company.Nip))
                throw new InvalidOperationException("Nie odczytano NIP z bazy Subiekta (pd_Lic / adres typ 8).");

            // The trial length is fixed at 14 days here, and the company data sent comes from the
            // database, not from the form.
            var reg = await LicenseApiClient.RegisterTrialAsync(new LicenseApiClient.TrialRequest
            {
                Program = _options.License.ProgramName,
                Nip = company.Nip,
                Database = company.Database,
                CompanyName = company.NazwaFirmy,
                SqlServer = _options.Subiekt.SqlServer,
                ContactName = _contactName.Text.Trim(),
                ContactEmail = _contactEmail.Text.Trim(),
                ContactPhone = _contactPhone.Text.Trim(),
                TrialDays = 14
            });
            // When the server refuses, its own message is shown through the catch below, and the
            // dialog stays open for another attempt.
            if (!reg.Ok)
                throw new InvalidOperationException(reg.Message);

            // The license is bound to the database name and NIP that ReadCompanyAsync reported.
            // The subscription URL is derived from a file name built from the program, the NIP and
            // the database.
            _options.License.AllowedDatabase = company.Database;
            _options.License.AllowedNip = company.Nip;
            _options.License.Mode = LicenseMode.Subscription;
            _options.License.PublishExpires = reg.Expires;
            var licenseFile = LicenseService.BuildLicenseFileName(_options.License.ProgramName, company.Nip, company.Database);
            _options.License.SubscriptionUrl = LicenseService.BuildPublicUrl(_options.License, licenseFile);

            // Without a contact name, the company name from the database is used.
            _options.Contact.Name = string.IsNullOrWhiteSpace(_contactName.Text)
                ? company.NazwaFirmy
                : _contactName.Text.Trim();
            _options.Contact.Email = _contactEmail.Text.Trim();
            _options.Contact.Phone = _contactPhone.Text.Trim();

            // Uses the default savePasswordsToEnv, so the SQL password goes to SecretStore and not
            // into the JSON file.
            ConfigService.Save(_options);

            MessageBox.Show(this,
                $"{reg.Message}\n\n" +
                $"Firma: {company.NazwaFirmy}\nNIP: {company.Nip}\nBaza: {company.Database}\n" +
                $"Kontakt: {_contactEmail.Text} / {_contactPhone.Text}",
                "Trial aktywny", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // DialogResult is set before Close so the caller sees OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Instalacja — błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
