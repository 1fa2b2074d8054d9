/*
 * Builds a fixed-size settings dialog with up to three tabs (connection, analysis, license) whose
 * fields start from a shared AppOptions instance and are written back into it. The constructor
 * lays controls out top to bottom with a running y coordinate that each Add* helper advances by
 * reference, then adds only the tabs that the AdminScope allows. Button and Shown handlers run
 * async loaders that first copy the connection fields into the options, query the database, and
 * refill lists or fields. Publishing, checking and diagnostics copy every field through
 * ApplyAllToOptions without persisting. The options are written to disk only by Save and after a
 * successful publish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zamowienia.App;

public sealed class AdminForm : Form
{
    /// <summary>
    /// Mutated in place by ApplyConnToOptions and ApplyAllToOptions, so the caller's instance sees
    /// the edited values even when the diag, publish or check buttons run and Zapisz is never
    /// pressed.
    /// </summary>
    private readonly AppOptions _options;
    private readonly TextBox _sqlServer, _database, _sqlUser, _sqlPassword, _operator, _operatorPassword, _sferaConfig;
    private readonly CheckBox _runBackground;
    private readonly NumericUpDown _prog, _cel, _dni, _miesiace, _wyprzedzenie, _minUdzial;
    private readonly ComboBox _metryka;
    private readonly CheckedListBox _magazynyList;
    private readonly Button _btnLoadMag;
    private readonly RadioButton _modeCentral, _modePerMag;
    private readonly ComboBox _magazynZd;
    private readonly CheckBox _odejmijZd, _tylkoTowary, _wymagajDostawcy, _tylkoZNip, _opakowania, _sezonowosc;
    private readonly TextBox _uwagi;
    private readonly Label _analizaHint;
    private readonly RadioButton _modeOneTime, _modeSub;
    private readonly TextBox _allowedDb, _allowedNip;
    private readonly DateTimePicker _expires;
    private readonly TextBox _subUrl, _programName;
    private readonly NumericUpDown _graceDays, _ftpPort;
    private readonly TextBox _ftpHost, _ftpUser, _ftpPassword, _ftpDir, _ftpFile;
    private readonly Label _licStatus;
    private readonly AdminScope _scope;
    /// <summary>
    /// Shared two-column layout: labels start at x 20 and are 240 wide, so fields at x 270 leave a
    /// 10-pixel gap.
    /// </summary>
    private const int LabelX = 20;
    private const int FieldX = 270;
    private const int LabelW = 240;

    public AdminForm(AppOptions options, AdminScope scope = AdminScope.All)
    {
        _options = options;
        _scope = scope;
        // The discard arm covers AdminScope.All and any other value, so every scope gets a title.
        Text = scope switch
        {
            AdminScope.Handel => "Admin handlowy — parametry analizy",
            AdminScope.Baza => "Admin bazy — połączenie i licencja",
            _ => "Konfiguracja — Zamówienia GT",
        };
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(700, 720);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        // The tab pages are built unconditionally, but only the ones matching the scope are added
        // further down.
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new System.Drawing.Point(8, 4) };
        var tabConn = new TabPage("Połączenie");
        var tabHandel = new TabPage("Analiza");
        var tabLic = new TabPage("Licencja");

        var pConn = MakeScrollPanel(tabConn);
        // Running vertical offset for the connection tab; AddText moves it 32 pixels per row and
        // AddCheck 28.
        int cy = 12;
        _sqlServer = AddText(pConn, ref cy, "Serwer SQL", options.Subiekt.SqlServer);
        _database = AddText(pConn, ref cy, "Baza", options.Subiekt.Database);
        var btnScan = new Button { Text = "Wczytaj bazy InsERT (inspdm)", Location = new System.Drawing.Point(LabelX, cy), Size = new System.Drawing.Size(LabelW, 28) };
        AppUi.StyleButton(btnScan);
        // Errors are caught inside LoadInsertDatabasesAsync, so the async event lambda never lets
        // an exception escape to the UI thread.
        btnScan.Click += async (_, _) => await LoadInsertDatabasesAsync();
        pConn.Controls.Add(btnScan);
        // Button height 28 plus an 8-pixel gap, matching the spacing the helpers use.
        cy += 36;
        _sqlUser = AddText(pConn, ref cy, "Użytkownik SQL", options.Subiekt.SqlUser);
        _sqlPassword = AddText(pConn, ref cy, "Hasło SQL", options.Subiekt.SqlPassword, password: true);
        // Operator and its password may be null in the options; they are coalesced so the text box
        // always gets a string.
        _operator = AddText(pConn, ref cy, "Operator GT", options.Subiekt.Operator ?? "");
        _operatorPassword = AddText(pConn, ref cy, "Hasło operatora", options.Subiekt.OperatorPassword ?? "", password: true);
        _sferaConfig = AddText(pConn, ref cy, "Sfera .ini (opc.)", options.Subiekt.SferaConfigPath ?? "");
        _runBackground = AddCheck(pConn, ref cy, "Sfera w tle", options.Subiekt.RunInBackground);
        cy += 8;
        AddHint(pConn, ref cy, "Hasła SQL/operatora zapisują się w ENV użytkownika\n(ZAM_*_PASSWORD_ENC), zaszyfrowane hasłem głównym.");

        var pH = MakeScrollPanel(tabHandel);
        int hy = 12;
        // AddNum clamps each starting value into its min/max range, so an out-of-range saved value
        // shows as the nearest bound instead of throwing.
        _prog = AddNum(pH, ref hy, "Ukryj groszowe (min. szt.) — nie steruje wejściem", options.Analiza.ProgStanu, 0, 1000000, 2);
        // Starts from ResolveStanDocelowy(), but ApplyAllToOptions writes the edited number back
        // to StanDocelowy.
        _cel = AddNum(pH, ref hy, "Stan docelowy (nieużywany — cel ze sprzedaży/ZK)", options.Analiza.ResolveStanDocelowy(), 0, 1000000, 2);
        _dni = AddNum(pH, ref hy, "Dni sprzedaży / ZK", options.Analiza.DniSprzedazy, 1, 3660);
        _miesiace = AddNum(pH, ref hy, "Zapas (mies. popytu na półce)", options.Analiza.MiesiaceZapasu, 0.1m, 24, 1);
        _wyprzedzenie = AddNum(pH, ref hy, "Na stanie za (mies.)", options.Analiza.WyprzedzenieMiesiecy, 0, 12);
        _minUdzial = AddNum(pH, ref hy, "Min. % sezonu w horyzoncie", options.Analiza.MinUdzialHoryzontuProcent, 0, 100, 1);
        // The item texts must match StockMetric member names, because ApplyAllToOptions parses the
        // selected text back with Enum.TryParse; AddCombo falls back to the first item when the
        // saved metric is not among them.
        _metryka = AddCombo(pH, ref hy, "Metryka stanu", ["StanWolny", "Stan", "StanRezerwacja"], options.Analiza.MetrykaStanu.ToString());

        AddSection(pH, ref hy, "Magazyny i model zamówienia");
        AddHint(
            pH,
            ref hy,
            "Centralne (domyślnie): stany z zaznaczonych magazynów, sprzedaż z całej firmy → jedno ZD.\n"
            + "Per magazyny: sprzedaż też tylko z zaznaczonych — gdy każdy magazyn zamawia osobno.");
        // Both radios sit in the same panel, so WinForms keeps them mutually exclusive; only
        // _modePerMag.Checked is read back as FiltrujSprzedazPoMagazynie.
        _modeCentral = new RadioButton
        {
            Text = "Zamówienie centralne — sprzedaż z całej firmy",
            AutoSize = true,
            Location = new System.Drawing.Point(LabelX, hy),
            Checked = !options.Analiza.FiltrujSprzedazPoMagazynie,
        };
        _modeCentral.FlatStyle = FlatStyle.Flat;
        pH.Controls.Add(_modeCentral);
        hy += 24;
        _modePerMag = new RadioButton
        {
            Text = "Per magazyny — sprzedaż tylko z zaznaczonych magazynów",
            AutoSize = true,
            Location = new System.Drawing.Point(LabelX, hy),
            Checked = options.Analiza.FiltrujSprzedazPoMagazynie,
        };
        _modePerMag.FlatStyle = FlatStyle.Flat;
        pH.Controls.Add(_modePerMag);
        hy += 28;
        pH.Controls.Add(new Label { Text = "Magazyny do analizy stanów (puste zaznaczenie = wszystkie aktywne)", Location = new System.Drawing.Point(LabelX, hy), AutoSize = true });
        hy += 20;
        // CheckOnClick toggles an item's check on a single click instead of first selecting it.
        _magazynyList = new CheckedListBox
        {
            Location = new System.Drawing.Point(LabelX, hy),
            Width = 520,
            Height = 110,
            CheckOnClick = true,
        };
        pH.Controls.Add(_magazynyList);
        hy += 118;
        _btnLoadMag = new Button { Text = "Wczytaj magazyny z Subiekta", Location = new System.Drawing.Point(LabelX, hy), Size = new System.Drawing.Size(220, 28) };
        AppUi.StyleButton(_btnLoadMag);
        _btnLoadMag.Click += async (_, _) => await LoadMagazynyAsync(selectFromOptions: false);
        pH.Controls.Add(_btnLoadMag);
        hy += 36;
        pH.Controls.Add(new Label { Text = "Magazyn na dokumencie ZD", Location = new System.Drawing.Point(LabelX, hy), AutoSize = true });
        hy += 20;
        // DropDown style allows free text, so a warehouse symbol that was not loaded from the
        // database can still be typed and saved.
        _magazynZd = new ComboBox { Location = new System.Drawing.Point(LabelX, hy), Width = 520, DropDownStyle = ComboBoxStyle.DropDown };
        AppUi.StyleCombo(_magazynZd);
        if (!string.IsNullOrWhiteSpace(options.Analiza.MagazynZd))
        {
            _magazynZd.Text = options.Analiza.MagazynZd;
        }
        pH.Controls.Add(_magazynZd);
        hy += 36;

        // Pre-fills the saved symbols as checked bare entries, so the selection is visible before
        // or without a database load; LoadMagazynyAsync later clears and replaces them, and
        // MagSymbolOf handles both bare and "symbol — name" entries.
        foreach (var symbol in options.Analiza.Magazyny.Where(s => !string.IsNullOrWhiteSpace(s)))
        {
            var idx = _magazynyList.Items.Add(symbol.Trim());
            _magazynyList.SetItemChecked(idx, true);
        }

        // After the form appears, reloads the list from the database while keeping the saved
        // symbols checked. If no database is set, or the query throws, the pre-filled entries stay
        // in place.
        Shown += async (_, _) => await LoadMagazynyAsync(selectFromOptions: true);

        _odejmijZd = AddCheck(pH, ref hy, "Odejmij otwarte ZD", options.Analiza.OdejmijOtwarteZd);
        _tylkoTowary = AddCheck(pH, ref hy, "Tylko towary (rodzaj=1)", options.Analiza.TylkoTowary);
        _wymagajDostawcy = AddCheck(pH, ref hy, "Wymagaj dostawcy z FZ (faktura zakupu)", options.Analiza.WymagajDostawcy);
        _tylkoZNip = AddCheck(pH, ref hy, "Tylko dostawcy z NIP (pomiń KONTENER itd.)", options.Analiza.TylkoDostawcyZNip);
        _opakowania = AddCheck(pH, ref hy, "Opak. zbiorcze z kartoteki (tylko gdy zdefiniowane)", options.Analiza.ZaokraglajDoOpakowania);
        _sezonowosc = AddCheck(pH, ref hy, "Sezonowość (popyt od terminu „na stanie”)", options.Analiza.UwzglednijSezonowosc);
        _uwagi = AddText(pH, ref hy, "Uwagi ZD", options.Analiza.UwagiPrefix);
        // Kept as a field because LoadMagazynyAsync writes load errors into it and Save replaces
        // its text after saving.
        _analizaHint = AddHint(
            pH,
            ref hy,
            $"Cel = max(stan min. z kartoteki, popyt mies. × zapas). Popyt = max(FS, ZK). "
            + $"Na stanie ok. {options.Analiza.FormatNaStanieOpis()}  →  sezon: {options.Analiza.FormatHoryzontOpis()}");

        // One ToolTip instance serves every control in the form; AutoPopDelay keeps the longer
        // texts visible for 12 seconds.
        var tip = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200, ShowAlways = true };
        tip.SetToolTip(_magazynyList, "Zaznacz magazyny, których stany wchodzą do analizy. Nic nie zaznaczone = wszystkie aktywne.");
        tip.SetToolTip(_magazynZd, "Magazyn wpisywany na dokument ZD. Puste = pierwszy zaznaczony magazyn.");
        tip.SetToolTip(_modeCentral, "Typowe: centralne zakupy. Sprzedaż z całej firmy, stany z wybranych magazynów, jedno ZD.");
        tip.SetToolTip(_modePerMag, "Gdy magazyny zamawiają osobno — sprzedaż liczona tylko z zaznaczonych magazynów.");
        tip.SetToolTip(_sezonowosc, "Ilość i filtr wg historycznej sprzedaży w miesiącach docelowych (horyzont + wyprzedzenie).");
        tip.SetToolTip(_wyprzedzenie, "Za ile miesięcy towar ma być już na stanie (lead time hurt).");
        tip.SetToolTip(_opakowania, "Zaokrąglaj ilość do opakowania zbiorczego z kartoteki (przelicznik > 1).");
        tip.SetToolTip(_uwagi, "Prefix uwag na nagłówku ZD — dopisywane są magazyn, horyzont i liczba pozycji.");

        var pL = MakeScrollPanel(tabLic);
        int ly = 12;
        AddSection(pL, ref ly, "1. Baza i NIP (z Subiekta)");
        AddHint(pL, ref ly, "Ustaw bazę w zakładce Połączenie, potem pobierz NIP (pd_LicNIP lub adres licencyjny typ 8).");
        _allowedDb = AddText(pL, ref ly, "Baza", options.License.AllowedDatabase);
        _allowedNip = AddText(pL, ref ly, "NIP", options.License.AllowedNip);
        var btnBind = new Button { Text = "Pobierz NIP z bazy", Location = new System.Drawing.Point(FieldX, ly), Size = new System.Drawing.Size(200, 30) };
        AppUi.StyleButton(btnBind, primary: true);
        btnBind.Click += async (_, _) => await BindCurrentDbAsync();
        pL.Controls.Add(btnBind);
        ly += 40;

        AddSection(pL, ref ly, "2. Forma licencji");
        _modeOneTime = new RadioButton
        {
            Text = "Bezterminowa (jednorazowa)",
            AutoSize = true,
            Location = new System.Drawing.Point(LabelX, ly),
            Checked = options.License.Mode == LicenseMode.OneTime,
        };
        _modeOneTime.FlatStyle = FlatStyle.Flat;
        pL.Controls.Add(_modeOneTime);
        ly += 26;
        _modeSub = new RadioButton
        {
            Text = "Czasowa (abonament) — ważna do:",
            AutoSize = true,
            Location = new System.Drawing.Point(LabelX, ly),
            Checked = options.License.Mode == LicenseMode.Subscription,
        };
        _modeSub.FlatStyle = FlatStyle.Flat;
        pL.Controls.Add(_modeSub);
        // The pattern matches only a non-null date with year after 2000; otherwise the picker
        // defaults to one year from today (null → today plus 1 year).
        _expires = new DateTimePicker
        {
            Location = new System.Drawing.Point(FieldX, ly - 2),
            Width = 140,
            Format = DateTimePickerFormat.Short,
            Value = options.License.PublishExpires is { Year: > 2000 } publishExpires ? publishExpires.Date : DateTime.Today.AddYears(1),
        };
        pL.Controls.Add(_expires);
        ly += 36;
        // CheckedChanged fires on each radio of the pair, so both handlers recompute the same
        // state; the picker is enabled only in subscription mode.
        _modeOneTime.CheckedChanged += (_, _) => _expires.Enabled = _modeSub.Checked;
        _modeSub.CheckedChanged += (_, _) => _expires.Enabled = _modeSub.Checked;
        // Initial sync, because the handlers above fire only on later changes.
        _expires.Enabled = _modeSub.Checked;

        AddSection(pL, ref ly, "3. WWW / FTP (serwer-licencji.example)");
        _subUrl = AddText(pL, ref ly, "URL publiczny (HTTPS)", options.License.SubscriptionUrl);
        _programName = AddText(pL, ref ly, "Nazwa programu", options.License.ProgramName);
        _graceDays = AddNum(pL, ref ly, "Bufor offline (dni)", options.License.OfflineGraceDays, 0, 90);
        _ftpHost = AddText(pL, ref ly, "Host FTP", options.License.FtpHost);
        // A stored port of 0 or less is shown as 21, and AddNum keeps it within 1–65535.
        _ftpPort = AddNum(pL, ref ly, "Port FTP", options.License.FtpPort <= 0 ? 21 : options.License.FtpPort, 1, 65535);
        _ftpUser = AddText(pL, ref ly, "Użytkownik FTP", options.License.FtpUser);
        _ftpPassword = AddText(pL, ref ly, "Hasło FTP", options.License.FtpPassword, password: true);
        _ftpDir = AddText(pL, ref ly, "Katalog FTP", options.License.FtpRemoteDir);
        _ftpFile = AddText(
            pL,
            ref ly,
            "Nazwa pliku (auto)",
            string.IsNullOrWhiteSpace(options.License.FtpFileName) ? "(Program_NIP_Baza.lic)" : options.License.FtpFileName);
        // Read-only because the name is derived by UpdateFtpFileName and ApplyAllToOptions from
        // the program name, NIP and database.
        _ftpFile.ReadOnly = true;
        AddHint(
            pL,
            ref ly,
            "Każda firma ma własny plik: Program_NIP_Baza.lic (np. ZamowieniaGt_0000000000_DEMO.lic).\n"
            + "Start zawsze sprawdza API. Data wygaśnięcia liczona przy każdym otwarciu — nie tylko raz na bufor offline.");
        // Any edit to the database, NIP or program name recomputes the displayed file name.
        _allowedDb.TextChanged += (_, _) => UpdateFtpFileName();
        _allowedNip.TextChanged += (_, _) => UpdateFtpFileName();
        _programName.TextChanged += (_, _) => UpdateFtpFileName();
        // Replaces the placeholder with a computed name right away when NIP and database are
        // already filled.
        UpdateFtpFileName();

        var btnPublish = new Button { Text = "Generuj i wyślij na FTP", Location = new System.Drawing.Point(FieldX, ly), Size = new System.Drawing.Size(200, 30) };
        AppUi.StyleButton(btnPublish, primary: true);
        btnPublish.Click += async (_, _) => await PublishLicenseUiAsync();
        pL.Controls.Add(btnPublish);
        var btnCheck = new Button { Text = "Sprawdź licencję (WWW)", Location = new System.Drawing.Point(480, ly), Size = new System.Drawing.Size(180, 30) };
        AppUi.StyleButton(btnCheck);
        btnCheck.Click += async (_, _) => await CheckLicenseUiAsync();
        pL.Controls.Add(btnCheck);
        var btnDiag = new Button { Text = "Wyślij diag na FTP", Location = new System.Drawing.Point(FieldX, ly + 40), Size = new System.Drawing.Size(180, 30) };
        AppUi.StyleButton(btnDiag);
        // Copies the current fields into the options without saving, so the upload uses what is on
        // screen; a null result is reported as a warning instead of an error.
        btnDiag.Click += async (_, _) =>
        {
            try
            {
                UseWaitCursor = true;
                ApplyAllToOptions(persist: false);
                var file = await DiagnosticsPackager.UploadAsync(_options, reason: "admin-manual");
                MessageBox.Show(this, file == null ? "Nie wysłano (brak FTP / throttle)." : $"Wysłano:\n{file}", "Diag FTP",
                    MessageBoxButtons.OK, file == null ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Diag FTP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                UseWaitCursor = false;
            }
        };
        pL.Controls.Add(btnDiag);
        // Advances by 80 pixels because the diag button sits a second row down, at ly + 40.
        ly += 80;
        _licStatus = AddHint(pL, ref ly, "Status: (jeszcze nie sprawdzano)");

        // Baza and All get the connection and license tabs, while Handel gets only the analysis
        // tab; the add order fixes the tab order as connection, analysis, license.
        if (scope is AdminScope.Baza or AdminScope.All)
        {
            tabs.TabPages.Add(tabConn);
        }

        if (scope is AdminScope.Handel or AdminScope.All)
        {
            tabs.TabPages.Add(tabHandel);
        }

        if (scope is AdminScope.Baza or AdminScope.All)
        {
            tabs.TabPages.Add(tabLic);
        }

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 10, 12, 10), BackColor = AppUi.HeaderBack };
        var btnSave = new Button { Text = "Zapisz", Width = 100, Height = 32, Location = new System.Drawing.Point(470, 10) };
        AppUi.StyleButton(btnSave, primary: true);
        btnSave.Click += (_, _) => Save();
        // Assigned as the form's CancelButton, so Escape triggers it; Zapisz only saves and leaves
        // the dialog open.
        var btnCancel = new Button { Text = "Zamknij", Width = 90, Height = 32, Location = new System.Drawing.Point(580, 10), DialogResult = DialogResult.Cancel };
        AppUi.StyleButton(btnCancel);
        bottom.Controls.AddRange(new Control[] { btnSave, btnCancel });
        CancelButton = btnCancel;
        // The Fill-docked tabs are added before the Bottom-docked panel, so the panel docks first
        // and the tabs take only the remaining space; reversing the order would let the tabs cover
        // the panel.
        Controls.Add(tabs);
        Controls.Add(bottom);
    }

    /// <summary>
    /// Refills the warehouse checklist and the ZD combo from the active warehouses of the current
    /// database. On the Shown call it re-checks the saved symbols; from the button it keeps the
    /// user's current checks. Symbol matching is case-insensitive, and a query failure leaves both
    /// lists untouched and reports the error in the analysis hint.
    /// </summary>
    private async Task LoadMagazynyAsync(bool selectFromOptions)
    {
        try
        {
            // Copies the on-screen connection fields first, so the query uses the server and
            // database currently typed rather than the ones last saved.
            ApplyConnToOptions();
            if (string.IsNullOrWhiteSpace(_options.Subiekt.Database))
            {
                return;
            }

            UseWaitCursor = true;
            var prefer = selectFromOptions
                ? _options.Analiza.Magazyny.Select(static s => s.Trim()).Where(static s => s.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : _magazynyList.CheckedItems.Cast<object>().Select(MagSymbolOf).Where(static s => s.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The typed ZD warehouse wins over the saved one, so a reload does not discard an
            // unsaved edit.
            var zdPrefer = string.IsNullOrWhiteSpace(_magazynZd.Text) ? _options.Analiza.MagazynZd : _magazynZd.Text.Trim();
            var items = await MagazynCatalog.ListActiveAsync(_options.Subiekt);
            _magazynyList.BeginUpdate();
            _magazynyList.Items.Clear();
            _magazynZd.Items.Clear();
            // A leading empty entry lets the ZD warehouse be cleared from the list.
            _magazynZd.Items.Add("");
            foreach (var m in items)
            {
                // Builds entries as "symbol — name"; MagSymbolOf splits on that same " — "
                // separator to recover the symbol. For example, "MAG1" with name "Główny" becomes
                // "MAG1 — Główny", which yields "MAG1".
                var display = string.IsNullOrWhiteSpace(m.Nazwa) ? m.Symbol : $"{m.Symbol} — {m.Nazwa}";
                var idx = _magazynyList.Items.Add(display);
                // An empty preference set leaves everything unchecked, which the label describes
                // as meaning all active warehouses.
                if (prefer.Count > 0 && prefer.Contains(m.Symbol))
                {
                    _magazynyList.SetItemChecked(idx, true);
                }

                _magazynZd.Items.Add(m.Symbol);
            }

            _magazynyList.EndUpdate();
            if (!string.IsNullOrWhiteSpace(zdPrefer))
            {
                // An exact match selects the list item; otherwise the preferred text is kept as
                // free text, so a symbol missing from the database is still visible.
                var zdIdx = _magazynZd.FindStringExact(zdPrefer);
                if (zdIdx >= 0)
                {
                    _magazynZd.SelectedIndex = zdIdx;
                }
                else
                {
                    _magazynZd.Text = zdPrefer;
                }
            }
        }
        catch (Exception ex)
        {
            _analizaHint.Text = "Nie wczytano magazynów z SQL: " + ex.Message;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Returns the text before the first " — ", trimmed, or the whole trimmed text when there is
    /// none. The separator must be after position 0, so " — X" is not split and yields "— X"; null
    /// gives "".
    /// </summary>
    private static string MagSymbolOf(object? item)
    {
        var s = item?.ToString() ?? "";
        var sep = s.IndexOf(" — ", StringComparison.Ordinal);
        return (sep > 0 ? s[..sep] : s).Trim();
    }

    /// <summary>
    /// Collects the symbols of the checked entries and skips empty ones, so an empty result stands
    /// for no warehouse filter.
    /// </summary>
    private List<string> SelectedMagazyny()
    {
        var result = new List<string>();
        foreach (var item in _magazynyList.CheckedItems)
        {
            var sym = MagSymbolOf(item);
            if (sym.Length > 0)
            {
                result.Add(sym);
            }
        }

        return result;
    }

    /// <summary>
    /// Tests the typed server and credentials, lists its databases, and lets the user pick one in a
    /// small modal dialog that fills the database field. Missing input is raised as an exception
    /// and shown through the same error box as connection failures.
    /// </summary>
    private async Task LoadInsertDatabasesAsync()
    {
        try
        {
            UseWaitCursor = true;
            var server = _sqlServer.Text.Trim();
            var user = _sqlUser.Text.Trim();
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new InvalidOperationException("Podaj serwer SQL.");
            }

            if (string.IsNullOrWhiteSpace(user))
            {
                throw new InvalidOperationException("Podaj użytkownika SQL.");
            }

            // The server test runs before listing, so a connection problem is reported by itself
            // instead of as an empty list.
            await InsertGtDatabaseScanner.TestServerAsync(server, user, _sqlPassword.Text);
            var databases = await InsertGtDatabaseScanner.ListInsertDatabasesAsync(server, user, _sqlPassword.Text);
            if (databases.Count == 0)
            {
                MessageBox.Show(this, "Połączenie OK, ale brak baz z właściwością inspdm = true.", "Bazy InsERT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using var pick = new Form
            {
                Text = "Wybierz bazę InsERT GT",
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new System.Drawing.Size(420, 120),
            };
            AppUi.ApplyForm(pick);
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new System.Drawing.Point(16, 20),
                Width = 380,
            };
            AppUi.StyleCombo(combo);
            foreach (var name in databases)
            {
                combo.Items.Add(name);
            }

            var current = _database.Text.Trim();
            // Preselects the current database when it is in the list; an empty field, or a name
            // not found (FindStringExact returns -1), falls back to the first entry.
            var idx = string.IsNullOrEmpty(current) ? 0 : combo.FindStringExact(current);
            combo.SelectedIndex = idx >= 0 ? idx : 0;

            var ok = new Button { Text = "Wybierz", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(216, 70), Size = new System.Drawing.Size(90, 30) };
            var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(316, 70), Size = new System.Drawing.Size(80, 30) };
            AppUi.StyleButton(ok, primary: true);
            AppUi.StyleButton(cancel);
            pick.Controls.AddRange(new Control[] { combo, ok, cancel });
            pick.AcceptButton = ok;
            pick.CancelButton = cancel;
            // The database field changes only on OK with a string item; Cancel or closing the
            // dialog leaves it as it was.
            if (pick.ShowDialog(this) == DialogResult.OK && combo.SelectedItem is string chosen)
            {
                _database.Text = chosen;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Bazy InsERT — błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Reads company data from the configured database and copies its database name and NIP into
    /// the license fields. It runs outside the connection tab's own save, so the typed connection
    /// is applied to the options first.
    /// </summary>
    private async Task BindCurrentDbAsync()
    {
        ApplyConnToOptions();
        try
        {
            UseWaitCursor = true;
            if (!string.IsNullOrWhiteSpace(_database.Text))
            {
                _options.Subiekt.Database = _database.Text.Trim();
            }

            var company = await LicenseService.ReadCompanyAsync(_options.Subiekt);
            _allowedDb.Text = company.Database;
            _allowedNip.Text = company.Nip;
            // An empty NIP still overwrites the license fields, then warns and stops before the
            // success message.
            if (string.IsNullOrWhiteSpace(company.Nip))
            {
                _licStatus.Text = $"Baza {company.Database}: brak NIP w pd_Lic* / adr typ 8.";
                MessageBox.Show(this, "Połączono z bazą, ale NIP jest pusty.\nUzupełnij NIP ręcznie albo uzupełnij dane licencyjne w Subiekcie.",
                    "NIP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _licStatus.Text = $"Odczytano: {company.NazwaFirmy}\nDB={company.Database}, NIP={company.Nip}";
            MessageBox.Show(this,
                $"Pobrano:\n{company.NazwaFirmy}\nBaza: {company.Database}\nNIP: {company.Nip}\n\n" +
                "Wybierz formę licencji i „Generuj i wyślij na FTP”.",
                "Licencja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Pobieranie NIP — błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Builds a LicenseEntry from the license tab and hands it to LicenseService.PublishAsync, then
    /// refreshes the URL, database, NIP and file-name fields from the options and saves them to
    /// disk. The expiry date is set only in subscription mode; one-time licenses get null.
    /// </summary>
    private async Task PublishLicenseUiAsync()
    {
        // Runs before the try, so the program name, FTP settings and URL used by PublishAsync
        // reflect the screen without persisting them yet.
        ApplyAllToOptions(persist: false);
        try
        {
            UseWaitCursor = true;
            var entry = new LicenseEntry
            {
                Program = _options.License.ProgramName,
                Nip = _allowedNip.Text,
                Database = _allowedDb.Text,
                Mode = _modeSub.Checked ? LicenseMode.Subscription : LicenseMode.OneTime,
                Expires = _modeSub.Checked ? _expires.Value.Date : null,
            };
            var info = await LicenseService.PublishAsync(_options, entry);
            // The fields are reloaded from the options because the publish step may have changed
            // them; the save afterwards persists that state.
            _subUrl.Text = _options.License.SubscriptionUrl;
            _allowedDb.Text = _options.License.AllowedDatabase;
            _allowedNip.Text = _options.License.AllowedNip;
            _ftpFile.Text = _options.License.FtpFileName;
            ConfigService.Save(_options);
            _licStatus.Text = info;
            MessageBox.Show(this, info, "Licencja opublikowana", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Publikacja — błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Applies all fields without saving, verifies the license through LicenseService.VerifyAsync,
    /// and shows the outcome both in the status label and in a message box whose icon follows
    /// result.Ok.
    /// </summary>
    private async Task CheckLicenseUiAsync()
    {
        ApplyAllToOptions(persist: false);
        try
        {
            UseWaitCursor = true;
            var result = await LicenseService.VerifyAsync(_options);
            _licStatus.Text = (result.Ok ? "OK: " : "BŁĄD: ") + result.Message;
            MessageBox.Show(this, result.Message, result.Ok ? "Licencja OK" : "Licencja — problem", MessageBoxButtons.OK,
                result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// The only path that writes settings through ApplyAllToOptions(persist: true); afterwards it
    /// rewrites the analysis hint and summarises the saved horizon, license mode and bound database
    /// and NIP.
    /// </summary>
    private void Save()
    {
        ApplyAllToOptions(persist: true);
        _analizaHint.Text =
            $"Towar na stanie ok. {_options.Analiza.FormatNaStanieOpis()}  →  popyt: {_options.Analiza.FormatHoryzontOpis()}\n" +
            "Stan docelowy = minimum sztuk, do którego dociągamy zamówienie.";
        MessageBox.Show(this,
            "Zapisano.\n" +
            $"Na stanie ok.: {_options.Analiza.FormatNaStanieOpis()}\n" +
            $"Popyt (sezon): {_options.Analiza.FormatHoryzontOpis()}\n" +
            $"Licencja: {(_options.License.Mode == LicenseMode.OneTime ? "bezterminowa" : "czasowa")}\n" +
            $"Baza/NIP: {_options.License.AllowedDatabase} / {_options.License.AllowedNip}",
            "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Trims every text field except the two passwords, which are stored exactly as typed so
    /// leading or trailing spaces in a password are kept.
    /// </summary>
    private void ApplyConnToOptions()
    {
        _options.Subiekt.SqlServer = _sqlServer.Text.Trim();
        _options.Subiekt.Database = _database.Text.Trim();
        _options.Subiekt.SqlUser = _sqlUser.Text.Trim();
        _options.Subiekt.SqlPassword = _sqlPassword.Text;
        _options.Subiekt.Operator = _operator.Text.Trim();
        _options.Subiekt.OperatorPassword = _operatorPassword.Text;
        _options.Subiekt.SferaConfigPath = _sferaConfig.Text.Trim();
        _options.Subiekt.RunInBackground = _runBackground.Checked;
    }

    /// <summary>
    /// Copies every control into the options; persist decides whether ConfigService.Save runs at
    /// the end, which lets publish, check and diag use current values without saving.
    /// </summary>
    private void ApplyAllToOptions(bool persist)
    {
        ApplyConnToOptions();
        _options.Analiza.ProgStanu = _prog.Value;
        _options.Analiza.StanDocelowy = _cel.Value;
        _options.Analiza.DniSprzedazy = (int)_dni.Value;
        _options.Analiza.MiesiaceZapasu = _miesiace.Value;
        _options.Analiza.WyprzedzenieMiesiecy = (int)_wyprzedzenie.Value;
        _options.Analiza.MinUdzialHoryzontuProcent = _minUdzial.Value;
        // An unparsable or missing selection falls back to StockMetric.StanWolny.
        _options.Analiza.MetrykaStanu = Enum.TryParse<StockMetric>(_metryka.SelectedItem?.ToString(), out var m) ? m : StockMetric.StanWolny;
        _options.Analiza.Magazyny = SelectedMagazyny();
        _options.Analiza.MagazynZd = _magazynZd.Text.Trim();
        _options.Analiza.OdejmijOtwarteZd = _odejmijZd.Checked;
        _options.Analiza.TylkoTowary = _tylkoTowary.Checked;
        _options.Analiza.WymagajDostawcy = _wymagajDostawcy.Checked;
        _options.Analiza.TylkoDostawcyZNip = _tylkoZNip.Checked;
        _options.Analiza.FiltrujSprzedazPoMagazynie = _modePerMag.Checked;
        _options.Analiza.ZaokraglajDoOpakowania = _opakowania.Checked;
        // Always set to true; this dialog offers no control for it.
        _options.Analiza.ZaokraglajDoPelnychIlosci = true;
        _options.Analiza.UwzglednijSezonowosc = _sezonowosc.Checked;
        _options.Analiza.UwagiPrefix = _uwagi.Text.Trim();
        _options.License.Mode = _modeSub.Checked ? LicenseMode.Subscription : LicenseMode.OneTime;
        _options.License.AllowedDatabase = _allowedDb.Text.Trim();
        // The NIP goes through LicenseService.NormalizeNip here and in UpdateFtpFileName, so the
        // saved value and the displayed file name use the same form.
        _options.License.AllowedNip = LicenseService.NormalizeNip(_allowedNip.Text);
        _options.License.PublishExpires = _modeSub.Checked ? _expires.Value.Date : null;
        _options.License.SubscriptionUrl = _subUrl.Text.Trim();
        // An empty program name falls back to "ZamowieniaGt", the same default UpdateFtpFileName
        // uses.
        _options.License.ProgramName = string.IsNullOrWhiteSpace(_programName.Text) ? "ZamowieniaGt" : _programName.Text.Trim();
        _options.License.OfflineGraceDays = (int)_graceDays.Value;
        _options.License.FtpHost = _ftpHost.Text.Trim();
        _options.License.FtpPort = (int)_ftpPort.Value;
        _options.License.FtpUser = _ftpUser.Text.Trim();
        _options.License.FtpPassword = _ftpPassword.Text;
        _options.License.FtpRemoteDir = _ftpDir.Text.Trim();
        // The file name is rebuilt only when both NIP and database are present; otherwise the
        // previously stored FtpFileName is left unchanged.
        if (!string.IsNullOrWhiteSpace(_options.License.AllowedNip) && !string.IsNullOrWhiteSpace(_options.License.AllowedDatabase))
        {
            _options.License.FtpFileName = LicenseService.BuildLicenseFileName(
                _options.License.ProgramName, _options.License.AllowedNip, _options.License.AllowedDatabase);
            _ftpFile.Text = _options.License.FtpFileName;
            // The public URL is regenerated only when it is empty or contains the fixed name
            // "zamowienia.gt.lic"; any other custom URL is kept.
            if (string.IsNullOrWhiteSpace(_options.License.SubscriptionUrl) ||
                _options.License.SubscriptionUrl.Contains("zamowienia.gt.lic", StringComparison.OrdinalIgnoreCase))
            {
                _options.License.SubscriptionUrl = LicenseService.BuildPublicUrl(_options.License);
                _subUrl.Text = _options.License.SubscriptionUrl;
            }
        }

        if (persist)
        {
            ConfigService.Save(_options);
        }
    }

    /// <summary>
    /// Each tab gets a fill-docked auto-scrolling panel, so rows placed below the visible 720-pixel
    /// client area can be scrolled to.
    /// </summary>
    private static Panel MakeScrollPanel(TabPage tab)
    {
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
        tab.Controls.Add(panel);
        return panel;
    }

    private static void AddSection(Control parent, ref int y, string title)
    {
        parent.Controls.Add(new Label
        {
            Text = title,
            Font = AppUi.UiFontBold,
            AutoSize = true,
            Location = new System.Drawing.Point(16, y),
        });
        y += 28;
    }

    private static Label AddHint(Control parent, ref int y, string text)
    {
        var hint = new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Location = new System.Drawing.Point(LabelX, y),
            MaximumSize = new System.Drawing.Size(640, 0),
        };
        parent.Controls.Add(hint);
        // Advances by the wrapped text height plus 12, but at least 36. For example, a one-line
        // hint advances 36, while a taller multi-line hint advances its measured height plus 12;
        // the 640 width matches MaximumSize so the measurement follows the label's wrapping.
        y += Math.Max(36, System.Windows.Forms.TextRenderer.MeasureText(text, AppUi.UiFont, new System.Drawing.Size(640, int.MaxValue)).Height + 12);
        return hint;
    }

    /// <summary>
    /// Offset 3 pixels down with a 22-pixel height, so the label text lines up with the field
    /// placed at the same y.
    /// </summary>
    private static void AddLabel(Control parent, int y, string text)
    {
        parent.Controls.Add(new Label
        {
            Text = text,
            AutoSize = false,
            Location = new System.Drawing.Point(LabelX, y + 3),
            Size = new System.Drawing.Size(LabelW, 22),
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
        });
    }

    private static TextBox AddText(Control parent, ref int y, string label, string value, bool password = false)
    {
        AddLabel(parent, y, label);
        var tb = new TextBox { Location = new System.Drawing.Point(FieldX, y), Width = 390, Text = value ?? "", UseSystemPasswordChar = password };
        AppUi.StyleTextBox(tb);
        parent.Controls.Add(tb);
        y += 32;
        return tb;
    }

    /// <summary>
    /// Value is clamped before assignment because NumericUpDown throws when Value is outside
    /// Minimum–Maximum; for example, a stored offline buffer of 120 days shows as 90.
    /// </summary>
    private static NumericUpDown AddNum(Control parent, ref int y, string label, decimal value, decimal min, decimal max, int decimals = 0)
    {
        AddLabel(parent, y, label);
        var n = new NumericUpDown
        {
            Location = new System.Drawing.Point(FieldX, y),
            Width = 120,
            Minimum = min,
            Maximum = max,
            DecimalPlaces = decimals,
            Value = Math.Min(max, Math.Max(min, value)),
        };
        AppUi.StyleNumeric(n);
        parent.Controls.Add(n);
        y += 32;
        return n;
    }

    private static CheckBox AddCheck(Control parent, ref int y, string label, bool value)
    {
        var cb = new CheckBox { Text = label, AutoSize = true, Location = new System.Drawing.Point(LabelX, y), Checked = value };
        cb.FlatStyle = FlatStyle.Flat;
        parent.Controls.Add(cb);
        y += 28;
        return cb;
    }

    private static ComboBox AddCombo(Control parent, ref int y, string label, string[] items, string selected)
    {
        AddLabel(parent, y, label);
        var cb = new ComboBox
        {
            Location = new System.Drawing.Point(FieldX, y),
            Width = 200,
            DropDownStyle = ComboBoxStyle.DropDownList,
        };
        AppUi.StyleCombo(cb);
        cb.Items.AddRange(items);
        // Assigning an item that is not in the list leaves SelectedIndex at -1, which the next
        // check turns into the first item.
        cb.SelectedItem = selected;
        if (cb.SelectedIndex < 0)
        {
            cb.SelectedIndex = 0;
        }

        parent.Controls.Add(cb);
        y += 32;
        return cb;
    }

    /// <summary>
    /// Mirrors the file-name logic of ApplyAllToOptions for display only. It shows the placeholder
    /// until both the normalized NIP and the database are non-empty.
    /// </summary>
    private void UpdateFtpFileName()
    {
        var program = string.IsNullOrWhiteSpace(_programName.Text) ? "ZamowieniaGt" : _programName.Text.Trim();
        var nip = LicenseService.NormalizeNip(_allowedNip.Text);
        var db = _allowedDb.Text.Trim();
        if (string.IsNullOrEmpty(nip) || string.IsNullOrEmpty(db))
        {
            _ftpFile.Text = "(Program_NIP_Baza.lic)";
            return;
        }

        _ftpFile.Text = LicenseService.BuildLicenseFileName(program, nip, db);
    }
}
