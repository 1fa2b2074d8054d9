/*
 * Defines the settings tree serialized with System.Text.Json and the shared WinForms look.
 * AppOptions groups the connection, analysis, license and contact sections. SubiektOptions turns
 * its SQL fields into a connection string, and AnalizaOptions derives the month horizon and its
 * Polish labels from a reference date. AppUi holds the shared fonts, colours and styling helpers.
 * BoldShortcutMenuItem and ShortcutMenuRenderer draw menu rows as aligned shortcut, pipe and label
 * columns, and the column widths must be set on every item.
 */
using Microsoft.Data.SqlClient;
using System.Text.Json.Serialization;

namespace Zamowienia.App;

/// <summary>
/// Every section is created with its defaults, so a section absent from the JSON still yields a
/// usable object.
/// </summary>
public sealed class AppOptions
{
    public SubiektOptions Subiekt { get; set; } = new();
    public AnalizaOptions Analiza { get; set; } = new();
    public LicenseOptions License { get; set; } = new();
    public ContactOptions Contact { get; set; } = new();
}

/// <summary>Dane kontaktowe do zamówienia / przedłużenia licencji.</summary>
public sealed class ContactOptions
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
}

public sealed class SubiektOptions
{
    public bool IntegratedSecurity { get; set; } = false;
    /// <summary>
    /// Operator, OperatorPassword and SferaConfigPath have no default and stay null until
    /// configuration sets them, so readers must handle null.
    /// </summary>
    public string Operator { get; set; } = null!;
    public string OperatorPassword { get; set; } = null!;
    public string SqlServer { get; set; } = ".\\sql2022";
    public string Database { get; set; } = "";
    public string SqlUser { get; set; } = "sa";
    public string SqlPassword { get; set; } = "";
    /// <summary>Ścieżka do pliku konfiguracji Sfery.</summary>
    public string SferaConfigPath { get; set; } = null!;
    public bool RunInBackground { get; set; } = true;
    /// <summary>Gdy niepuste — zastępuje połączenie zbudowane z pól SQL.</summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// A non-blank ConnectionString wins outright. Otherwise the builder uses SqlServer and
    /// Database, with Windows authentication when IntegratedSecurity is set and SqlUser/SqlPassword
    /// when it is not. In both built cases TrustServerCertificate is set and Encrypt is false.
    /// </summary>
    public string ResolveConnectionString()
    {
        if (!string.IsNullOrWhiteSpace(ConnectionString))
            return ConnectionString;

        var b = new SqlConnectionStringBuilder
        {
            DataSource = SqlServer,
            InitialCatalog = Database,
            TrustServerCertificate = true,
            Encrypt = false
        };
        if (IntegratedSecurity)
            b.IntegratedSecurity = true;
        else
        {
            b.UserID = SqlUser;
            b.Password = SqlPassword;
        }

        return b.ConnectionString;
    }
}

public sealed class AnalizaOptions
{
    public decimal ProgStanu { get; set; } = 0;
    /// <summary>Docelowy stan magazynowy (szt.). Null = użyj <see cref="ProgStanu"/> (kompatybilność wsteczna).</summary>
    public decimal? StanDocelowy { get; set; }

