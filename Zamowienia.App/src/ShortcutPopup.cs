namespace Zamowienia.App;

// Compact read-only popup listing every keyboard shortcut — no checkboxes, no
// scroll, no toolbar. Opens anchored to a screen point. Dismissed by Esc,
// Deactivate or LostFocus.
public sealed class ShortcutPopup : Form
{
    const int PadX = 14, Gap = 8, RowH = 30, Border = 1;

    // Column widths measured in the form's font (see Measure) — auto-fit to the
    // actual text, never a guessed fixed width.
    int _shortcutCol, _pipeW, _labelCol;
    readonly List<Row> _rows = [];
    int _hover = -1;

    public ShortcutPopup()
    {
        FormBorderStyle = FormBorderStyle.None;  // Border = 1 line gives the outline
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        BackColor = SystemColors.Menu;
        Font = AppUi.UiFont;
        DoubleBuffered = true;  // hover is repainted on every MouseMove
        KeyPreview = true;
        // Esc dismisses the popup — only while it has keyboard focus (see ShowAt).
        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Escape)
            {
                return;
            }
            e.Handled = true;
            Close();
        };
        // Deactivate covers activating another window; the LostFocus check
        // covers focus moving off the popup otherwise.
        Deactivate += (_, _) => Close();
        LostFocus += (_, _) =>
        {
            if (!ContainsFocus)
            {
                Close();
            }
        };
        MouseMove += OnMouseMove;
        MouseLeave += (_, _) => { _hover = -1; Invalidate(); };
        MouseClick += OnMouseClick;
        Paint += OnPaint;
    }

    // Shown without activation; ShowAt follows it with an explicit Activate() +
    // Focus() to claim keyboard focus for Esc and the focus-loss dismissal.
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // A tool window is kept out of the Alt+Tab list.
            cp.ExStyle |= 0x80;  // WS_EX_TOOLWINDOW
            return cp;
        }
    }

    public void ClearItems()
    {
        _rows.Clear();
    }

    public void AddItem(string shortcut, string label, Action action)
    {
        _rows.Add(new Row(shortcut, label, action));
    }

    // screenPoint: where the popup opens; the popup is sized to its content
    // then clamped so it never opens off-screen.
    public void ShowAt(Control anchor, Point screenPoint)
    {
        // An empty list shows nothing. Measure relies on Max, which throws on an empty sequence.
        if (_rows.Count == 0)
        {
            return;
        }

        Measure();
        // Every part of a row is summed once, plus both border lines. For example, 14 + 60 + 8 + 4
        // + 8 + 120 + 14 + 2 = 230 px.
        int width = PadX + _shortcutCol + Gap + _pipeW + Gap + _labelCol + PadX + (Border * 2);
        int height = (_rows.Count * RowH) + (Border * 2);
        Size = new Size(width, height);
        Rectangle work = Screen.FromPoint(screenPoint).WorkingArea;
        // Min pulls the popup back inside the right and bottom edges. Max then wins at the left
        // and top when the popup is larger than the work area. For example, with work 0–1920,
        // width 230 and X 1800, the popup opens at x = 1690.
        int x = Math.Min(screenPoint.X, work.Right - Width);
        int y = Math.Min(screenPoint.Y, work.Bottom - Height);
        Location = new Point(Math.Max(work.Left, x), Math.Max(work.Top, y));
        Show(anchor);
        AppUi.PreferSquareCorners(this);
        // Take keyboard focus so Esc and the Deactivate/LostFocus handlers
        // close the popup.
        Activate();
        Focus();
    }

    void Measure()
    {
        using Font bold = new(Font, FontStyle.Bold);
        _shortcutCol = _rows.Max(r => TextWidth(r.Shortcut, bold));
        _labelCol = _rows.Max(r => TextWidth(r.Label, Font));
        _pipeW = TextWidth("|", Font);
    }

    // Routed through TextRenderer — the same engine OnPaint draws the text
    // with — so measured widths match what is painted.
    static int TextWidth(string text, Font font)
    {
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        // An unbounded size means the measured width is never clipped by the proposal.
        return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), flags).Width;
    }

    int HitTest(Point p)
    {
        if (p.X < Border || p.X >= Width - Border || p.Y < Border || p.Y >= Height - Border)
        {
            return -1;
        }
        // The top border is skipped before dividing. For example, Y = 65 gives (65 − 1) / 30 = row
        // 2.
        int i = (p.Y - Border) / RowH;
        // This guards against rows being cleared or changed while the popup is open.
        if (i < 0 || i >= _rows.Count)
        {
            return -1;
        }
        return i;
    }

    void OnMouseMove(object? sender, MouseEventArgs e)
    {
        int i = HitTest(e.Location);
        // Repaint only when the hovered row changes, not on every pixel of movement.
        if (i == _hover)
        {
            return;
        }
        _hover = i;
        Invalidate();
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
    }

    void OnMouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        int i = HitTest(e.Location);
        if (i < 0)
        {
            return;
        }
        // The action is read before Close so the popup is already closing when it runs; the row
        // list itself is left intact.
        Action action = _rows[i].Action;
        Close();
        action();
    }

    void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(SystemColors.Menu);
        // Bold shortcut key, a gap, then a small "|", a gap, then the label.
        // Gap is a fixed px gap rather than literal spaces.
        using Font bold = new(Font, FontStyle.Bold);
        // EndEllipsis only shows if a cell is narrower than its measured text.
        TextFormatFlags flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
        for (int i = 0; i < _rows.Count; i++)
        {
            Row row = _rows[i];
            int y = Border + (i * RowH);
            bool selected = i == _hover;
            if (selected)
            {
                using SolidBrush sel = new(SystemColors.Highlight);
                g.FillRectangle(sel, Border, y, Width - (Border * 2), RowH);
            }
            Color fore = selected ? SystemColors.HighlightText : SystemColors.MenuText;
            // The "|" separator is drawn dimmer while the row is not hovered: 160/255 of the menu
            // text over the menu background, mixed here because TextRenderer ignores alpha.
            Color text = SystemColors.MenuText, back = SystemColors.Menu;
            Color pipeColor = selected ? SystemColors.HighlightText : Color.FromArgb(
                (text.R * 160 + back.R * 95) / 255, (text.G * 160 + back.G * 95) / 255, (text.B * 160 + back.B * 95) / 255);

            int x = PadX + Border;
            TextRenderer.DrawText(g, row.Shortcut, bold, new Rectangle(x, y, _shortcutCol, RowH), fore, flags);
            x += _shortcutCol + Gap;
            TextRenderer.DrawText(g, "|", Font, new Rectangle(x, y, _pipeW, RowH), pipeColor, flags);
            x += _pipeW + Gap;
            TextRenderer.DrawText(g, row.Label, Font, new Rectangle(x, y, _labelCol, RowH), fore, flags);
        }
        using Pen border = new(AppUi.Border);
        // Width − 1 keeps the right and bottom outline pixels inside the form. The outline is
        // drawn last, so it sits above any row highlight.
        g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }

    sealed record Row(string Shortcut, string Label, Action Action);
}
