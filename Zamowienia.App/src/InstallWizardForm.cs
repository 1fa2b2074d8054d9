/*
 * Runs a six-page setup dialog that fills the AppOptions instance it is given with a SQL
 * connection, database, operator login, warehouse choice, analysis parameters and contact data,
 * then saves it. The constructor builds every page up front and prefills it from a subiekt.xml
 * file when one is found, otherwise from the options. Next goes through GoAsync, which runs the
 * check for the current page (server connection and database list, operator login, warehouse
 * loading) and only then calls ShowStep to reveal the next panel, while Back just moves one page.
 * Any exception is logged, sent via DiagnosticsPackager and shown to the user, who stays on the
 * same page. The last step, FinishAsync, reads the company NIP, registers a trial unless a license
 * already exists, saves the config and closes the form with DialogResult.OK.
 */
using Zamowienia.Licensing;

namespace Zamowienia.App;

public sealed class InstallWizardForm : Form
{
    /// <summary>
    /// Caller's options object, changed in place. Only ApplyAnalizaToOptions and FinishAsync write
    /// to it, so the caller sees the results through the same reference.
    /// </summary>
    private readonly AppOptions _options;
    /// <summary>
    /// Holds all six page panels. ShowStep keeps exactly one of them visible, and that page fills
    /// whatever space the header and footer leave.
    /// </summary>
    private readonly Panel _host = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Array index equals the step number used by ShowStep and by the switch in GoAsync, so the
    /// order of p0..p5 defines the order of the wizard.
    /// </summary>
    private readonly Panel[] _pages;
    /// <summary>
    /// Index of the visible page. ShowStep clamps it to 0..5, and GoAsync reads it to choose which
    /// check to run.
    /// </summary>
    private int _step;