    /// <summary>
    /// StanDocelowy takes precedence whenever it is set, so 0 and null differ: 0 means a target of
    /// zero, while null falls back to ProgStanu.
    /// </summary>
    public decimal ResolveStanDocelowy() => StanDocelowy ?? ProgStanu;
    public int DniSprzedazy { get; set; } = 90;
    public decimal MiesiaceZapasu { get; set; } = 4;
    public StockMetric MetrykaStanu { get; set; } = StockMetric.StanWolny;
    public List<string> Magazyny { get; set; } = new() { "TOWAR" };
    public string MagazynZd { get; set; } = "TOWAR";
    public List<int> TypyDokumentowSprzedazy { get; set; } = new() { 8, 3, 0 };
    public bool OdejmijOtwarteZd { get; set; } = true;
    public bool TylkoTowary { get; set; } = true;
    public bool WymagajDostawcy { get; set; } = false;
    /// <summary>Sprzedaż liczona tylko z magazynu ZD.</summary>
    public bool FiltrujSprzedazPoMagazynie { get; set; }
    public bool ZaokraglajDoOpakowania { get; set; } = true;
    public bool TylkoDostawcyZNip { get; set; } = false;
    public bool ZaokraglajDoPelnychIlosci { get; set; } = false;
    public bool UwzglednijSezonowosc { get; set; } = false;
    /// <summary>Przesunięcie horyzontu od bieżącego miesiąca (0 = od miesiąca wykonania).</summary>
    public int WyprzedzenieMiesiecy { get; set; } = 0;
    /// <summary>Względny udział miesiąca w horyzoncie w procentach (np. 8 = 8%). 0 = wyłączone.</summary>
    public decimal MinUdzialHoryzontuProcent { get; set; } = 0;
    /// <summary>Opcjonalny prefiks linii „Uwagi” na zamówieniach.</summary>
    public string UwagiPrefix { get; set; } = "";
    /// <summary>Data bazowa dla obliczeń; null = dzisiaj.</summary>
    [JsonIgnore]
    public DateTime? DataReferencyjna { get; set; }

    /// <summary>
    /// Returns the calendar month numbers (1–12) covered by the stock horizon. The horizon starts
    /// WyprzedzenieMiesiecy months after the reference date, and negative offsets count as 0.
    /// MiesiaceZapasu is rounded up, with zero or negative treated as 1. For example, a November
    /// reference date with offset 1 and 2.5 months gives n = 3 and months 12, 1, 2. Distinct
    /// matters only when n exceeds 12, where months repeat and the list collapses to twelve values
    /// in first-seen order.
    /// </summary>
    public IReadOnlyList<int> ResolveHoryzontMiesiecy(DateTime? today = null)
    {
        var pierwszyMiesiac = (today ?? DateTime.Today).AddMonths(Math.Max(0, WyprzedzenieMiesiecy));
        var n = Math.Max(1, (int)Math.Ceiling(MiesiaceZapasu <= 0 ? 1m : MiesiaceZapasu));
        var lista = new List<int>(n);
        for (var i = 0; i < n; i++)
            lista.Add(pierwszyMiesiac.AddMonths(i).Month);
        return lista.Distinct().ToList();
    }

    /// <summary>Etykieta horyzontu w nagłówku: np. „kwi 2026” lub „kwi 2026 – cze 2026”.</summary>
    public string FormatHoryzontOpis(DateTime? today = null)
    {
        // Uses the same start month and count as ResolveHoryzontMiesiecy but keeps the years, so
        // the label stays correct across a year end. With the example above it spans December to
        // February of the following year. When n = 1 only the start month is shown, and names use
        // the pl-PL abbreviated month format.
        var pierwszyMiesiac = (today ?? DateTime.Today).AddMonths(Math.Max(0, WyprzedzenieMiesiecy));
        var n = Math.Max(1, (int)Math.Ceiling(MiesiaceZapasu <= 0 ? 1m : MiesiaceZapasu));
        var ostatniMiesiac = pierwszyMiesiac.AddMonths(n - 1);

        static string Pl(DateTime d) =>
            d.ToString("MMM yyyy", new System.Globalization.CultureInfo("pl-PL"));

        if (n == 1)
            return Pl(pierwszyMiesiac);
        return $"{Pl(pierwszyMiesiac)} – {Pl(ostatniMiesiac)}";
    }

    /// <summary>Miesiąc pierwszej dostawy (np. „cze 2026”).</summary>
    public string FormatNaStanieOpis(DateTime? today = null)
    {
        // Formats only the first horizon month: the reference date shifted by
        // WyprzedzenieMiesiecy, the same start the two methods above use.
        var pierwszyMiesiac = (today ?? DateTime.Today).AddMonths(Math.Max(0, WyprzedzenieMiesiecy));
        return pierwszyMiesiac.ToString("MMM yyyy", new System.Globalization.CultureInfo("pl-PL"));
    }
}

