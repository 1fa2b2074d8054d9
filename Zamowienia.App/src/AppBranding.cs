/*
 * Loads the embedded header logo and application icon once, in the static constructor, and shares
 * them with every form. CreateHeaderLogoBox sizes a clickable picture box around the logo, and
 * ApplyToForm sets the window icon. A missing resource or a failed load leaves HeaderLogo or
 * AppIcon null, and both helpers then fall back instead of failing.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Zamowienia.App;

public static class AppBranding
{
    public static Image? HeaderLogo { get; }
    public static Icon? AppIcon { get; }

    static AppBranding()
    {
        try
        {
            var asm = typeof(AppBranding).Assembly;
            // Not disposed: GDI+ reads the image from its stream for as long as the image lives.
            var stream = asm.GetManifestResourceStream("Zamowienia.App.Assets.brand-header.png");
            if (stream != null)
                HeaderLogo = Image.FromStream(stream);
            using var iconStream = asm.GetManifestResourceStream("Zamowienia.App.Assets.app.ico");
            if (iconStream != null)
                AppIcon = new Icon(iconStream);
        }
        catch
        {
            // brak grafiki — logo jest opcjonalne
        }
    }

    public static PictureBox CreateHeaderLogoBox(int maxHeight = 56)
    {
        var box = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Cursor = Cursors.Hand
        };

        if (HeaderLogo != null)
        {
            // Height is capped at maxHeight and width is scaled by the same ratio, rounded, and
            // never below 1. For example, a 200×80 logo with maxHeight 56 becomes 140×56, while a
            // logo 40 px tall keeps its own size.
            var h = Math.Min(maxHeight, HeaderLogo.Height);
            var w = Math.Max(1, (int)Math.Round(HeaderLogo.Width * (h / (double)HeaderLogo.Height)));
            box.Size = new Size(w, h);
            box.Image = HeaderLogo;
        }
        else
            box.Size = new Size(120, maxHeight);

        // A click opens the web page through the shell, and any failure to start it is swallowed
        // so the form keeps working.
        box.Click += (_, _) =>
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor.example/",
                    UseShellExecute = true
                });
            }
            catch
            {
                // otwarcie www nie powiodło się — nie przerywamy pracy użytkownika
            }
        };
        return box;
    }

    public static void ApplyToForm(Form form)
    {
        if (AppIcon != null)
            form.Icon = AppIcon;
    }

}
