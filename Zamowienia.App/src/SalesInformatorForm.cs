namespace Zamowienia.App;

/// <summary>Informator sprzedaży produktu: 12 miesięcy jako wykres słupkowy, suma i horyzont popytu.</summary>
public sealed class SalesInformatorForm : Form
{
    private readonly MonthlySalesInfo _data;

    public SalesInformatorForm(MonthlySalesInfo data, string horyzontOpis)
    {
        _data = data;
        Text = $"Informator sprzedaży — {data.Symbol}";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 430);
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        var title = new Label
        {
            Text = $"{data.Symbol} — {data.Nazwa}",
            Font = AppUi.UiFontBold,
            AutoSize = true,
            MaximumSize = new Size(696, 44),
            Location = new Point(12, 12)
        };
        var chart = new ChartPanel { Location = new Point(12, 60), Size = new Size(696, 290), BorderStyle = BorderStyle.FixedSingle };
        chart.Paint += (_, e) => PaintChart(e.Graphics, chart.ClientSize);
        var sum = new Label { Text = $"Suma 12 mies.: {data.Suma:0.##}", Font = AppUi.UiFontBold, AutoSize = true, Location = new Point(12, 362) };
        var hor = new Label
        {
            Text = "Horyzont popytu: " + (string.IsNullOrWhiteSpace(horyzontOpis) ? "—" : horyzontOpis),
            AutoSize = true,
            MaximumSize = new Size(560, 40),
            Location = new Point(12, 388)
        };
        var close = new Button { Text = "Zamknij", DialogResult = DialogResult.Cancel, Width = 90, Height = 32, Location = new Point(618, 386) };
        AppUi.StyleButton(close);
        CancelButton = close;
        AcceptButton = close;
        Controls.AddRange(new Control[] { title, chart, sum, hor, close });
    }

    private void PaintChart(Graphics g, Size size)
    {
        g.Clear(SystemColors.Window);
        var months = _data.Miesiace;
        if (months.Count == 0)
            return;

        // Room above the tallest bar for its two text lines and below the axis for the month label.
        const int top = 44, bottom = 30;
        var baseY = size.Height - bottom;
        var plotH = size.Height - top - bottom;
        var slot = (float)size.Width / months.Count;
        // Negative months (returns above sales) draw no bar; the scale is at least 1 so an all-zero
        // year does not divide by zero.
        var max = Math.Max(1m, months.Max(m => m.Ilosc));
        var center = TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        using var barBrush = new SolidBrush(AppUi.BorderHover);
        using var axis = new Pen(AppUi.Border);
        for (var i = 0; i < months.Count; i++)
        {
            var m = months[i];
            var x = (int)(i * slot);
            var w = (int)slot;
            var h = m.Ilosc > 0 ? (int)Math.Round((float)(m.Ilosc / max) * plotH) : 0;
            var bw = (int)(slot * 0.6f);
            g.FillRectangle(barBrush, x + ((w - bw) / 2), baseY - h, bw, h);

            TextRenderer.DrawText(g, m.Ilosc.ToString("0.##"), AppUi.UiFontBold,
                new Rectangle(x, baseY - h - 38, w, 20), AppUi.GroupFore, center);
            TextRenderer.DrawText(g, $"{_data.UdzialProcent(m.Ilosc):0.#}%", AppUi.UiFont,
                new Rectangle(x, baseY - h - 20, w, 18), SystemColors.GrayText, center);
            TextRenderer.DrawText(g, m.Etykieta, AppUi.UiFont,
                new Rectangle(x, baseY + 4, w, bottom - 4), SystemColors.ControlText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        g.DrawLine(axis, 0, baseY, size.Width, baseY);
    }

    private sealed class ChartPanel : Panel
    {
        public ChartPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