/// <summary>
/// Wspólny styl komponentów WinForms.
/// WAŻNE: zawsze używaj tych helperów zamiast budować kontrolki ad-hoc — wtedy
/// każdy przycisk/pole wygląda spójnie i zmiana palety zmienia całą aplikację naraz.
/// </summary>
public static class AppUi
{
    /// <summary>
    /// Native DWM call used by PreferSquareCorners; its return code is ignored.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>
    /// These fonts and colours are created once and shared by every form and grid, so callers must
    /// not dispose them.
    /// </summary>
    public static Font UiFont { get; } = new("Segoe UI", 9.5f);
    public static Font UiFontBold { get; } = new("Segoe UI Semibold", 9.5f);

    public static readonly Color HeaderBack  = Color.FromArgb(245, 247, 250);
    public static readonly Color GroupBack   = Color.FromArgb(232, 238, 245);
    public static readonly Color GroupFore   = Color.FromArgb(30, 50, 80);
    public static readonly Color QtyBack     = Color.FromArgb(255, 252, 235);
    public static readonly Color AccentBack  = Color.FromArgb(240, 244, 248);
    public static readonly Color Border      = Color.FromArgb(180, 188, 198);
    public static readonly Color BorderHover = Color.FromArgb(120, 140, 170);
    public static readonly Color ButtonBack  = Color.FromArgb(248, 249, 251);
    public static readonly Color ButtonBackPrimary = Color.FromArgb(232, 238, 245);
    public static readonly Color SelectionBack     = Color.FromArgb(220, 232, 245);

    /// <summary>
    /// The direct call works only when the handle already exists. The HandleCreated subscription
    /// covers a form styled in its constructor, and it also covers any later handle recreation.
    /// </summary>
    public static void ApplyForm(Form form)
    {
        form.Font = UiFont;
        PreferSquareCorners(form);
        form.HandleCreated += (_, _) => PreferSquareCorners(form);
    }

    public static void StyleButton(Button btn, bool primary = false)
    {
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.BorderColor = Border;
        btn.FlatAppearance.MouseOverBackColor = AccentBack;
        btn.FlatAppearance.MouseDownBackColor = GroupBack;
        btn.UseVisualStyleBackColor = false;
        btn.BackColor = primary ? ButtonBackPrimary : ButtonBack;
        btn.ForeColor = Color.Black;
        btn.Cursor = Cursors.Hand;
        // Raises short buttons to 28 px but never shrinks taller ones.
        if (btn.Height < 28) btn.Height = 28;
    }

    public static void StyleTextBox(TextBox tb)
    {
        tb.BorderStyle = BorderStyle.FixedSingle;
    }

    public static void StyleCombo(ComboBox cbo)
    {
        cbo.FlatStyle = FlatStyle.Flat;
    }

    public static void StyleNumeric(NumericUpDown n)
    {
        n.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>
    /// Replaces the grid-level header and default cell styles with new objects, so grid defaults
    /// set before this call are lost. When fill is false, the caller's AutoSizeColumnsMode is left
    /// unchanged.
    /// </summary>
    public static void StyleGrid(DataGridView grid, bool fill = true)
    {
        grid.BackgroundColor = SystemColors.Window;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.EnableHeadersVisualStyles = false;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.GridColor = Color.FromArgb(230, 234, 240);
        grid.RowHeadersVisible = false;
        grid.AllowUserToResizeRows = false;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = HeaderBack,
            ForeColor = SystemColors.ControlText,
            Font = UiFontBold,
            Padding = new Padding(4),
            SelectionBackColor = HeaderBack,
            SelectionForeColor = Color.Black
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = UiFont,
            BackColor = SystemColors.Window,
            ForeColor = SystemColors.ControlText,
            SelectionBackColor = SelectionBack,
            SelectionForeColor = Color.Black
        };
        if (fill)
        {
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        }
    }

    public static void StyleProgress(ProgressBar bar)
    {
        bar.Style = ProgressBarStyle.Continuous;
    }