    private readonly Label _stepTitle = new() { AutoSize = true, Font = AppUi.UiFontBold };
    private readonly TextBox _sqlServer;
    private readonly TextBox _sqlUser;
    private readonly TextBox _sqlPassword;
    private readonly CheckBox _winAuth;
    private readonly ComboBox _database;
    /// <summary>
    /// Database name to preselect once the server has been listed: the value from subiekt.xml when
    /// not blank, otherwise the one saved in the options.
    /// </summary>
    private string? _preferredDatabase;
    private readonly TextBox _operator;
    private readonly TextBox _operatorPassword;
    private readonly TextBox _contactName;
    private readonly TextBox _contactEmail;
    private readonly TextBox _contactPhone;
    /// <summary>
    /// Footer status line. Each step sets both its text and its colour: grey while working, green
    /// on success, orange for manual mode, red after an error.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = Color.DimGray };
    private readonly Button _btnBack = new() { Text = "Wstecz", Width = 100, Height = 32, Enabled = false };
    private readonly Button _btnNext = new() { Text = "Dalej", Width = 110, Height = 32 };
    /// <summary>
    /// Clicking sets the form's DialogResult to Cancel without going through GoAsync, so nothing in
    /// this class writes to or saves the options on that path.
    /// </summary>
    private readonly Button _btnCancel = new() { Text = "Anuluj", Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
    private readonly CheckedListBox _magazyny;
    private readonly ComboBox _magazynZd;
    private readonly RadioButton _modeCentral;
    private readonly RadioButton _modePerMag;
    private readonly NumericUpDown _prog;
    private readonly NumericUpDown _cel;
    private readonly NumericUpDown _dni;
    private readonly NumericUpDown _wyprzedzenie;
    private readonly NumericUpDown _miesiace;
    private readonly NumericUpDown _minUdzial;
    private readonly ComboBox _metryka;
    /// <summary>
    /// Built by ParamCheck on page 4 and read back only in ApplyAnalizaToOptions, except
    /// _sezonowosc, which also drives the preview and the summary.
    /// </summary>
    private readonly CheckBox _odejmijZd, _tylkoTowary, _wymagajDostawcy, _tylkoZNip, _opakowania, _pelneIlosc, _sezonowosc;
    private readonly TextBox _uwagi;
    /// <summary>
    /// Text is rebuilt by UpdateHoryzontPreview whenever lead time, months of stock or seasonality
    /// change.
    /// </summary>
    private readonly Label _horyzontPreview;
    /// <summary>
    /// Three-line summary on the last page, rebuilt by RefreshSummary each time that page is shown.
    /// </summary>
    private readonly Label _summary;

    /// <summary>
    /// Builds and lays out all six pages at once, so values typed on a page survive Back and Next.
    /// The last call, ShowStep(0), shows the first page.
    /// </summary>
    public InstallWizardForm(AppOptions options)
    {
        _options = options;
        Text = "Instalacja — Zamówienia GT";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(740, 580);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        // FindFile may return null. Any exception thrown by Read is swallowed, leaving fromXml
        // null, so a missing or broken file only means the fields fall back to the saved options.
        var subiektXml = SubiektXmlReader.FindFile();
        SubiektXmlConfig? fromXml = null;
        try
        {
            if (subiektXml is not null)
                fromXml = SubiektXmlReader.Read(subiektXml);
        }
        catch
        {
            // ignore
        }

        // Example: if the xml gives Database "FIRMA1" and the options give "FIRMA2", the wizard
        // prefers "FIRMA1". A blank xml value falls back to options.Subiekt.Database.
        _preferredDatabase = !string.IsNullOrWhiteSpace(fromXml?.Database)
            ? fromXml.Database
            : options.Subiekt.Database;

        var a = options.Analiza;

        // --- 0: serwer SQL ---
        var p0 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        var y = 8;
        // The ?? operator skips only null, so an empty but non-null SqlServer from the xml still
        // wins over the saved server.
        _sqlServer = Field(p0, ref y, "Serwer SQL", fromXml?.SqlServer ?? options.Subiekt.SqlServer);
        // Windows authentication starts checked if either the saved options ask for it or the xml
        // auth mode passes IsWindowsAuthMode.
        var winDefault = options.Subiekt.IntegratedSecurity || IsWindowsAuthMode(fromXml?.AuthMode);
        _winAuth = new CheckBox
        {
            Text = "Uwierzytelnianie Windows (bez loginu SQL)",
            Location = new Point(8, y),
            AutoSize = true,
            Checked = winDefault
        };
        _winAuth.FlatStyle = FlatStyle.Flat;
        p0.Controls.Add(_winAuth);
        y += 28;
        // Login is taken from the xml hint first, then the saved user, and finally the literal
        // "sa".
        _sqlUser = Field(p0, ref y, "Użytkownik SQL", fromXml?.SqlLoginHint ?? options.Subiekt.SqlUser ?? "sa");
        _sqlPassword = Field(p0, ref y, "Hasło SQL", options.Subiekt.SqlPassword, password: true);
        Hint(p0, ref y, "Dane z Subiekta (jak przy logowaniu do bazy). Dalej sprawdzi połączenie i wypisze dostępne firmy.");
        // The handler is attached first and then called once directly, so the user and password
        // boxes start in the enabled state that matches the initial checkbox value.
        _winAuth.CheckedChanged += (_, _) => UpdateSqlAuthControls();
        UpdateSqlAuthControls();

        // --- 1: baza ---
        var p1 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        y = 8;
        p1.Controls.Add(new Label { Text = "Firma / baza Subiekta GT", Location = new Point(8, y), AutoSize = true });
        y += 22;
        // DropDown style lets the user type a database name that is not in the list.
        // SelectedDatabaseName falls back to the typed text in that case.
        _database = new ComboBox
        {
            Location = new Point(8, y),
            Width = 680,
            DropDownStyle = ComboBoxStyle.DropDown
        };
        AppUi.StyleCombo(_database);
        p1.Controls.Add(_database);
        y += 36;
        Hint(p1, ref y, "Wybierz podmiot z listy albo wpisz nazwę bazy ręcznie.");

        // --- 2: operator ---
        var p2 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        y = 8;
        _operator = Field(p2, ref y, "Operator Subiekta GT", options.Subiekt.Operator ?? "Szef");
        _operatorPassword = Field(p2, ref y, "Hasło operatora", options.Subiekt.OperatorPassword ?? "", password: true);
        Hint(p2, ref y, "Te same dane co przy logowaniu do Subiekta. Dalej sprawdzi, czy da się zalogować.");

        // --- 3: model + magazyny ---
        var p3 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        y = 8;
        // Both radio buttons sit on p3, so WinForms keeps them mutually exclusive. Only
        // _modePerMag.Checked is read later, as FiltrujSprzedazPoMagazynie.
        _modeCentral = new RadioButton
        {
            Text = "Zamówienie centralne — sprzedaż z całej firmy (zalecane)",
            Location = new Point(8, y),
            AutoSize = true,
            Checked = !a.FiltrujSprzedazPoMagazynie
        };
        _modeCentral.FlatStyle = FlatStyle.Flat;
        p3.Controls.Add(_modeCentral);
        y += 26;
        _modePerMag = new RadioButton
        {
            Text = "Per magazyny — sprzedaż tylko z zaznaczonych magazynów",
            Location = new Point(8, y),
            AutoSize = true,
            Checked = a.FiltrujSprzedazPoMagazynie
        };
        _modePerMag.FlatStyle = FlatStyle.Flat;
        p3.Controls.Add(_modePerMag);
        y += 28;
        Hint(p3, ref y,
            "Centralne: stany z zaznaczonych magazynów, ale historia sprzedaży z całej firmy — jedno wspólne ZD.\n" +
            "Per magazyny: i stany, i sprzedaż tylko z zaznaczonych — nadal jedno ZD, ale ilości wg tych magazynów.");
        // Leaving every box unchecked makes SelectedMagazyny return an empty list, which the
        // summary shows as "(wszystkie)".
        p3.Controls.Add(new Label { Text = "Magazyny do analizy stanów (nic nie zaznaczone = wszystkie aktywne)", Location = new Point(8, y), AutoSize = true });
        y += 22;
        // Stays empty until LoadMagazynyAsync runs after the operator check on step 3.
        _magazyny = new CheckedListBox
        {
            Location = new Point(8, y),
            Width = 680,
            Height = 140,
            CheckOnClick = true
        };
        p3.Controls.Add(_magazyny);
        y += 150;
        p3.Controls.Add(new Label { Text = "Magazyn na dokumencie ZD (pusty = pierwszy z listy)", Location = new Point(8, y), AutoSize = true });
        y += 22;
        _magazynZd = new ComboBox { Location = new Point(8, y), Width = 680, DropDownStyle = ComboBoxStyle.DropDown };
        AppUi.StyleCombo(_magazynZd);
        // Only text is set here. The combo has no items until LoadMagazynyAsync fills it and
        // reselects this symbol.
        if (!string.IsNullOrWhiteSpace(a.MagazynZd))
            _magazynZd.Text = a.MagazynZd;
        p3.Controls.Add(_magazynZd);

        // --- 4: parametry pracy ---
        var p4 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };

        // Page 4 lays its controls out inside a scrolling panel with its own cursor yy, because
        // the parameter list is taller than the fixed client area.
        var p4Scroll = new Panel { AutoScroll = true, Dock = DockStyle.Fill, Padding = new Padding(8, 4, 24, 8) };
        var yy = 4;
        Hint(p4Scroll, ref yy, "Te wartości decydują, które towary trafią na zamówienie i w jakiej ilości. " +
                              "Domyślne ustawienia są bezpieczne na start — możesz je później zmienić w panelu admina.");
        _prog = ParamNum(p4Scroll, ref yy, "Ukryj groszowe braki (min. szt. na liście)",
            "Pozycje z sugerowaną ilością poniżej 1 szt. i tak odpadają. To pole zostaje w configu kompatybilności — nie steruje już wejściem do analizy.",
            a.ProgStanu, 0, 1_000_000, decimals: 2);
        // Starts from a.ResolveStanDocelowy() rather than a raw field, and ApplyAnalizaToOptions
        // later writes the control value back to StanDocelowy.
        _cel = ParamNum(p4Scroll, ref yy, "Stan docelowy (nieużywany — cel ze sprzedaży)",
            "Cel liczy się automatycznie: max(stan minimalny z kartoteki, popyt miesięczny × zapas). To pole nie steruje ilością.",
            a.ResolveStanDocelowy(), 0, 1_000_000, decimals: 2);
        // ParamNum clamps the saved value into 1..3660 before assigning it, so an out-of-range
        // config value cannot make NumericUpDown throw.
        _dni = ParamNum(p4Scroll, ref yy, "Historia sprzedaży i ZK (dni wstecz)",
            "Z jakiego okresu bierzemy FS/PA oraz zamówienia od klientów (ZK). 365 = ostatni rok.",
            a.DniSprzedazy, 1, 3660);
        _wyprzedzenie = ParamNum(p4Scroll, ref yy, "Towar ma być na stanie za (miesięcy)",
            "Czas dostawy od hurtowni. 2 = zamawiamy dziś, żeby mieć towar ok. za 2 miesiące (np. pod sezon).",
            a.WyprzedzenieMiesiecy, 0, 12);
        _miesiace = ParamNum(p4Scroll, ref yy, "Zapas na ile miesięcy",
            "Ile miesięcy popytu (sprzedaż/ZK) trzymać na półce. 1 = uzupełnij do miesięcznej sprzedaży.",
            a.MiesiaceZapasu, 0.1m, 24, decimals: 1);
        _minUdzial = ParamNum(p4Scroll, ref yy, "Min. udział sezonu w roku (%)",
            "Pomiń towary, które w docelowych miesiącach robią mniej niż X% rocznej sprzedaży (poza sezonem).",
            a.MinUdzialHoryzontuProcent, 0, 100, decimals: 1);
        _horyzontPreview = new Label
        {
            Location = new Point(8, yy),
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            ForeColor = Color.DarkSlateBlue,
            Font = AppUi.UiFontBold
        };
        p4Scroll.Controls.Add(_horyzontPreview);
        yy += 36;
        // Lead time, months of stock and the seasonality checkbox all feed the preview text, so
        // each of them redraws it.
        _wyprzedzenie.ValueChanged += (_, _) => UpdateHoryzontPreview();
        _miesiace.ValueChanged += (_, _) => UpdateHoryzontPreview();
        _sezonowosc = ParamCheck(p4Scroll, ref yy, "Uwzględniaj sezonowość",
            "Liczy popyt według miesięcy „na stanie + zapas”, a nie średniej z całego roku. Wyłącz = klasyczny zapas bez sezonu.", a.UwzglednijSezonowosc);
        _sezonowosc.CheckedChanged += (_, _) => UpdateHoryzontPreview();

        p4Scroll.Controls.Add(new Label
        {
            Text = "Jaką metrykę stanu brać z Subiekta",
            Location = new Point(8, yy),
            AutoSize = true
        });
        yy += 20;
        _metryka = new ComboBox { Location = new Point(8, yy), Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
        // These item texts match StockMetric member names, which lets FindStringExact locate the
        // saved metric and lets Enum.TryParse turn the selection back into the enum in
        // ApplyAnalizaToOptions.
        _metryka.Items.AddRange(new object[] { "StanWolny", "Stan", "StanRezerwacja" });
        var mi = _metryka.FindStringExact(a.MetrykaStanu.ToString());
        // A metric that is not among the three items selects index 0, StanWolny.
        _metryka.SelectedIndex = mi >= 0 ? mi : 0;
        AppUi.StyleCombo(_metryka);
        p4Scroll.Controls.Add(_metryka);
        yy += 28;
        Hint(p4Scroll, ref yy, "StanWolny = dostępny do sprzedaży (zalecane). Stan = całkowity. StanRezerwacja = zarezerwowany.");

        _odejmijZd = ParamCheck(p4Scroll, ref yy, "Odejmij otwarte zamówienia do dostawców (ZD)",
            "Nie zamawiaj drugi raz tego, co już jest w drodze / na otwartym ZD.", a.OdejmijOtwarteZd);
        _tylkoTowary = ParamCheck(p4Scroll, ref yy, "Tylko towary (bez usług)",
            "Analiza tylko pozycji magazynowych (rodzaj towaru), bez usług i innych kartotek.", a.TylkoTowary);
        _wymagajDostawcy = ParamCheck(p4Scroll, ref yy, "Wymagaj dostawcy z faktury zakupu (FZ)",
            "Pomija towary bez historii zakupu — bez dostawcy nie da się sensownie wystawić ZD.", a.WymagajDostawcy);
        _tylkoZNip = ParamCheck(p4Scroll, ref yy, "Tylko dostawcy z NIP",
            "Pomija „dostawców” typu KONTENER / BEST PRICE bez NIP — bierze ostatnią FZ od realnego kontrahenta.", a.TylkoDostawcyZNip);
        _opakowania = ParamCheck(p4Scroll, ref yy, "Zaokrąglaj do opakowania zbiorczego",
            "Gdy w kartotece jest przelicznik opakowania (>1), zamawiaj pełnymi opakowaniami.", a.ZaokraglajDoOpakowania);
        _pelneIlosc = ParamCheck(p4Scroll, ref yy, "Zaokrąglaj w górę do pełnych sztuk",
            "Ilość na ZD zawsze jako całkowita liczba sztuk (bez ułamków).", a.ZaokraglajDoPelnychIlosci);
        _uwagi = Field(p4Scroll, ref yy, "Prefix uwag na dokumencie ZD", a.UwagiPrefix);
        Hint(p4Scroll, ref yy, "Do uwag ZD dopisywane są data, magazyn i horyzont sezonu.");
        p4.Controls.Add(p4Scroll);
        // Called once after all of page 4 exists, so the preview has text before the user first
        // changes anything.
        UpdateHoryzontPreview();

        // --- 5: kontakt + podsumowanie ---
        var p5 = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
        y = 8;
        _summary = new Label { Location = new Point(8, y), AutoSize = true, MaximumSize = new Size(700, 0), ForeColor = Color.DimGray };
        p5.Controls.Add(_summary);
        // Reserves 72 pixels for the summary label before the contact fields start.
        y += 72;
        _contactName = Field(p5, ref y, "Imię i nazwisko / firma (kontakt)", options.Contact.Name);
        _contactEmail = Field(p5, ref y, "E-mail", options.Contact.Email);
        _contactPhone = Field(p5, ref y, "Telefon", options.Contact.Phone);
        Hint(p5, ref y, "Zakończ = okres testowy 14 dni i zapis konfiguracji.");

        // The order of this array is the order of the steps.
        _pages = [p0, p1, p2, p3, p4, p5];
        foreach (var pg in _pages)
        {
            // Every page starts hidden, and ShowStep(0) at the end of the constructor reveals the
            // first one.
            pg.Visible = false;
            _host.Controls.Add(pg);
        }

        var header = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(16, 12, 16, 8), BackColor = AppUi.HeaderBack };
        header.Controls.Add(_stepTitle);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 78, Padding = new Padding(16, 8, 16, 12), BackColor = AppUi.HeaderBack };
        _status.Location = new Point(16, 4);
        footer.Controls.Add(_status);
        AppUi.StyleButton(_btnBack, false);
        AppUi.StyleButton(_btnNext, true);
        AppUi.StyleButton(_btnCancel, false);
        _btnBack.Location = new Point(16, 36);
        _btnNext.Location = new Point(500, 36);
        _btnCancel.Location = new Point(620, 36);
        // The handlers are async void lambdas. GoAsync catches every exception from its steps, so
        // a failed check shows a message instead of crashing the form.
        _btnBack.Click += async (_, _) => await GoAsync(-1);
        _btnNext.Click += async (_, _) => await GoAsync(+1);
        footer.Controls.AddRange([_btnBack, _btnNext, _btnCancel]);

