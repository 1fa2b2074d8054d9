/*
 * Finds and reads the settings file. FindFile checks the program folder first, then every
 * subfolder of the named folder in the user's and the machine's application data, and Read copies
 * four elements from the file into a SubiektXmlConfig.
 */
using System.Xml.Linq;

namespace Zamowienia.App;

/// <summary>Odczyt subiekt.xml (ustawienia Sfery: Serwer, Baza, Uzytkownik, Autentykacja).</summary>
public static class SubiektXmlReader
{
    private const string FileName = "subiekt.xml";

    /// <summary>Folder programu, potem foldery InsERT w danych aplikacji użytkownika i komputera.</summary>
    public static string? FindFile()
    {
        var local = Path.Combine(AppContext.BaseDirectory, FileName);
        if (File.Exists(local)) return local;

        foreach (var folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
        {
            // Any error while probing one folder, such as a subfolder it may not open, skips only
            // that folder.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(folder), "InsERT");
                if (!Directory.Exists(dir)) continue;
                var found = Directory.EnumerateFiles(dir, FileName, SearchOption.AllDirectories).FirstOrDefault();
                if (found is not null) return found;
            }
            catch
            {
                // brak dostępu do folderu
            }
        }

        return null;
    }

    public static SubiektXmlConfig Read(string path)
    {
        var doc = XDocument.Load(path);
        // Takes the first element anywhere in the file with that local name, in any case or
        // namespace, and trims it; a missing or blank element gives null.
        string? Value(string name) =>
            doc.Descendants().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase)) is { } e
            && !string.IsNullOrWhiteSpace(e.Value) ? e.Value.Trim() : null;

        return new SubiektXmlConfig
        {
            SqlServer = Value("Serwer"),
            Database = Value("Baza"),
            SqlLoginHint = Value("Uzytkownik"),
            AuthMode = Value("Autentykacja"),
        };
    }
}