    /// <summary>
    /// Does nothing until the form has a window handle, which is why ApplyForm also calls it from
    /// HandleCreated. The attribute asks DWM not to round the frame. An exception from the native
    /// call is swallowed and any error code is ignored, leaving the default frame.
    /// </summary>
    public static void PreferSquareCorners(Form form)
    {
        if (!form.IsHandleCreated)
            return;

        try
        {
            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
            const int DWMWCP_DONOTROUND = 1;
            int value = DWMWCP_DONOTROUND;
            DwmSetWindowAttribute(form.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref value, sizeof(int));
        }
        catch
        {
            // Windows poniżej 11 — ignoruj
        }
    }
}

/// <summary>Pozycja menu z kolumnami skrótu i opisu zaczynającymi się na tej samej pozycji X w oknie.</summary>
public sealed class BoldShortcutMenuItem : ToolStripMenuItem
{
    /// <summary>Odstęp po lewej do kolumny skrótu. Wyrównuje wszystkie pozycje menu.</summary>
    public const int PadLeft = 14;

    /// <summary>Odstęp z prawej do końca opisu (stała prawa krawędź opisów we wszystkich pozycjach).</summary>
    public const int PadRight = 14;

    /// <summary>Odstęp między kolumną skrótu a separatorem „|” i opisem.</summary>
    public const int Gap = 8;

    /// <summary>Jednolita wysokość wszystkich pozycji menu (px).</summary>
    public const int RowHeight = 28;

    private readonly string _shortcut;

    public string ShortcutText => _shortcut;

    /// <summary>Szerokość kolumny skrótów (największy skrót w menu). Ustawiana przez inicjalizator menu.</summary>
    public int ShortcutColumnWidth { get; set; }

    /// <summary>Szerokość kolumny opisów (najdłuższy opis w menu). Ustawiana przez inicjalizator menu.</summary>
    public int LabelColumnWidth { get; set; }

    /// <summary>Szerokość kolumny separatora „|”; 0 = pomiar czcionką pozycji.</summary>
    public int PipeWidth { get; set; }

    /// <summary>
    /// AutoSize is off and padding is cleared so the item's size comes only from GetPreferredSize.
    /// ShowShortcutKeys is off because ShortcutMenuRenderer draws the shortcut text itself.
    /// </summary>
    public BoldShortcutMenuItem(string text, string shortcut)
    {
        Text = text;
        _shortcut = shortcut;
        ShowShortcutKeys = false;
        AutoSize = false;
        Padding = Padding.Empty;
        Margin = Padding.Empty;
        DisplayStyle = ToolStripItemDisplayStyle.Text;
        Overflow = ToolStripItemOverflow.Never;
    }

    /// <summary>
    /// Measures in a bold copy of the item font, matching how the renderer draws the shortcut; the
    /// temporary font is disposed afterwards.
    /// </summary>
    public int MeasureShortcutWidth()
    {
        using var shortcutFont = new Font(Font, FontStyle.Bold);
        return Measure(_shortcut, shortcutFont);
    }

    public int MeasureLabelWidth() => Measure(Text ?? "", Font);

    /// <summary>Szerokość separatora „|” w czcionce pozycji (co najmniej 4 px).</summary>
    public int MeasurePipeWidth() => Math.Max(4, Measure("|", Font));

    /// <summary>
    /// Null or empty text measures 0. Otherwise it returns the width of one unwrapped line, without
    /// padding or &amp; mnemonic handling, using the same flags the renderer draws with apart from
    /// alignment and ellipsis.
    /// </summary>
    private static int Measure(string text, Font font)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        var flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), flags).Width;
    }

    /// <summary>
    /// Sums the fixed pads and the column widths. For example, shortcut 40, pipe 4 and label 120
    /// give 14 + 40 + 8 + 4 + 8 + 120 + 14 = 208 px. When every item in a menu gets the same column
    /// widths, all rows share one width.
    /// </summary>
    public int ComputeRowWidth()
    {
        var pipeW = PipeWidth > 0 ? PipeWidth : MeasurePipeWidth();
        return PadLeft + ShortcutColumnWidth + Gap + pipeW + Gap + LabelColumnWidth + PadRight;
    }

    /// <summary>
    /// Ignores the constraint: the width is the computed row width but never below 80 px, and the
    /// height is always RowHeight.
    /// </summary>
    public override Size GetPreferredSize(Size constrainingSize)
        => new(Math.Max(ComputeRowWidth(), 80), RowHeight);
}