        // Enter runs the same forward step as clicking Next, and Esc presses Cancel.
        AcceptButton = _btnNext;
        CancelButton = _btnCancel;

        // _host is added before the footer and the header, so under WinForms docking order the
        // Fill panel gets only the space left between the two docked bars.
        Controls.Add(_host);
        Controls.Add(footer);
        Controls.Add(header);

        if (!string.IsNullOrWhiteSpace(subiektXml))
            _status.Text = "Wczytano ustawienia z Subiekta.";

        InstallLog.Info("=== Start kreatora instalacji ===");
        InstallLog.Info($"Log: {InstallLog.LogPath}");
        if (!string.IsNullOrWhiteSpace(subiektXml))
            InstallLog.Info($"subiekt.xml: {subiektXml}");

        ShowStep(0);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. Examples: " nt " and "Win" are accepted,
    /// "Windows NT" is accepted through Contains, "SQL" or null gives false.
    /// </summary>
    private static bool IsWindowsAuthMode(string? authMode)
    {
        if (string.IsNullOrWhiteSpace(authMode))
            return false;
        var m = authMode.Trim();
        return m.Equals("WINDOWS", StringComparison.OrdinalIgnoreCase)
               || m.Equals("WIN", StringComparison.OrdinalIgnoreCase)
               || m.Equals("NT", StringComparison.OrdinalIgnoreCase)
               || m.Contains("WINDOWS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An item picked from the list wins. Otherwise the typed text is used, since with DropDown
    /// style a name not in the list leaves SelectedItem null. Returns "" when both are empty, which
    /// every caller checks.
    /// </summary>
    private string SelectedDatabaseName()
    {
        if (_database.SelectedItem is string s && !string.IsNullOrWhiteSpace(s))
            return s.Trim();
        return _database.Text.Trim();
    }

    /// <summary>
    /// Builds a throwaway AnalizaOptions with only the three fields the formatting methods need.
    /// Nothing is stored in _options here.
    /// </summary>
    private void UpdateHoryzontPreview()
    {
        var preview = new AnalizaOptions
        {
            WyprzedzenieMiesiecy = (int)_wyprzedzenie.Value,
            MiesiaceZapasu = _miesiace.Value,
            UwzglednijSezonowosc = _sezonowosc.Checked
        };
        // When seasonality is off, the preview shows fixed text and the two Format calls are
        // skipped.
        if (!_sezonowosc.Checked)
        {
            _horyzontPreview.Text = "Sezonowość wyłączona — popyt ze średniej miesięcznej (sprzedaż i ZK).";
            return;
        }

        _horyzontPreview.Text =
            "Podgląd: towar na stanie ok. " + preview.FormatNaStanieOpis() +
            "  →  popyt: " + preview.FormatHoryzontOpis();
    }

    /// <summary>
    /// Adds a label at y and a 680-pixel text box 20 pixels below it, then moves y forward by 54 in
    /// total. A null value becomes an empty box.
    /// </summary>
    private static TextBox Field(Control parent, ref int y, string label, string? value, bool password = false)
    {
        parent.Controls.Add(new Label { Text = label, Location = new Point(8, y), AutoSize = true });
        y += 20;
        var tb = new TextBox
        {
            Location = new Point(8, y),
            Width = 680,
            Text = value ?? "",
            UseSystemPasswordChar = password
        };
        AppUi.StyleTextBox(tb);
        parent.Controls.Add(tb);
        y += 34;
        return tb;
    }

    /// <summary>
    /// Height is estimated from explicit newlines only, not from word wrap. No newline or one
    /// newline gives 36; two give 18 + 2×16 = 50.
    /// </summary>
    private static void Hint(Control parent, ref int y, string text)
    {
        var lines = text.Count(c => c == '\n');
        parent.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(8, y),
            AutoSize = true,
            MaximumSize = new Size(680, 0),
            ForeColor = Color.DimGray
        });
        y += Math.Max(36, 18 + lines * 16);
    }

