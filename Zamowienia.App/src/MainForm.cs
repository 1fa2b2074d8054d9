/*
 * Runs the main window of a reorder tool: an analysis step fills a grouped grid of products to
 * order, and a generation step turns the checked rows into one order document per supplier.
 * RunAnalyzeAsync loads items into _items, and RebuildGrid lays them out as a supplier header row
 * followed by product rows, using row Tag to tell the two apart. The checkbox, quantity and filter
 * handlers write back into the same TowarDoZamowienia objects, so _items stays the single source
 * of selection and quantities. RunGenerateAsync reads from _items. A license lock disables the
 * work controls, and SetBusy keeps it applied after each operation.
 */
using Zamowienia.Licensing;

namespace Zamowienia.App;

public sealed class MainForm : Form
{
    private readonly Button _btnAnalyze;
    private readonly Button _btnGenerate;
    private readonly Button _btnSelectAll;
    private readonly Button _btnSelectNone;
    private readonly TextBox _txtFilter;
    private readonly ProgressBar _progressAnalyze;
    private readonly ProgressBar _progressGenerate;
    private readonly Label _lblAnalyze;
    private readonly Label _lblGenerate;
    private readonly Label _lblStatus;
    private readonly StatusStrip _statusStrip;
    private readonly ToolStripStatusLabel _statusSel;
    private readonly ToolStripStatusLabel _statusLic;
    private readonly DataGridView _grid;
    private readonly Font _groupFont;
    private readonly Font _normalFont;
    private readonly Color _groupBack = AppUi.GroupBack;
    private readonly Color _groupFore = AppUi.GroupFore;
    private readonly Color _qtyBack = AppUi.QtyBack;
    /// <summary>
    /// License result shown in the status bar and About box. Null means no license data was
    /// supplied, and the status label then shows a dash.
    /// </summary>
    private readonly LicenseCheckResult? _license;
    /// <summary>
    /// True when the caller asked for a lock or the license reports Expired. Buttons and the filter
    /// stay disabled for the life of the form.
    /// </summary>
    private readonly bool _licenseLocked;

    /// <summary>
    /// Loaded once here, then reloaded from ConfigService before analysis, informator, units
    /// editing and after the admin panel, so changes saved elsewhere take effect without
    /// restarting.
    /// </summary>
    private AppOptions _options = ConfigService.Load();
    /// <summary>
    /// Full analysis result, sorted by supplier symbol then product symbol. Selection and quantity
    /// edits are stored on these objects, including items hidden by the filter.
    /// </summary>
    private List<TowarDoZamowienia> _items = new();
    /// <summary>
    /// Subset currently laid out in the grid. It equals _items when no filter is active, and group
    /// headers and the summary count from it.
    /// </summary>
    private List<TowarDoZamowienia> _visibleItems = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set while the code itself writes cell values, so GridOnCellValueChanged ignores those writes
    /// and does not re-enter group propagation.
    /// </summary>
    private bool _suppressCell;

    public MainForm(LicenseCheckResult? license = null, bool licenseLocked = false)
    {
        _license = license;
        // A license with Expired true locks the form even when the caller passed licenseLocked =
        // false.
        _licenseLocked = licenseLocked || (license is { Expired: true });
        Text = "Zamówienia do dostawców — Subiekt GT";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1100, 700);
        Size = new Size(1280, 820);
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        _normalFont = AppUi.UiFont;
        _groupFont = AppUi.UiFontBold;

