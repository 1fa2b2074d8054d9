/*
 * Builds a fixed-size modal about dialog that stacks a logo, title, version, license status and
 * two links from the top down, moving a running y offset after each control. The OK button closes
 * the dialog. The logo and links open web addresses through the shell. The license may be null, in
 * which case a dash is shown and null is passed to the order-link builder.
 */
using System.Reflection;

namespace Zamowienia.App;

public sealed class AboutForm : Form
{
    public AboutForm(LicenseCheckResult? license = null)
    {
        Text = "O programie";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 340);
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";
        var y = 16;
        if (AppBranding.HeaderLogo != null)
        {
            var logo = new PictureBox
            {
                Image = AppBranding.HeaderLogo,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(16, y),
                Size = new Size(280, 56),
                Cursor = Cursors.Hand
            };
            logo.Click += (_, _) => OpenUrl("https://vendor.example/");
            Controls.Add(logo);
            // Covers the 56px logo height plus a 12px gap.
            y += 68;
        }

        Controls.Add(new Label
        {
            Text = "Zamówienia GT — zamówienia do dostawców (Subiekt GT)",
            Location = new Point(16, y),
            AutoSize = true,
            Font = AppUi.UiFontBold
        });
        y += 28;
        Controls.Add(new Label
        {
            Text = $"Wersja {ver}  ·  vendor.example",
            Location = new Point(16, y),
            AutoSize = true
        });
        y += 28;
        var licText = license?.FormatStatusBar() ?? "Licencja: —";
        Controls.Add(new Label
        {
            Text = licText,
            Location = new Point(16, y),
            MaximumSize = new Size(420, 60),
            AutoSize = true
        });
        // The license label can wrap to its 60px maximum height, so this step is larger than the
        // others.
        y += 56;
        AddLink(ref y, "Strona vendor.example", "https://vendor.example/");
        AddLink(ref y, "Licencje / zamówienie", AppConstants.BuildLicenseOrderUrl(
            ConfigService.Load(), license));

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 90, Height = 32, Location = new Point(350, 292) };
        AppUi.StyleButton(ok);
        Controls.Add(ok);
        AcceptButton = ok;
    }

    /// <summary>
    /// y is passed by ref so each link moves the caller's layout position 24px lower.
    /// </summary>
    private void AddLink(ref int y, string text, string url)
    {
        var lnk = new LinkLabel { Text = text, Location = new Point(16, y), AutoSize = true };
        lnk.LinkClicked += (_, _) => OpenUrl(url);
        Controls.Add(lnk);
        y += 24;
    }

    private static void OpenUrl(string url)
    {
        // Any exception is swallowed, so a failure to open the address leaves the dialog as it
        // was.
        try
        {
            // UseShellExecute lets the shell open the address in the default handler instead of
            // treating it as an executable path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}