    /// <summary>
    /// Adds a bold title and, one row lower, a grey description with the numeric box to its right,
    /// at x 580 and 2 pixels higher so it lines up with the text.
    /// </summary>
    private static NumericUpDown ParamNum(Control parent, ref int y, string title, string description,
        decimal value, decimal min, decimal max, int decimals = 0)
    {
        parent.Controls.Add(new Label { Text = title, Location = new Point(8, y), AutoSize = true, Font = AppUi.UiFontBold });
        y += 20;
        parent.Controls.Add(new Label
        {
            Text = description,
            Location = new Point(8, y),
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            ForeColor = Color.DimGray
        });
        var num = new NumericUpDown
        {
            Location = new Point(580, y - 2),
            Width = 100,
            Minimum = min,
            Maximum = max,
            DecimalPlaces = decimals,
            Value = Math.Min(max, Math.Max(min, value))
        };
        AppUi.StyleNumeric(num);
        parent.Controls.Add(num);
        // 18 + 16 is 34, so for either description length the row advances by 36.
        y += Math.Max(36, 18 + (description.Length > 90 ? 16 : 0));
        return num;
    }

    /// <summary>
    /// Adds a bold checkbox with its description indented 28 pixels below it.
    /// </summary>
    private static CheckBox ParamCheck(Control parent, ref int y, string title, string description, bool value)
    {
        var cb = new CheckBox
        {
            Text = title,
            AutoSize = true,
            Location = new Point(8, y),
            Checked = value,
            FlatStyle = FlatStyle.Flat,
            Font = AppUi.UiFontBold
        };
        parent.Controls.Add(cb);
        y += 22;
        parent.Controls.Add(new Label
        {
            Text = description,
            Location = new Point(28, y),
            AutoSize = true,
            MaximumSize = new Size(650, 0),
            ForeColor = Color.DimGray
        });
        // Descriptions over 100 characters get 16 + 14 = 30 pixels, shorter ones 28.
        y += Math.Max(28, 16 + (description.Length > 100 ? 14 : 0));
        return cb;
    }