/// <summary>Renderer menu: skrót pogrubiony w kolumnie, separator i czytelny opis.</summary>
public sealed class ShortcutMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Uses the square colour table and turns off rounded edges so menus get straight corners.
    /// </summary>
    public ShortcutMenuRenderer()
        : base(new SquareMenuColorTable())
    {
        RoundedEdges = false;
    }

    /// <summary>
    /// Replaces the default border with a single one-pixel rectangle in AppUi.Border.
    /// </summary>
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(AppUi.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    /// <summary>
    /// Only BoldShortcutMenuItem rows are painted flat, in Highlight when selected or pressed;
    /// other items keep the professional renderer's look.
    /// </summary>
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.Item is not BoldShortcutMenuItem item)
        {
            base.OnRenderMenuItemBackground(e);
            return;
        }

        var selected = item.Selected || item.Pressed;
        using var brush = new SolidBrush(selected ? SystemColors.Highlight : SystemColors.Menu);
        e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, item.Bounds.Size));
    }

    /// <summary>
    /// Draws three columns at offsets that mirror ComputeRowWidth. The bold shortcut starts at
    /// PadLeft, the pipe follows after ShortcutColumnWidth plus Gap, and the label follows the pipe
    /// plus Gap. The label gets whatever width is left of the item after PadRight, at least 1 px,
    /// and EndEllipsis cuts text that does not fit.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        if (e.Item is not BoldShortcutMenuItem item)
        {
            base.OnRenderItemText(e);
            return;
        }

        var selected = item.Selected || item.Pressed;
        var textColor = selected ? SystemColors.HighlightText : SystemColors.MenuText;
        var flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        using var shortcutFont = new Font(item.Font, FontStyle.Bold);
        var pipeW = item.PipeWidth > 0 ? item.PipeWidth : item.MeasurePipeWidth();
        var pipeColor = selected
            ? SystemColors.HighlightText
            : Color.FromArgb(160, SystemColors.MenuText);

        var x = BoldShortcutMenuItem.PadLeft;
        var shortcutRect = new Rectangle(x, 0, item.ShortcutColumnWidth, item.Height);
        TextRenderer.DrawText(e.Graphics, item.ShortcutText, shortcutFont, shortcutRect, textColor, flags);

        x += item.ShortcutColumnWidth + BoldShortcutMenuItem.Gap;
        var pipeRect = new Rectangle(x, 0, pipeW, item.Height);
        TextRenderer.DrawText(e.Graphics, "|", item.Font, pipeRect, pipeColor, flags);

        x += pipeW + BoldShortcutMenuItem.Gap;
        var labelWidth = Math.Max(1, item.Width - x - BoldShortcutMenuItem.PadRight);
        var labelRect = new Rectangle(x, 0, labelWidth, item.Height);
        TextRenderer.DrawText(e.Graphics, item.Text ?? "", item.Font, labelRect, textColor, flags);
    }

    /// <summary>Kolory obramowań menu i jednolite tło lewej kolumny ikon/zaznaczeń.</summary>
    private sealed class SquareMenuColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Borders use the shared AppUi.Border colour. The image-margin gradient is flattened to
        /// the plain menu background, so the left margin is not shaded.
        /// </summary>
        public override Color MenuBorder => AppUi.Border;
        public override Color MenuItemBorder => AppUi.Border;
        public override Color ImageMarginGradientBegin => SystemColors.Menu;
        public override Color ImageMarginGradientMiddle => SystemColors.Menu;
        public override Color ImageMarginGradientEnd => SystemColors.Menu;
    }
}
