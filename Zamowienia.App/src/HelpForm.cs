namespace Zamowienia.App;

/// <summary>Pomoc tylko do odczytu: obsługa aplikacji albo zaplecza (panel administratora).</summary>
public sealed class HelpForm : Form
{
    public HelpForm(HelpModule module)
    {
        Text = module == HelpModule.Zaplecze ? "Pomoc — zaplecze" : "Pomoc — aplikacja";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(600, 440);
        AppUi.ApplyForm(this);
        AppBranding.ApplyToForm(this);

        var textBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window,
            Location = new Point(12, 12),
            Size = new Size(576, 368),
            Text = string.Join("\r\n", module == HelpModule.Zaplecze ? Zaplecze : Aplikacja)
        };
        AppUi.StyleTextBox(textBox);

        var close = new Button { Text = "Zamknij", DialogResult = DialogResult.Cancel, Width = 90, Height = 32, Location = new Point(498, 394) };
        AppUi.StyleButton(close);
        CancelButton = close;
        Controls.AddRange(new Control[] { textBox, close });
        // Without this the read-only text opens fully selected.
        Shown += (_, _) => { textBox.SelectionStart = 0; textBox.SelectionLength = 0; close.Focus(); };
    }

    // One entry per paragraph; the text box wraps long lines itself.
    private static readonly string[] Aplikacja =
    {
        "ZAMÓWIENIA DO DOSTAWCÓW — SUBIEKT GT",
        "",
        "1. Uruchom analizę — program porównuje stan (Dostępne) z celem wyliczonym z popytu (sprzedaż / ZK, opcjonalnie sezon), odejmuje otwarte ZD i pokazuje towary do zamówienia pogrupowane po dostawcach.",
        "2. Generuj zaznaczone ZD — przez Sferę powstaje jedno ZD na dostawcę z zaznaczonych pozycji. Checkbox dostawcy zaznacza wszystkie jego produkty; ilość w kolumnie „Zamów” można poprawić.",
        "",
        "Filtr — zawęża listę po symbolu lub nazwie produktu albo dostawcy.",
        "",
        "SKRÓTY",
        "F1 — ta pomoc (menu Pomoc → Pomoc aplikacji).",
        "Ctrl+I — informator sprzedaży zaznaczonego produktu (12 miesięcy).",
        "Ctrl+M — edycja miar / opakowań zaznaczonego produktu.",
        "Ctrl+Shift+A — panel administratora (wymaga hasła).",
        "Prawy przycisk myszy na produkcie — menu z Ctrl+I i Ctrl+M.",
        "",
        "Panel administratora można też uruchomić poleceniem:  ZamowieniaGt.exe --admin",
    };

    private static readonly string[] Zaplecze =
    {
        "ZAPLECZE — PANEL ADMINISTRATORA",
        "",
        "Otwieranie: Ctrl+Shift+A w programie albo  ZamowieniaGt.exe --admin  (hasło administratora). Zmiany zapisuje przycisk „Zapisz”.",
        "",
        "Połączenie — serwer SQL i baza Subiekta GT („Wczytaj bazy InsERT”), użytkownik SQL, operator GT i hasła (zaszyfrowane w zmiennych ZAM_*_PASSWORD_ENC), opcjonalny plik .ini Sfery.",
        "",
        "Magazyny (zakładka Analiza) — zamówienie centralne albo per magazyny, magazyny do analizy stanów („Wczytaj magazyny z Subiekta”) i magazyn na dokumencie ZD.",
        "",
        "Parametry (zakładka Analiza) — dni sprzedaży / ZK, zapas w miesiącach, „na stanie za”, sezonowość, metryka stanu, opakowania zbiorcze, odejmowanie otwartych ZD, uwagi ZD.",
        "",
        "Licencja — „Pobierz NIP z bazy”, forma licencji (bezterminowa / czasowa), dane WWW i FTP, „Generuj i wyślij na FTP”, „Sprawdź licencję (WWW)”. Każdy start sprawdza licencję; bez połączenia obowiązuje bufor offline (dni).",
    };
}