    private void ShowStep(int step)
    {
        // Clamping keeps the index inside the array even for ShowStep(-1) or a step past the end.
        _step = Math.Clamp(step, 0, _pages.Length - 1);
        for (var i = 0; i < _pages.Length; i++)
            _pages[i].Visible = i == _step;

        _stepTitle.Text = _step switch
        {
            0 => "Krok 1/6 — Serwer SQL",
            1 => "Krok 2/6 — Baza Subiekta GT",
            2 => "Krok 3/6 — Operator Subiekta",
            3 => "Krok 4/6 — Magazyny i model zamówienia",
            4 => "Krok 5/6 — Parametry pracy (analiza)",
            _ => "Krok 6/6 — Kontakt i okres testowy"
        };
        _btnBack.Enabled = _step > 0;
        // On the last page Next turns into the finish button, and GoAsync's case 5 then runs
        // FinishAsync instead of moving on.
        _btnNext.Text = _step == _pages.Length - 1 ? "Zakończ instalację" : "Dalej";
        InstallLog.Step(_step + 1, _stepTitle.Text);
        // Pages 4 and 5 show derived text, so it is recomputed on entry from the current control
        // values, including values changed before going Back.
        if (_step == 4)
            UpdateHoryzontPreview();
        if (_step == 5)
            RefreshSummary();
    }

    /// <summary>
    /// Reads controls directly, not _options, so the summary reflects unsaved edits. The model line
    /// depends only on _modePerMag.
    /// </summary>
    private void RefreshSummary()
    {
        var mag = SelectedMagazyny();
        var analiza = SnapshotAnaliza();
        _summary.Text =
            $"SQL: {_sqlServer.Text.Trim()}  ·  baza: {SelectedDatabaseName()}  ·  operator: {_operator.Text.Trim()}\n" +
            $"Magazyny: {(mag.Count == 0 ? "(wszystkie)" : string.Join(", ", mag))}  ·  model: {(_modePerMag.Checked ? "per magazyny" : "centralne")}\n" +
            $"Zapas {_miesiace.Value:0.#} mies.  ·  {(analiza.UwzglednijSezonowosc ? "sezon: " + analiza.FormatNaStanieOpis() + " → " + analiza.FormatHoryzontOpis() : "bez sezonowości")}";
    }

    /// <summary>
    /// Partial copy used only for the summary's seasonality text. The fields that are saved are
    /// copied in ApplyAnalizaToOptions.
    /// </summary>
    private AnalizaOptions SnapshotAnaliza() => new()
    {
        ProgStanu = _prog.Value,
        StanDocelowy = _cel.Value,
        DniSprzedazy = (int)_dni.Value,
        MiesiaceZapasu = _miesiace.Value,
        WyprzedzenieMiesiecy = (int)_wyprzedzenie.Value,
        MinUdzialHoryzontuProcent = _minUdzial.Value,
        UwzglednijSezonowosc = _sezonowosc.Checked
    };

    /// <summary>
    /// Turns each checked label back into its symbol by cutting at the " — " separator that
    /// LoadMagazynyAsync adds. Example: "MAG1 — Główny" gives "MAG1". A label without the separator
    /// is kept whole, and blank results are dropped.
    /// </summary>
    private List<string> SelectedMagazyny()
    {
        var list = new List<string>();
        foreach (var item in _magazyny.CheckedItems)
        {
            var txt = item?.ToString() ?? "";
            var dash = txt.IndexOf(" — ", StringComparison.Ordinal);
            // dash > 0 rather than >= 0, so a label that starts with the separator is kept as a
            // whole instead of becoming empty.
            list.Add(dash > 0 ? txt[..dash].Trim() : txt.Trim());
        }
        return list.Where(s => s.Length > 0).ToList();
    }