        var top = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = AppUi.HeaderBack };
        var brand = AppBranding.CreateHeaderLogoBox(56);

        // Repositions the logo at the right edge and shrinks the filter box and status label so
        // they do not run under it. It is also called from Resize, which can fire before the
        // fields below are assigned, hence the null guard.
        void LayoutHeaderChrome()
        {
            // Keeps at least 12 px from the left edge when the panel is narrower than the logo
            // plus margin.
            brand.Location = new Point(Math.Max(12, top.ClientSize.Width - brand.Width - 16), 8);
            if (_txtFilter == null || _lblStatus == null) return;
            var brandLeft = brand.Left;
            // Example: with the logo at x=1000 and the filter at x=750, this gives 238, so the
            // filter becomes 238 px wide (capped at 240). Below 100 px the width is left
            // unchanged.
            var maxFilterW = brandLeft - _txtFilter.Left - 12;
            if (maxFilterW >= 100)
                _txtFilter.Width = Math.Min(240, maxFilterW);
            // The status label starts at x=600, so its width is bounded by the logo position. For
            // example, a logo at 1000 gives max(200, 392) = 392 px.
            _lblStatus.MaximumSize = new Size(Math.Max(200, brandLeft - 600 - 8), 50);
        }

        top.Resize += (_, _) => LayoutHeaderChrome();

        _btnAnalyze = new Button { Text = "1. Uruchom analizę", Location = new Point(12, 12), Size = new Size(180, 36) };
        AppUi.StyleButton(_btnAnalyze, primary: true);
        // Async lambda handlers run on the UI thread. Exceptions inside RunAnalyzeAsync are caught
        // there, not here.
        _btnAnalyze.Click += async (_, _) => await RunAnalyzeAsync();

        // Generation and selection controls start disabled and are enabled only after an analysis
        // returns at least one item.
        _btnGenerate = new Button { Text = "2. Generuj zaznaczone ZD", Location = new Point(204, 12), Size = new Size(200, 36), Enabled = false };
        AppUi.StyleButton(_btnGenerate, primary: true);
        _btnGenerate.Click += async (_, _) => await RunGenerateAsync();

        _btnSelectAll = new Button { Text = "Zaznacz wszystko", Location = new Point(420, 12), Size = new Size(130, 36), Enabled = false };
        AppUi.StyleButton(_btnSelectAll);
        _btnSelectAll.Click += (_, _) => SetAllSelected(true);

        _btnSelectNone = new Button { Text = "Odznacz wszystko", Location = new Point(558, 12), Size = new Size(130, 36), Enabled = false };
        AppUi.StyleButton(_btnSelectNone);
        _btnSelectNone.Click += (_, _) => SetAllSelected(false);

        var lblFilter = new Label { Text = "Filtr:", AutoSize = true, Location = new Point(708, 22) };
        _txtFilter = new TextBox { Location = new Point(750, 18), Width = 240, Enabled = false };
        AppUi.StyleTextBox(_txtFilter);
        // Each keystroke re-filters and rebuilds the whole grid from _items.
        _txtFilter.TextChanged += (_, _) => ApplyFilter();

        _lblAnalyze = new Label { Text = "Analiza:", AutoSize = true, Location = new Point(12, 58) };
        _progressAnalyze = new ProgressBar { Location = new Point(80, 54), Size = new Size(500, 22) };
        AppUi.StyleProgress(_progressAnalyze);

        _lblGenerate = new Label { Text = "ZD:", AutoSize = true, Location = new Point(12, 88) };
        _progressGenerate = new ProgressBar { Location = new Point(80, 84), Size = new Size(500, 22) };
        AppUi.StyleProgress(_progressGenerate);

        _lblStatus = new Label
        {
            Text = "Gotowy. F1 = pomoc. Ctrl+Shift+A → panel admina (lub ZamowieniaGt.exe --admin).",
            AutoSize = true,
            Location = new Point(600, 58),
            MaximumSize = new Size(640, 50)
        };

        top.Controls.AddRange(new Control[]
        {
            _btnAnalyze, _btnGenerate, _btnSelectAll, _btnSelectNone,
            lblFilter, _txtFilter,
            _lblAnalyze, _progressAnalyze, _lblGenerate, _progressGenerate, _lblStatus, brand
        });

        // The logo is added last and brought to front so it draws over any header control that
        // overlaps it on narrow widths.
        brand.BringToFront();
        // Initial layout pass, now that the filter and status label exist.
        LayoutHeaderChrome();

        _statusStrip = new StatusStrip { SizingGrip = false };
        _statusStrip.BackColor = AppUi.HeaderBack;
        _statusStrip.Padding = new Padding(8, 2, 12, 2);
        _statusStrip.Font = AppUi.UiFont;
        _statusSel = new ToolStripStatusLabel
        {
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Checkbox dostawcy = wszystkie produkty. Ctrl+I informator, Ctrl+M miary/opakowania."
        };
        _statusLic = new ToolStripStatusLabel
        {
            TextAlign = ContentAlignment.MiddleCenter,
            BorderSides = ToolStripStatusLabelBorderSides.Left,
            BorderStyle = Border3DStyle.Etched,
            ForeColor = _licenseLocked ? Color.Firebrick : SystemColors.ControlText,
            Text = _license?.FormatStatusBar() ?? "Licencja: —"
        };
        _statusStrip.Items.AddRange(new ToolStripItem[] { _statusSel, _statusLic });

        // In the locked state the work controls are disabled up front, and a renew button is added
        // next to the logo, at x=700 or further right.
        if (_licenseLocked)
        {
            _lblStatus.Text = "Licencja wygasła — zamówienie/przedłużenie: https://producent.example/licencje/";
            _btnAnalyze.Enabled = false;
            _btnGenerate.Enabled = false;
            _btnSelectAll.Enabled = false;
            _btnSelectNone.Enabled = false;
            _txtFilter.Enabled = false;
            var btnRenew = new Button
            {
                Text = "Przedłuż licencję (WWW)",
                Location = new Point(Math.Max(700, brand.Left - 210), 12),
                Size = new Size(200, 36)
            };
            AppUi.StyleButton(btnRenew, primary: true);
            btnRenew.Click += (_, _) => AppConstants.OpenLicenseOrder(_options, _license);
            top.Controls.Add(btnRenew);
        }

        // The license prompt waits for Shown so the message box is owned by a visible window
        // rather than appearing before the form.
        Shown += (_, _) =>
        {
            if (!_licenseLocked) return;
            var msg = (_license?.Message ?? "Licencja wygasła.\nAnaliza i generowanie zamówień są niedostępne.")
                      + "\n\nOtworzyć stronę zamówienia / przedłużenia?";
            var dr = MessageBox.Show(this, msg, "Licencja wygasła",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (dr == DialogResult.Yes)
                AppConstants.OpenLicenseOrder(_options, _license);
        };

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        AppUi.StyleGrid(_grid);
        // Selection column. TrueValue/FalseValue make the cell hold a plain bool, which the "is
        // true" checks in the handlers rely on.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            HeaderText = "ZD",
            Name = "colWybrany",
            Width = 42,
            FillWeight = 28,
            TrueValue = true,
            FalseValue = false
        });
        _grid.Columns.Add(TextCol("colSymbol", "Symbol", 100, 70));
        _grid.Columns.Add(TextCol("colNazwa", "Nazwa / dostawca", 240, 180));
        _grid.Columns.Add(NumCol("colStan", "Dostępne", 70, 42));
        _grid.Columns.Add(NumCol("colMin", "Min", 50, 32));
        _grid.Columns.Add(NumCol("colSrednia", "Śr.mies.", 70, 42));
        _grid.Columns.Add(NumCol("colCel", "Cel", 60, 38));
        _grid.Columns.Add(NumCol("colSezon", "Sezon", 60, 38));
        _grid.Columns.Add(NumCol("colPct", "%", 45, 28));
        _grid.Columns.Add(NumCol("colZk", "ZK", 55, 34));
        _grid.Columns.Add(NumCol("colZd", "ZD w dr.", 65, 40));
        // Editable quantity column. The bold font and QtyBack colour mark it as the one field the
        // user types into on product rows.
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Zamów",
            Name = "colIlosc",
            Width = 80,
            FillWeight = 55,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Format = "0",
                Alignment = DataGridViewContentAlignment.MiddleRight,
                BackColor = _qtyBack,
                Font = AppUi.UiFontBold
            }
        });
        _grid.Columns.Add(TextCol("colOpak", "Opak.", 80, 50));

        _grid.CellContentClick += GridOnCellContentClick;
        // Commits a checkbox click immediately, so CellValueChanged fires on the click rather than
        // only when the cell loses focus.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += GridOnCellValueChanged;
        _grid.CellBeginEdit += GridOnCellBeginEdit;
        _grid.CellEndEdit += GridOnCellEndEdit;
        // Suppresses the grid's default error dialog for values that fail to convert. The quantity
        // is re-parsed in GridOnCellEndEdit anyway.
        _grid.DataError += (_, e) => { e.ThrowException = false; };
        _grid.CellFormatting += GridOnCellFormatting;
        _grid.CellMouseDown += GridOnCellMouseDown;
        _grid.ContextMenuStrip = null; // skróty: Ctrl+I / Ctrl+M

        // The Fill grid is added first so the Top panel, status strip and menu claim their edges
        // and the grid takes the remaining space.
        Controls.Add(_grid);
        Controls.Add(top);
        Controls.Add(_statusStrip);
        var menu = BuildMenu();
        Controls.Add(menu);
        // Lets the form see shortcuts before the focused grid or textbox handles them.
        KeyPreview = true;
        KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.F1)
            {
                e.Handled = true;
                ShowHelp(HelpModule.Aplikacja);
                return;
            }
            if (e.Control && e.Shift && e.KeyCode == Keys.A)
            {
                e.Handled = true;
                OpenAdmin();
                return;
            }
            if (e.Control && e.KeyCode == Keys.I)
            {
                e.Handled = true;
                // SuppressKeyPress prevents the grid from also acting on the keystroke while the
                // informator loads.
                e.SuppressKeyPress = true;
                await OpenInformatorAsync();
                return;
            }
            if (e.Control && e.KeyCode == Keys.M)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                await OpenProductUnitsAsync();
            }
        };
    }

    /// <summary>
    /// Builds the single Help menu. Every item opens a dialog or the browser, and none of them
    /// depend on the license lock.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip();
        menu.BackColor = AppUi.HeaderBack;
        menu.Font = AppUi.UiFont;
        var miPomoc = new ToolStripMenuItem("&Pomoc");
        var miApp = new ToolStripMenuItem("Pomoc &aplikacji\tF1");
        miApp.Click += (_, _) => ShowHelp(HelpModule.Aplikacja);
        var miZaplecze = new ToolStripMenuItem("Pomoc &zaplecza");
        miZaplecze.Click += (_, _) => ShowHelp(HelpModule.Zaplecze);
        var miOProg = new ToolStripMenuItem("&O programie…");
        miOProg.Click += (_, _) =>
        {
            using var f = new AboutForm(_license);
            f.ShowDialog(this);
        };
        var miSite = new ToolStripMenuItem("producent.example");
        // Opens the site through the shell's default browser. Any launch failure is swallowed, so
        // the menu click has no visible effect in that case.
        miSite.Click += (_, _) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://producent.example/",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        };
        var miLic = new ToolStripMenuItem("Zamów / &przedłuż licencję…");
        miLic.Click += (_, _) => AppConstants.OpenLicenseOrder(_options, _license);
        miPomoc.DropDownItems.AddRange(new ToolStripItem[]
        {
            miApp, miZaplecze, new ToolStripSeparator(), miLic, miOProg, miSite
        });
        menu.Items.Add(miPomoc);
        // Registering the strip as MainMenuStrip lets Alt plus the underlined letters reach the
        // menu.
        MainMenuStrip = menu;
        return menu;
    }

    private void ShowHelp(HelpModule module = HelpModule.Aplikacja)
    {
        using var frm = new HelpForm(module);
        frm.ShowDialog(this);
    }

    /// <summary>
    /// Read-only text column. FillWeight only matters if the grid styling switches to fill sizing.
    /// </summary>
    private static DataGridViewTextBoxColumn TextCol(string name, string header, int width, float fill) => new()
    {
        Name = name,
        HeaderText = header,
        Width = width,
        FillWeight = fill,
        ReadOnly = true
    };

    /// <summary>
    /// Same as TextCol but right-aligned. Number formatting is applied per cell in
    /// GridOnCellFormatting.
    /// </summary>
    private static DataGridViewTextBoxColumn NumCol(string name, string header, int width, float fill) => new()
    {
        Name = name,
        HeaderText = header,
        Width = width,
        FillWeight = fill,
        ReadOnly = true,
        DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
    };

    /// <summary>
    /// Opens the admin panel only after a successful login dialog. Options are reloaded before it
    /// opens so it edits the current file, and again afterwards so this form uses what was saved.
    /// </summary>
    private void OpenAdmin()
    {
        using var login = new AdminLoginForm();
        if (login.ShowDialog(this) != DialogResult.OK)
            return;

        _options = ConfigService.Load();
        using var frm = new AdminForm(_options, AdminScope.All);
        frm.ShowDialog(this);
        _options = ConfigService.Load();
    }

    /// <summary>
    /// Guard for the two work operations. It shows the license message and returns false when
    /// locked, so a stray click or shortcut cannot run analysis or generation.
    /// </summary>
    private bool EnsureLicenseAllowsWork()
    {
        if (!_licenseLocked) return true;
        MessageBox.Show(this,
            _license?.Message
            ?? "Licencja wygasła.\nPrzedłuż na: https://producent.example/licencje/",
            "Licencja wygasła", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Validates configuration, runs the stock analysis with progress and cancellation, then
    /// replaces _items and rebuilds the grid. SetBusy in finally restores the controls whether the
    /// run succeeds, is cancelled or fails.
    /// </summary>
    private async Task RunAnalyzeAsync()
    {
        if (!EnsureLicenseAllowsWork()) return;
        _options = ConfigService.Load();
        // Either a database name or a full connection string is enough. Only when both are blank
        // is the user sent to the admin panel.
        if (string.IsNullOrWhiteSpace(_options.Subiekt.Database)
            && string.IsNullOrWhiteSpace(_options.Subiekt.ConnectionString))
        {
            MessageBox.Show(this,
                "Brak konfiguracji bazy.\nUruchom: ZamowieniaGt.exe --admin  (lub Ctrl+Shift+A).",
                "Konfiguracja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SetBusy(true);
        _progressAnalyze.Value = 0;
        _progressGenerate.Value = 0;
        _lblStatus.Text = "Trwa analiza…";
        _cts = new CancellationTokenSource();

        // Progress<T> posts reports back to the UI thread, so the bar and label can be updated
        // directly. Maximum is set before Value to keep Value in range. A Total of 0 gives Maximum
        // 1, and a Current above Total is clamped.
        var progress = new Progress<ProgressReport>(r =>
        {
            _progressAnalyze.Maximum = Math.Max(1, r.Total);
            _progressAnalyze.Value = Math.Min(r.Current, _progressAnalyze.Maximum);
            _lblStatus.Text = r.Message;
        });

        try
        {
            var service = new StockAnalysisService(_options.Subiekt, _options.Analiza);
            var result = await service.FindItemsToOrderAsync(progress, _cts.Token);
            // Sorting here fixes the order of the trial limit later, which takes the first items
            // per supplier in this order.
            _items = result.Items.OrderBy(i => i.DostawcaSymbol).ThenBy(i => i.Symbol).ToList();
            // Clears any old filter so the new results are shown in full.
            _txtFilter.Text = "";
            RebuildGrid(_items);
            var enabled = !_licenseLocked && _items.Count > 0;
            _btnGenerate.Enabled = enabled;
            _btnSelectAll.Enabled = enabled;
            _btnSelectNone.Enabled = enabled;
            _txtFilter.Enabled = enabled;

            if (_items.Count == 0)
            {
                _lblStatus.Text = "Brak pozycji spełniających warunki.";
                MessageBox.Show(this, "Analiza nie zwróciła pozycji do zamówienia.",
                    "Analiza", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // Items with no supplier or a non-positive id are not counted as suppliers here,
                // matching the rule used by generation.
                var suppliers = _items.Where(i => i.DostawcaId is > 0).Select(i => i.DostawcaId).Distinct().Count();
                _lblStatus.Text = $"Analiza OK — {suppliers} dostawców → {_items.Count} produktów. " +
                    $"Na stanie ok. {_options.Analiza.FormatNaStanieOpis()}; " +
                    $"popyt: {_options.Analiza.FormatHoryzontOpis()}.";
            }

            RefreshSummary();
        }
        catch (OperationCanceledException)
        {
            _lblStatus.Text = "Anulowano.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd analizy", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblStatus.Text = "Błąd analizy.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Collects checked items with a quantity and a supplier, applies the trial limit, asks for
    /// confirmation, then creates the documents through a session that is disposed when the try
    /// block ends.
    /// </summary>
    private async Task RunGenerateAsync()
    {
        if (!EnsureLicenseAllowsWork()) return;

        // Ending an open edit first runs GridOnCellEndEdit, so a quantity still being typed is
        // stored on the item before selection is read.
        if (_grid.IsCurrentCellInEditMode)
            _grid.EndEdit();

        // Reads _items, not the visible rows, so checked items hidden by the filter are still
        // ordered. Rows with zero quantity or without a positive supplier id are silently left
        // out.
        var selected = _items
            .Where(i => i.Wybrany && i.IloscSugerowana > 0 && i.DostawcaId is > 0)
            .ToList();

        if (selected.Count == 0)
        {
            MessageBox.Show(this, "Brak zaznaczonych pozycji do zamówienia.",
                "ZD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Licencja testowa: max 3 produkty na dostawcę
        if (_license?.Mode == LicenseMode.Trial)
        {
            const int maxTrial = 3;
            var beforeCount = selected.Count;
            // Keeps the first three items of each supplier in sorted order. For example, 5 checked
            // for supplier A and 2 for B become 3 + 2 = 5 out of 7, and the user is asked before
            // continuing.
            selected = selected
                .GroupBy(i => i.DostawcaId)
                .SelectMany(g => g.Take(maxTrial))
                .ToList();
            if (selected.Count < beforeCount)
            {
                var r = MessageBox.Show(this,
                    $"Licencja testowa: max {maxTrial} produkty na jedno ZD (dostawcę).\n" +
                    $"Z {beforeCount} zaznaczonych wejdzie {selected.Count}.\n\nKontynuować?",
                    "Limit trial", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
            }
        }
        // One document per distinct supplier id is what the confirmation promises.
        var dostawcy = selected.GroupBy(i => i.DostawcaId).Count();
        var confirm = MessageBox.Show(this,
            $"Utworzyć {dostawcy} dokumentów ZD (po jednym na dostawcę)\n" +
            $"dla {selected.Count} produktów przez Sferę?",
            "Potwierdzenie", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes) return;

        SetBusy(true);
        _progressGenerate.Value = 0;
        _lblStatus.Text = "Generowanie ZD…";
        _cts = new CancellationTokenSource();

        var progress = new Progress<ProgressReport>(r =>
        {
            _progressGenerate.Maximum = Math.Max(1, r.Total);
            _progressGenerate.Value = Math.Min(r.Current, _progressGenerate.Maximum);
            _lblStatus.Text = r.Message;
        });

        try
        {
            using var session = new SubiektSferaSession(_options.Subiekt);
            var generator = new ZdCreatorService(session, _options.Analiza, _options.Subiekt);
            // The result list drives the summary. An empty list is reported as no document created
            // rather than as an error.
            var created = await generator.CreateOrdersAsync(selected, progress, _cts.Token);
            var summary = created.Count == 0
                ? "Nie utworzono żadnego ZD."
                : "Utworzono (dostawca → ZD):\n" + string.Join("\n",
                    created.Select(z => $"• {z.DostawcaSymbol} → {z.NumerPelny} ({z.LiczbaPozycji} poz.)"));

            MessageBox.Show(this, summary, "ZD", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _lblStatus.Text = $"Wygenerowano {created.Count} ZD.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd Sfery", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblStatus.Text = "Błąd generowania.";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Right-click moves the current row to the clicked row and, for product rows only, shows a
    /// popup offering the two shortcuts. The column index is clamped to 0 because a click on the
    /// row header reports -1.
    /// </summary>
    private void GridOnCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
        _grid.ClearSelection();
        _grid.Rows[e.RowIndex].Selected = true;
        _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)];
        // Header rows carry a SupplierGroupTag, so no popup appears for them.
        if (GetSelectedProduct() is null) return;

        var rect = _grid.GetCellDisplayRectangle(Math.Max(0, e.ColumnIndex), e.RowIndex, cutOverflow: true);
        var screen = _grid.PointToScreen(new Point(rect.Left + e.X, rect.Top + e.Y));
        var popup = new ShortcutPopup();
        // The popup actions discard the task. Their errors are still handled inside the called
        // methods.
        popup.AddItem("Ctrl+I", "Informator sprzedaży", () => _ = OpenInformatorAsync());
        popup.AddItem("Ctrl+M", "Edycja miar / opakowań", () => _ = OpenProductUnitsAsync());
        popup.ShowAt(this, screen);
    }

    /// <summary>
    /// Returns the product behind the current row, falling back to the first selected row. Supplier
    /// header rows and an empty grid yield null.
    /// </summary>
    private TowarDoZamowienia? GetSelectedProduct()
    {
        if (_grid.CurrentRow?.Tag is TowarDoZamowienia item)
            return item;
        if (_grid.SelectedRows.Count > 0 && _grid.SelectedRows[0].Tag is TowarDoZamowienia selectedItem)
            return selectedItem;
        return null;
    }

    /// <summary>
    /// Loads sales history for the selected product with fresh options and shows it modally. The
    /// wait cursor is reset in finally even if loading fails.
    /// </summary>
    private async Task OpenInformatorAsync()
    {
        var item = GetSelectedProduct();
        if (item is null)
        {
            MessageBox.Show(this, "Zaznacz produkt (nie wiersz dostawcy).",
                "Informator", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            UseWaitCursor = true;
            _options = ConfigService.Load();
            var data = await ProductSalesInformator.LoadAsync(
                _options.Subiekt, _options.Analiza,
                item.TwId, item.Symbol, item.Nazwa);
            using var frm = new SalesInformatorForm(data, item.HoryzontOpis);
            frm.ShowDialog(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Informator — błąd",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Loads the product's units model and opens the editor. Only an OK result is reported as saved
    /// in the status label.
    /// </summary>
    private async Task OpenProductUnitsAsync()
    {
        var item = GetSelectedProduct();
        if (item is null)
        {
            MessageBox.Show(this, "Zaznacz produkt (nie wiersz dostawcy).",
                "Miary", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            UseWaitCursor = true;
            _options = ConfigService.Load();
            var model = await ProductUnitsService.LoadAsync(_options.Subiekt, item.TwId);
            using var frm = new ProductUnitsForm(_options.Subiekt, model);
            if (frm.ShowDialog(this) == DialogResult.OK)
                _lblStatus.Text = $"Zapisano miary (Sfera): {item.Symbol}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Miary — błąd",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblStatus.Text = "Błąd edycji miar.";
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Filters _items by a case-insensitive substring of product or supplier symbol or name.
    /// Whitespace-only input counts as no filter and restores the full list.
    /// </summary>
    private void ApplyFilter()
    {
        var q = (_txtFilter.Text ?? "").Trim();
        if (string.IsNullOrEmpty(q))
        {
            RebuildGrid(_items);
            RefreshSummary();
            return;
        }

        var filtered = _items.Where(i =>
            Contains(i.Symbol, q) ||
            Contains(i.Nazwa, q) ||
            Contains(i.DostawcaSymbol, q) ||
            Contains(i.DostawcaNazwa, q)).ToList();
        RebuildGrid(filtered);
        RefreshSummary();
    }

    /// <summary>
    /// Null or empty fields never match, so an item without a supplier name can only be found by
    /// its other fields.
    /// </summary>
    private static bool Contains(string? hay, string needle) =>
        !string.IsNullOrEmpty(hay) && hay.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tag for supplier header rows. It holds the supplier id used to find its products and the
    /// display title reused when the header text is refreshed.
    /// </summary>
    private sealed record SupplierGroupTag(int? DostawcaId, string Title);

    /// <summary>
    /// Rebuilds every row: one bold header per supplier group, then its products sorted by symbol.
    /// _suppressCell stays set throughout so the value writes do not trigger selection handling.
    /// </summary>
    private void RebuildGrid(IReadOnlyList<TowarDoZamowienia> source)
    {
        _visibleItems = source.ToList();
        _suppressCell = true;
        _grid.SuspendLayout();
        _grid.Rows.Clear();

        // Proste grupowanie wg dostawcy — produkty pod dostawcą (pod kontrahentem)
        var groups = _visibleItems
            .GroupBy(i => new { i.DostawcaId, Symbol = i.DostawcaSymbol ?? "(brak dostawcy)", Nazwa = i.DostawcaNazwa ?? "" })
            .OrderBy(g => g.Key.Symbol);

        foreach (var g in groups)
        {
            var products = g.OrderBy(x => x.Symbol).ToList();
            // The name is appended only when it adds something. For example, symbol "ABC" with
            // name "ABC" shows just "ABC".
            var title = string.IsNullOrWhiteSpace(g.Key.Nazwa) || g.Key.Nazwa == g.Key.Symbol
                ? g.Key.Symbol
                : $"{g.Key.Symbol} — {g.Key.Nazwa}";
            var cnt = products.Count(x => x.Wybrany);
            var sum = products.Where(x => x.Wybrany).Sum(x => x.IloscSugerowana);
            // The header checkbox is checked only when every product in the group is checked, and
            // never for an empty group.
            var allSel = products.Count > 0 && products.All(x => x.Wybrany);

            var hi = _grid.Rows.Add();
            var head = _grid.Rows[hi];
            head.Tag = new SupplierGroupTag(g.Key.DostawcaId, title);
            head.DefaultCellStyle.BackColor = _groupBack;
            head.DefaultCellStyle.ForeColor = _groupFore;
            head.DefaultCellStyle.Font = _groupFont;
            head.DefaultCellStyle.SelectionBackColor = Color.FromArgb(210, 222, 236);
            head.DefaultCellStyle.SelectionForeColor = _groupFore;
            head.Cells["colWybrany"].Value = allSel;
            head.Cells["colSymbol"].Value = "▶";
            // Example header text: 2 of 5 products checked with quantities 4 and 6 gives "(2/5
            // zazn., zamów 10)".
            head.Cells["colNazwa"].Value = $"{title}   ({cnt}/{products.Count} zazn., zamów {sum:0})";
            head.Cells["colStan"].Value = null;
            head.Cells["colSezon"].Value = null;
            head.Cells["colPct"].Value = null;
            head.Cells["colZd"].Value = null;
            head.Cells["colIlosc"].Value = sum;
            // The header shows the group sum but cannot be edited. GridOnCellBeginEdit also
            // cancels edits there.
            head.Cells["colIlosc"].ReadOnly = true;
            head.Cells["colIlosc"].Style.BackColor = _groupBack;
            head.Cells["colOpak"].Value = "";

            foreach (var item in products)
            {
                var r = _grid.Rows.Add();
                var row = _grid.Rows[r];
                row.Tag = item;
                FillProductRow(row, item);
            }
        }

        _grid.ResumeLayout();
        _suppressCell = false;
    }

    /// <summary>
    /// Writes one product's values into its row. The leading spaces indent the symbol under its
    /// supplier header, and the quantity cell is re-enabled for editing.
    /// </summary>
    private void FillProductRow(DataGridViewRow row, TowarDoZamowienia item)
    {
        row.Cells["colWybrany"].Value = item.Wybrany;
        row.Cells["colSymbol"].Value = "    " + item.Symbol;
        row.Cells["colNazwa"].Value = item.Nazwa;
        row.Cells["colStan"].Value = item.StanUzywany;
        row.Cells["colMin"].Value = item.StanMin;
        row.Cells["colSrednia"].Value = item.SredniaMiesieczna;
        row.Cells["colCel"].Value = item.CelZapasu;
        row.Cells["colSezon"].Value = item.SprzedazWHoryzoncie;
        row.Cells["colPct"].Value = item.UdzialHoryzontuProcent;
        row.Cells["colZk"].Value = item.IloscZkOtwarte;
        row.Cells["colZd"].Value = item.IloscNaOtwartychZd;
        row.Cells["colIlosc"].Value = item.IloscSugerowana;
        row.Cells["colIlosc"].ReadOnly = false;
        row.Cells["colIlosc"].Style.BackColor = _qtyBack;
        // Shows purchase unit × pack size when a pack holds more than one unit. For example, unit
        // "op" with size 12 gives "op×12", otherwise the base unit is shown.
        row.Cells["colOpak"].Value = item.PrzelicznikOpakowania > 1
            ? $"{item.JednZakupu}×{item.PrzelicznikOpakowania:0}"
            : item.JednPodstawowa;
    }

    /// <summary>
    /// Formats decimals on product rows only. Quantities are whole numbers, other quantity columns
    /// show up to two decimals, and the percentage shows one. Header rows keep their raw values.
    /// </summary>
    private void GridOnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0) return;
        if (_grid.Rows[e.RowIndex].Tag is not TowarDoZamowienia) return;

        var col = _grid.Columns[e.ColumnIndex].Name;
        if (col is "colStan" or "colMin" or "colCel" or "colSrednia" or "colSezon"
            or "colIlosc" or "colZk" or "colZd" && e.Value is decimal dec)
        {
            e.Value = dec.ToString(col == "colIlosc" ? "0" : "0.##");
            e.FormattingApplied = true;
        }
        else if (col == "colPct" && e.Value is decimal pct)
        {
            e.Value = pct.ToString("0.#");
            e.FormattingApplied = true;
        }
    }

    /// <summary>
    /// Only the checkbox may be edited on header rows. On product rows the checkbox and the
    /// quantity may be edited, and every other column is refused.
    /// </summary>
    private void GridOnCellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        if (e.RowIndex < 0) return;
        var row = _grid.Rows[e.RowIndex];
        var col = _grid.Columns[e.ColumnIndex].Name;
        if (row.Tag is SupplierGroupTag)
        {
            if (col != "colWybrany")
                e.Cancel = true;
            return;
        }

        if (col != "colIlosc" && col != "colWybrany")
            e.Cancel = true;
    }

    /// <summary>
    /// Commits a checkbox click right away, together with the dirty-state handler, so the value
    /// change is processed immediately.
    /// </summary>
    private void GridOnCellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "colWybrany") return;
        _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
    }

    /// <summary>
    /// Handles checkbox changes. On a header row it copies the new state to every product row of
    /// that supplier. On a product row it updates the item. In both cases the header totals and
    /// status bar are then recomputed.
    /// </summary>
    private void GridOnCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        if (_suppressCell || e.RowIndex < 0) return;
        if (_grid.Columns[e.ColumnIndex].Name != "colWybrany") return;

        var row = _grid.Rows[e.RowIndex];
        var on = row.Cells["colWybrany"].Value is true;

        if (row.Tag is SupplierGroupTag tag)
        {
            // Suppression keeps the product-row writes below from re-entering this handler once
            // per row.
            _suppressCell = true;
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.Tag is TowarDoZamowienia x && SameSupplier(x.DostawcaId, tag.DostawcaId))
                {
                    x.Wybrany = on;
                    r.Cells["colWybrany"].Value = on;
                }
            }

            _suppressCell = false;
            RefreshGroupHeaders();
            RefreshSummary();
            return;
        }

        if (row.Tag is TowarDoZamowienia item)
        {
            item.Wybrany = on;
            RefreshGroupHeaders();
            RefreshSummary();
        }
    }

    /// <summary>
    /// Normalises a typed quantity: unparsable or negative input becomes 0, then it is rounded by
    /// the configured rule, and the result is written to both the item and the cell.
    /// </summary>
    private void GridOnCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "colIlosc") return;
        if (_grid.Rows[e.RowIndex].Tag is not TowarDoZamowienia item) return;

        // Parsing uses the current culture, so the decimal separator follows the system settings.
        if (!decimal.TryParse(Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value), out var qty)
            || qty < 0m)
            qty = 0m;

        // Pack rounding takes precedence when enabled and the pack holds more than one unit.
        // Otherwise the whole-unit option rounds up, for example 2.3 to 3.
        if (_options.Analiza.ZaokraglajDoOpakowania && item.PrzelicznikOpakowania > 1m)
            qty = StockAnalysisService.RoundUpToPack(qty, item.PrzelicznikOpakowania);
        else if (_options.Analiza.ZaokraglajDoPelnychIlosci)
            qty = Math.Ceiling(qty);

        _suppressCell = true;
        item.IloscSugerowana = qty;
        _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = qty;
        _suppressCell = false;
        RefreshGroupHeaders();
        RefreshSummary();
    }

    /// <summary>
    /// Recomputes each header's checkbox, count and sum from _visibleItems, so hidden products of a
    /// supplier are not included while a filter is active.
    /// </summary>
    private void RefreshGroupHeaders()
    {
        _suppressCell = true;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            var tag = row.Tag as SupplierGroupTag;
            if (tag is null)
                continue;
            var products = _visibleItems.Where(i => SameSupplier(i.DostawcaId, tag.DostawcaId)).ToList();
            var cnt = products.Count(x => x.Wybrany);
            var sum = products.Where(x => x.Wybrany).Sum(x => x.IloscSugerowana);
            var all = products.Count > 0 && products.All(x => x.Wybrany);
            row.Cells["colWybrany"].Value = all;
            row.Cells["colNazwa"].Value =
                $"{tag.Title}   ({cnt}/{products.Count} zazn., zamów {sum:0})";
            row.Cells["colIlosc"].Value = sum;
        }

        _suppressCell = false;
    }

    /// <summary>
    /// Treats a null supplier id as 0, so items without a supplier match a header whose id is null
    /// or 0.
    /// </summary>
    private static bool SameSupplier(int? a, int? b) =>
        (a ?? 0) == (b ?? 0);

    /// <summary>
    /// Sets the flag on all items, hidden ones included. The rebuild keeps the current filter, and
    /// it only uses the full list when nothing is filtered out.
    /// </summary>
    private void SetAllSelected(bool value)
    {
        foreach (var item in _items)
            item.Wybrany = value;

        RebuildGrid(_visibleItems.Count == _items.Count ? _items : _visibleItems);
        RefreshSummary();
    }

    /// <summary>
    /// Status-bar totals. Selected counts come from all items with a positive quantity, and visible
    /// counts come from the grid subset. Unlike generation, a missing supplier id still counts as
    /// one supplier here.
    /// </summary>
    private void RefreshSummary()
    {
        var selected = _items.Where(i => i.Wybrany && i.IloscSugerowana > 0).ToList();
        var suppliers = selected.Select(i => i.DostawcaId).Distinct().Count();
        var visibleSuppliers = _visibleItems.Select(i => i.DostawcaId).Distinct().Count();
        _statusSel.Text = $"Widoczne: {_visibleItems.Count}/{_items.Count} poz. w {visibleSuppliers} dostawcach  |  " +
                          $"do ZD: {selected.Count} poz. u {suppliers} dostawców  |  " +
                          $"suma szt.: {selected.Sum(i => i.IloscSugerowana):0}";
        if (_license != null)
            _statusLic.Text = _license.FormatStatusBar();
    }

    /// <summary>
    /// Toggles controls around a long operation. When the license is locked, the work controls stay
    /// off in both states and only the grid and cursor change.
    /// </summary>
    private void SetBusy(bool busy)
    {
        if (_licenseLocked)
        {
            _btnAnalyze.Enabled = false;
            _btnGenerate.Enabled = false;
            _btnSelectAll.Enabled = false;
            _btnSelectNone.Enabled = false;
            _txtFilter.Enabled = false;
            _grid.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            return;
        }

        _btnAnalyze.Enabled = !busy;
        // The selection and generation controls come back only when idle and there is data. After
        // an analysis with no results they stay disabled.
        var hasData = !busy && _items.Count > 0;
        _btnGenerate.Enabled = hasData;
        _btnSelectAll.Enabled = hasData;
        _btnSelectNone.Enabled = hasData;
        _txtFilter.Enabled = hasData;
        _grid.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
    }
}
