namespace Zamowienia.App;

/// <summary>Edycja miar towaru: dodatkowe jednostki (opakowania) oraz jednostka zakupu i sprzedaży; zapis przez Sferę.</summary>
public sealed class ProductUnitsForm : Form
{
    private readonly SubiektOptions _subiekt;
    private readonly ProductUnitsEditModel _model;
    private readonly string _podst;
    // Working copies of the extra units; written into the model only on Save. A deleted row stays
    // here with Deleted set so the service removes it from Sfera.
    private readonly List<ProductUnitRow> _rows;
    private readonly DataGridView _grid;
    private readonly TextBox _symbol;
    private readonly NumericUpDown _factor;
    private readonly ComboBox _zakup;
    private readonly ComboBox _sprzedaz;
    private readonly Button _save;

    public ProductUnitsForm(SubiektOptions subiekt, ProductUnitsEditModel model)
    {
        _subiekt = subiekt;
        _model = model;
        _podst = (model.JednPodstawowa ?? "").Trim();
        _rows = model.Units.Where(u => !u.IsPodstawowa)
            .Select(u => new ProductUnitRow { Symbol = u.Symbol, OriginalSymbol = u.OriginalSymbol, Przelicznik = u.Przelicznik, Deleted = u.Deleted })
            .ToList();

        Text = $"Miary / opakowania — {model.Symbol}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 476);
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        var title = new Label
        {
            Text = $"{model.Symbol} — {model.Nazwa}",
            Font = AppUi.UiFontBold,
            AutoEllipsis = true,
            Size = new Size(436, 22),
            Location = new Point(12, 12)
        };
        var lblPodst = new Label { Text = $"Jednostka podstawowa:  {_podst}", AutoSize = true, Location = new Point(12, 44) };
        var lblExtra = new Label { Text = "Jednostki dodatkowe (opakowania):", AutoSize = true, Location = new Point(12, 72) };

        _grid = new DataGridView
        {
            Location = new Point(12, 94),
            Size = new Size(436, 150),
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };
        AppUi.StyleGrid(_grid);
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Symbol", FillWeight = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = $"Przelicznik (ile {_podst})",
            FillWeight = 50,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
        });

        var lblSym = new Label { Text = "Symbol:", AutoSize = true, Location = new Point(12, 260) };
        _symbol = new TextBox { Location = new Point(80, 256), Width = 100 };
        AppUi.StyleTextBox(_symbol);
        var lblFactor = new Label { Text = "Przelicznik:", AutoSize = true, Location = new Point(200, 260) };
        _factor = new NumericUpDown { Location = new Point(290, 256), Width = 100, Minimum = 0, Maximum = 1000000, DecimalPlaces = 3 };
        AppUi.StyleNumeric(_factor);
        _grid.SelectionChanged += (_, _) => ShowSelected();

        var lblZak = new Label { Text = "Jednostka zakupu:", AutoSize = true, Location = new Point(12, 352) };
        _zakup = MakeCombo(348);
        var lblSpr = new Label { Text = "Jednostka sprzedaży:", AutoSize = true, Location = new Point(12, 388) };
        _sprzedaz = MakeCombo(384);

        var add = MakeButton("Dodaj", 12, 292);
        add.Click += (_, _) =>
        {
            var sym = _symbol.Text.Trim();
            if (sym.Length == 0) { _symbol.Focus(); return; }
            var row = new ProductUnitRow { Symbol = sym, Przelicznik = _factor.Value };
            _rows.Add(row);
            RefreshUnits(row);
        };
        var edit = MakeButton("Zmień", 108, 292);
        edit.Click += (_, _) =>
        {
            var sym = _symbol.Text.Trim();
            if (Selected() is not { } row || sym.Length == 0) return;
            var wasZakup = _zakup.Text == row.Symbol;
            var wasSprzedaz = _sprzedaz.Text == row.Symbol;
            row.Symbol = sym;
            row.Przelicznik = _factor.Value;
            RefreshUnits(row);
            // A renamed unit keeps its purchase / sales role.
            if (wasZakup) _zakup.SelectedItem = sym;
            if (wasSprzedaz) _sprzedaz.SelectedItem = sym;
        };
        var del = MakeButton("Usuń", 204, 292);
        del.Click += (_, _) =>
        {
            if (Selected() is not { } row) return;
            row.Deleted = true;
            RefreshUnits(null);
        };

        _save = new Button { Text = "Zapisz", Width = 90, Height = 32, Location = new Point(262, 432) };
        AppUi.StyleButton(_save, primary: true);
        _save.Click += async (_, _) => await SaveAsync();
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 32, Location = new Point(358, 432) };
        AppUi.StyleButton(cancel);
        CancelButton = cancel;

        Controls.AddRange(new Control[]
        {
            title, lblPodst, lblExtra, _grid, lblSym, _symbol, lblFactor, _factor, add, edit, del,
            lblZak, _zakup, lblSpr, _sprzedaz, _save, cancel
        });

        RefreshUnits(null);
        Choose(_zakup, model.JednZakupu);
        Choose(_sprzedaz, model.JednSprzedazy);
    }

    private Button MakeButton(string text, int x, int y)
    {
        var b = new Button { Text = text, Width = 88, Height = 28, Location = new Point(x, y) };
        AppUi.StyleButton(b);
        return b;
    }

    private ComboBox MakeCombo(int y)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(170, y), Width = 140 };
        AppUi.StyleCombo(c);
        return c;
    }

    private ProductUnitRow? Selected() =>
        _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as ProductUnitRow : null;

    private void ShowSelected()
    {
        if (Selected() is not { } row) return;
        _symbol.Text = row.Symbol;
        _factor.Value = Math.Min(_factor.Maximum, Math.Max(_factor.Minimum, row.Przelicznik));
    }

    /// <summary>Refills the grid with the non-deleted units and the two unit lists, keeping each chosen unit while it exists.</summary>
    private void RefreshUnits(ProductUnitRow? select)
    {
        _grid.Rows.Clear();
        foreach (var u in _rows.Where(u => !u.Deleted))
        {
            var i = _grid.Rows.Add(u.Symbol, u.Przelicznik.ToString("0.###"));
            _grid.Rows[i].Tag = u;
            if (u == select)
                _grid.CurrentCell = _grid.Rows[i].Cells[0];
        }
        // Rows.Add selects the first row before its Tag is set, so the fields are filled here.
        ShowSelected();

        var units = new[] { _podst }.Concat(_rows.Where(u => !u.Deleted).Select(u => u.Symbol)).ToArray();
        foreach (var combo in new[] { _zakup, _sprzedaz })
        {
            var current = combo.SelectedItem as string;
            combo.Items.Clear();
            combo.Items.AddRange(units);
            Choose(combo, current);
        }
    }

    /// <summary>Selects the unit by symbol (any letter case); an empty or missing one falls back to the base unit.</summary>
    private void Choose(ComboBox combo, string? unit)
    {
        var match = combo.Items.Cast<string>()
            .FirstOrDefault(s => string.Equals(s, (unit ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        combo.SelectedItem = match ?? _podst;
    }

    private async Task SaveAsync()
    {
        var zak = _zakup.SelectedItem as string ?? _podst;
        var spr = _sprzedaz.SelectedItem as string ?? _podst;
        _model.Units = _model.Units.Where(u => u.IsPodstawowa).Concat(_rows).ToList();
        _model.JednZakupu = zak;
        _model.ZakupInnaJm = !string.Equals(zak, _podst, StringComparison.OrdinalIgnoreCase);
        _model.JednSprzedazy = spr;
        _model.SprzedazInnaJm = !string.Equals(spr, _podst, StringComparison.OrdinalIgnoreCase);

        _save.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await ProductUnitsService.SaveAsync(_subiekt, _model);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Miary — błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            _save.Enabled = true;
        }
    }
}