    /// <summary>
    /// Copies every page-4 control and the warehouse page into _options.Analiza. It is called only
    /// from FinishAsync, after the database and contact checks.
    /// </summary>
    private void ApplyAnalizaToOptions()
    {
        _options.Analiza.ProgStanu = _prog.Value;
        _options.Analiza.StanDocelowy = _cel.Value;
        _options.Analiza.DniSprzedazy = (int)_dni.Value;
        _options.Analiza.MiesiaceZapasu = _miesiace.Value;
        _options.Analiza.WyprzedzenieMiesiecy = (int)_wyprzedzenie.Value;
        _options.Analiza.MinUdzialHoryzontuProcent = _minUdzial.Value;
        // A selection that does not parse as StockMetric, or no selection at all, stores
        // StanWolny.
        _options.Analiza.MetrykaStanu = Enum.TryParse<StockMetric>(_metryka.SelectedItem?.ToString(), out var m)
            ? m : StockMetric.StanWolny;
        _options.Analiza.Magazyny = SelectedMagazyny();
        _options.Analiza.MagazynZd = _magazynZd.Text.Trim();
        _options.Analiza.FiltrujSprzedazPoMagazynie = _modePerMag.Checked;
        _options.Analiza.OdejmijOtwarteZd = _odejmijZd.Checked;
        _options.Analiza.TylkoTowary = _tylkoTowary.Checked;
        _options.Analiza.WymagajDostawcy = _wymagajDostawcy.Checked;
        _options.Analiza.TylkoDostawcyZNip = _tylkoZNip.Checked;
        _options.Analiza.ZaokraglajDoOpakowania = _opakowania.Checked;
        _options.Analiza.ZaokraglajDoPelnychIlosci = _pelneIlosc.Checked;
        _options.Analiza.UwzglednijSezonowosc = _sezonowosc.Checked;
        _options.Analiza.UwagiPrefix = _uwagi.Text.Trim();
    }

    /// <summary>
    /// Both buttons are disabled while a step awaits, so a second click cannot start a parallel
    /// check. ShowStep runs only after the page's checks succeed, which means any exception leaves
    /// _step on the failing page. Back (delta &lt; 0) runs no checks.
    /// </summary>
    private async Task GoAsync(int delta)
    {
        try
        {
            UseWaitCursor = true;
            _btnNext.Enabled = false;
            _btnBack.Enabled = false;

            if (delta > 0)
            {
                switch (_step)
                {
                    case 0:
                        await ConnectSqlAndLoadDatabasesAsync();
                        ShowStep(1);
                        break;

                    case 1:
                        // Step 1 has no async check; it only requires a database name to be chosen
                        // or typed.
                        if (string.IsNullOrWhiteSpace(SelectedDatabaseName()))
                            throw new InvalidOperationException("Wybierz lub wpisz bazę Subiekta GT.");
                        ShowStep(2);
                        break;

                    case 2:
                        // The login is probed before warehouses are loaded, and a failed login
                        // throws, so step 3 is never reached with unverified credentials.
                        await TestOperatorAsync();
                        await LoadMagazynyAsync();
                        ShowStep(3);
                        break;

                    case 3:
                        ShowStep(4);
                        break;

                    case 4:
                        ShowStep(5);
                        break;

                    case 5:
                        // FinishAsync closes the form on success. It does not call ShowStep, so on
                        // failure the user stays on the last page.
                        await FinishAsync();
                        break;
                }
            }
            else
            {
                ShowStep(_step - 1);
            }
        }
        catch (Exception ex)
        {
            // The step number in the log and in the diagnostics tag is 1-based, matching the "Krok
            // n/6" titles.
            InstallLog.Error($"Krok {_step + 1}: {ex.Message}", ex);
            DiagnosticsPackager.UploadInBackground(_options, $"install-fail-step{_step + 1}", ex);
            _status.ForeColor = Color.Firebrick;
            _status.Text = FriendlySqlMessage(ex);
            MessageBox.Show(this, FriendlySqlMessage(ex), "Instalacja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Runs after both success and failure. The Back state comes from the possibly updated
            // _step, so page 0 keeps Back disabled.
            UseWaitCursor = false;
            _btnNext.Enabled = true;
            _btnBack.Enabled = _step > 0;
        }
    }

    /// <summary>
    /// Maps SQL errors by substrings of their message: login failures go to one hint, connection
    /// and timeout problems to another, and anything else is returned unchanged. Messages already
    /// produced by this method match none of the patterns, so calling it again on a wrapped
    /// exception keeps the same text.
    /// </summary>
    private static string FriendlySqlMessage(Exception ex)
    {
        var m = ex.Message ?? "";
        if (m.Contains("Login failed", StringComparison.OrdinalIgnoreCase)
            || m.Contains("logowania", StringComparison.OrdinalIgnoreCase))
        {
            return "Nie udało się zalogować do SQL. Sprawdź użytkownika i hasło albo włącz uwierzytelnianie Windows.";
        }
        if (m.Contains("network", StringComparison.OrdinalIgnoreCase)
            || m.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || m.Contains("server was not found", StringComparison.OrdinalIgnoreCase)
            || (m.Contains("40", StringComparison.OrdinalIgnoreCase) && m.Contains("named instance", StringComparison.OrdinalIgnoreCase)))
        {
            return "Nie można połączyć się z serwerem SQL. Sprawdź nazwę serwera (np. .\\INSERTGT) i czy SQL Server działa.";
        }
        return m;
    }

    /// <summary>
    /// Checks the inputs, tests the server, then lists the candidate databases into _database. The
    /// user name is only required without Windows authentication, and the password is passed
    /// exactly as typed, without trimming.
    /// </summary>
    private async Task ConnectSqlAndLoadDatabasesAsync()
    {
        var server = _sqlServer.Text.Trim();
        var winAuth = _winAuth.Checked;
        var user = _sqlUser.Text.Trim();

        if (string.IsNullOrWhiteSpace(server))
            throw new InvalidOperationException("Podaj serwer SQL (np. .\\INSERTGT).");
        if (!winAuth && string.IsNullOrWhiteSpace(user))
            throw new InvalidOperationException("Podaj użytkownika SQL albo włącz uwierzytelnianie Windows.");

        _status.ForeColor = Color.DimGray;
        _status.Text = "Łączenie z serwerem SQL…";
        InstallLog.Info($"SQL test: server={server}, winAuth={winAuth}, user={user}");

        IReadOnlyList<string> dbs;
        try
        {
            // Connection errors are rethrown with the friendly text and the original exception as
            // the inner exception, so the log in GoAsync still has the details.
            await InsertGtDatabaseScanner.TestServerAsync(server, user, _sqlPassword.Text, winAuth);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(FriendlySqlMessage(ex), ex);
        }

        _status.Text = "Szukam baz Subiekta…";
        try
        {
            dbs = await InsertGtDatabaseScanner.ListInsertDatabasesAsync(server, user, _sqlPassword.Text, winAuth);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Połączenie OK, ale nie udało się odczytać listy baz. " + FriendlySqlMessage(ex), ex);
        }

        // The list is rebuilt on every Next from step 0, so going Back and reconnecting to another
        // server replaces the previous entries.
        _database.Items.Clear();
        foreach (var db in dbs)
            _database.Items.Add(db);

        // With no databases found, the method returns normally, so GoAsync still opens step 1 and
        // the user can type a name, prefilled with _preferredDatabase when there is one.
        if (dbs.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_preferredDatabase))
            {
                _database.Items.Add(_preferredDatabase);
                _database.Text = _preferredDatabase;
            }
            _status.ForeColor = Color.DarkOrange;
            _status.Text = "Połączono, ale nie wykryto automatycznie baz Subiekta — wpisz nazwę bazy ręcznie.";
            InstallLog.Warn("Brak wykrytych baz GT — tryb ręczny");
            return;
        }

        // The preferred name is selected when listed. Otherwise it is inserted at the top and
        // selected, so it wins over the first scanned database even when the scan did not report
        // it.
        if (!string.IsNullOrWhiteSpace(_preferredDatabase))
        {
            var idx = _database.FindStringExact(_preferredDatabase);
            if (idx >= 0)
                _database.SelectedIndex = idx;
            else
            {
                _database.Items.Insert(0, _preferredDatabase);
                _database.SelectedIndex = 0;
            }
        }
        else
            _database.SelectedIndex = 0;

        InstallLog.Info($"SQL OK — {dbs.Count} baz: {string.Join(", ", dbs)}");
        _status.ForeColor = Color.DarkGreen;
        _status.Text = $"Połączono — znaleziono {dbs.Count} baz(y).";
    }

    /// <summary>
    /// Verifies the operator login against the chosen database with a fresh SubiektOptions built
    /// from the controls. Nothing is written to _options here; a failed login surfaces as an
    /// exception to GoAsync.
    /// </summary>
    private async Task TestOperatorAsync()
    {
        var db = SelectedDatabaseName();
        if (string.IsNullOrWhiteSpace(db))
            throw new InvalidOperationException("Brak wybranej bazy.");

        var op = _operator.Text.Trim();
        if (string.IsNullOrWhiteSpace(op))
            throw new InvalidOperationException("Podaj operatora Subiekta.");

        _status.ForeColor = Color.DimGray;
        _status.Text = "Sprawdzam logowanie do Subiekta…";
        InstallLog.Info($"Sfera login: baza={db}, operator={op}, winAuth={_winAuth.Checked}");
        await SubiektLoginProbe.TestAsync(new SubiektOptions
        {
            SqlServer = _sqlServer.Text.Trim(),
            Database = db,
            SqlUser = _sqlUser.Text.Trim(),
            SqlPassword = _sqlPassword.Text,
            IntegratedSecurity = _winAuth.Checked,
            Operator = op,
            OperatorPassword = _operatorPassword.Text,
            RunInBackground = true
        });
        InstallLog.Info("Sfera login OK");
        _status.ForeColor = Color.DarkGreen;
        _status.Text = "Operator OK.";
    }

    /// <summary>
    /// Fills the warehouse list after the operator check. Symbols saved in the config, or the
    /// user's current choice when the list was filled before (Back, then Next), are checked again
    /// when they match, ignoring case. Symbols the database no longer has are dropped without
    /// notice, because only listed items can be checked.
    /// </summary>
    private async Task LoadMagazynyAsync()
    {
        // Without a database name, the method leaves the list as it is and returns.
        var db = SelectedDatabaseName();
        if (string.IsNullOrWhiteSpace(db))
            return;

        var list = await MagazynCatalog.ListActiveAsync(new SubiektOptions
        {
            SqlServer = _sqlServer.Text.Trim(),
            Database = db,
            SqlUser = _sqlUser.Text.Trim(),
            SqlPassword = _sqlPassword.Text,
            IntegratedSecurity = _winAuth.Checked
        });

        // A non-empty list means the page was filled before, so the user's current choices are
        // preserved instead of the saved config.
        var filled = _magazyny.Items.Count > 0;
        var magazynZd = filled ? _magazynZd.Text.Trim() : _options.Analiza.MagazynZd;
        var selected = (filled ? SelectedMagazyny() : _options.Analiza.Magazyny)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _magazyny.BeginUpdate();
        _magazyny.Items.Clear();
        _magazynZd.Items.Clear();
        // The empty first entry lets "no ZD warehouse" be selected again after a symbol has been
        // picked.
        _magazynZd.Items.Add("");

        foreach (var m in list)
        {
            var label = string.IsNullOrWhiteSpace(m.Nazwa) ? m.Symbol : $"{m.Symbol} — {m.Nazwa}";
            var idx = _magazyny.Items.Add(label);
            // Comparison ignores case through the HashSet comparer. The Count check skips lookups
            // when nothing is selected, which the label on page 3 treats as all warehouses.
            if (selected.Count > 0 && selected.Contains(m.Symbol))
                _magazyny.SetItemChecked(idx, true);
            _magazynZd.Items.Add(m.Symbol);
        }

        _magazyny.EndUpdate();

        // A saved or typed ZD symbol that is not among the active warehouses is kept as free text
        // instead of being discarded.
        if (!string.IsNullOrWhiteSpace(magazynZd))
        {
            var idx = _magazynZd.FindStringExact(magazynZd);
            if (idx >= 0)
                _magazynZd.SelectedIndex = idx;
            else
                _magazynZd.Text = magazynZd;
        }
    }

    /// <summary>
    /// Validates, writes all settings into _options, reads the company, then either keeps the
    /// existing license or registers a 14-day trial, and finally saves the config and closes with
    /// OK. Any throw along the way leaves the form open on the last page.
    /// </summary>
    private async Task FinishAsync()
    {
        var db = SelectedDatabaseName();
        if (string.IsNullOrWhiteSpace(db))
            throw new InvalidOperationException("Brak bazy.");

        // At least one contact channel is required: e-mail or phone; the name is optional.
        if (string.IsNullOrWhiteSpace(_contactEmail.Text) && string.IsNullOrWhiteSpace(_contactPhone.Text))
            throw new InvalidOperationException("Podaj e-mail lub telefon kontaktowy.");

        _options.Subiekt.SqlServer = _sqlServer.Text.Trim();
        _options.Subiekt.Database = db.Trim();
        _options.Subiekt.SqlUser = _sqlUser.Text.Trim();
        // Password fields are stored untrimmed, while server, user and operator are trimmed.
        _options.Subiekt.SqlPassword = _sqlPassword.Text;
        _options.Subiekt.IntegratedSecurity = _winAuth.Checked;
        _options.Subiekt.Operator = _operator.Text.Trim();
        _options.Subiekt.OperatorPassword = _operatorPassword.Text;
        _options.Subiekt.RunInBackground = true;

        ApplyAnalizaToOptions();
        InstallLog.Info($"Parametry: zapas={_options.Analiza.MiesiaceZapasu} mies., " +
                        $"wyprzedzenie={_options.Analiza.WyprzedzenieMiesiecy}, " +
                        $"sezon={_options.Analiza.UwzglednijSezonowosc}, " +
                        $"magazyny=[{string.Join(",", _options.Analiza.Magazyny)}]");

        // Runs after _options.Subiekt is filled because it reads the company with those connection
        // settings. A blank NIP stops the install.
        var company = await LicenseService.ReadCompanyAsync(_options.Subiekt);
        if (string.IsNullOrWhiteSpace(company.Nip))
            throw new InvalidOperationException("Nie odczytano NIP firmy z Subiekta. Sprawdź dane podmiotu w bazie.");

        InstallLog.Info($"Firma: {company.NazwaFirmy}, NIP={company.Nip}, baza={company.Database}");

        // A license counts as existing when ConfigService says so or when both AllowedNip and
        // AllowedDatabase are set. In that case no trial is requested, and only blank license
        // fields are filled from the company.
        var alreadyLicensed = ConfigService.IsAlreadyConfigured(_options)
            || (!string.IsNullOrWhiteSpace(_options.License.AllowedNip)
                && !string.IsNullOrWhiteSpace(_options.License.AllowedDatabase));

        if (alreadyLicensed)
        {
            _status.Text = "Aktualizacja ustawień (bez nowej licencji)…";
            InstallLog.Info("Pominięto rejestrację trial — licencja już istnieje");
            _options.License.AllowedDatabase = string.IsNullOrWhiteSpace(_options.License.AllowedDatabase)
                ? company.Database
                : _options.License.AllowedDatabase;
            _options.License.AllowedNip = string.IsNullOrWhiteSpace(_options.License.AllowedNip)
                ? company.Nip
                : _options.License.AllowedNip;
        }
        else
        {
            _status.Text = "Rejestracja okresu testowego…";
            var result = await LicenseApiClient.RegisterTrialAsync(new LicenseApiClient.TrialRequest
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

            // A rejected registration throws with the server's message, which GoAsync then shows
            // and logs.
            if (!result.Ok)
                throw new InvalidOperationException(result.Message);

            InstallLog.Info($"Trial OK: {result.Message}; expires={result.Expires:yyyy-MM-dd}");

            _options.License.AllowedDatabase = company.Database;
            _options.License.AllowedNip = company.Nip;
            _options.License.Mode = LicenseMode.Subscription;
            _options.License.PublishExpires = result.Expires;
            // The subscription URL is built from a file name that combines program name, NIP and
            // database.
            _options.License.SubscriptionUrl = LicenseService.BuildPublicUrl(
                _options.License,
                LicenseService.BuildLicenseFileName(_options.License.ProgramName, company.Nip, company.Database));

            MessageBox.Show(this,
                result.Message + "\n\n" +
                $"Firma: {company.NazwaFirmy}\nNIP: {company.Nip}\nBaza: {company.Database}",
                "Instalacja zakończona", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // A typed name wins. A blank name keeps the saved one and falls back to the company name
        // only when both are empty. A blank e-mail or phone keeps the previously saved value.
        if (!string.IsNullOrWhiteSpace(_contactName.Text))
            _options.Contact.Name = _contactName.Text.Trim();
        else if (string.IsNullOrWhiteSpace(_options.Contact.Name))
            _options.Contact.Name = company.NazwaFirmy;

        if (!string.IsNullOrWhiteSpace(_contactEmail.Text))
            _options.Contact.Email = _contactEmail.Text.Trim();

        if (!string.IsNullOrWhiteSpace(_contactPhone.Text))
            _options.Contact.Phone = _contactPhone.Text.Trim();

        ConfigService.Save(_options);
        InstallLog.Info($"Config zapisany: {AppConstants.ConfigPath}");
        InstallLog.Info("=== Kreator zakończony OK ===");
        // The diagnostics tag tells a settings update apart from a first install.
        DiagnosticsPackager.UploadInBackground(_options, alreadyLicensed ? "upgrade-ok" : "install-ok", null);

        if (alreadyLicensed)
        {
            MessageBox.Show(this,
                "Ustawienia zapisane. Istniejąca licencja nie została zmieniona.\n\n" +
                $"Firma: {company.NazwaFirmy}\nNIP: {company.Nip}\nBaza: {company.Database}",
                "Aktualizacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The form is closed only after the config has been saved. The finally block in GoAsync
        // still runs afterwards.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Disables the SQL user and password boxes under Windows authentication without clearing them,
    /// so their contents are still written by FinishAsync.
    /// </summary>
    private void UpdateSqlAuthControls()
    {
        var win = _winAuth.Checked;
        _sqlUser.Enabled = !win;
        _sqlPassword.Enabled = !win;
    }
}
