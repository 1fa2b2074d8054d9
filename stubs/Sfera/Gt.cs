// Stand-in for Subiekt GT's Sfera COM objects InsERT.GT (login and start) and InsERT.Dodatki (password
// token). Mono's Interaction.CreateObject finds these classes by [ProgId] among the .dll/.exe files in
// the program's folder. The started Subiekt works on the company database through stubs/SqlClient.
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;

namespace Sfera;

[ComVisible(true), ProgId("InsERT.Dodatki")]
public class Dodatki
{
    internal const string Prefix = "SFT1:";
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("SferaStandIn");

    /// <summary>A token that <see cref="GT"/> turns back into the password (reversible, not plain text).</summary>
    public string Szyfruj(string text) => Prefix + Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(text ?? "")));

    internal static string Odszyfruj(string? token)
    {
        if (string.IsNullOrEmpty(token)) return "";
        if (!token!.StartsWith(Prefix, StringComparison.Ordinal))
            throw Blad("Hasło nie jest zaszyfrowane przez InsERT.Dodatki.Szyfruj.");
        return Encoding.UTF8.GetString(Xor(Convert.FromBase64String(token.Substring(Prefix.Length))));
    }

    private static byte[] Xor(byte[] b)
    {
        for (var i = 0; i < b.Length; i++) b[i] ^= Key[i % Key.Length];
        return b;
    }

    internal static COMException Blad(string msg) => new(msg, unchecked((int)0x80004005));
}

[ComVisible(true), ProgId("InsERT.GT")]
public class GT
{
    public int Produkt { get; set; }
    public string Serwer { get; set; } = "";
    public string Baza { get; set; } = "";
    /// <summary>0 = login SQL, 1 = Windows.</summary>
    public int Autentykacja { get; set; }
    public string Uzytkownik { get; set; } = "";
    public string UzytkownikHaslo { get; set; } = "";
    public string Operator { get; set; } = "";
    public string OperatorHaslo { get; set; } = "";

    /// <summary>Reads Serwer, Baza, Uzytkownik and Autentykacja from a subiekt.xml-like file.</summary>
    public void Wczytaj(string path)
    {
        var doc = XDocument.Load(path);
        string? El(string n) => doc.Descendants().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim();
        Serwer = El("Serwer") ?? Serwer;
        Baza = El("Baza") ?? Baza;
        Uzytkownik = El("Uzytkownik") ?? Uzytkownik;
        if (El("Autentykacja") is { } a)
            Autentykacja = int.TryParse(a, out var n) ? n
                : a.ToUpperInvariant() is "NT" or "WIN" || a.ToUpperInvariant().Contains("WINDOWS") ? 1 : 0;
    }

    /// <summary>Connects to the database and logs the operator in; a failure throws COMException with the reason.</summary>
    public Subiekt Uruchom(int opcje, int tryb)
    {
        var cs = new SqlConnectionStringBuilder { DataSource = Serwer, InitialCatalog = Baza, Encrypt = false };
        if (Autentykacja == 1) cs.IntegratedSecurity = true;
        else { cs.UserID = Uzytkownik; cs.Password = Dodatki.Odszyfruj(UzytkownikHaslo); }
        var subiekt = new Subiekt(cs.ConnectionString);
        if (string.IsNullOrWhiteSpace(Operator)) throw Dodatki.Blad("Nie podano operatora.");
        object? haslo;
        try
        {
            using var c = subiekt.Polacz();
            haslo = Subiekt.Polecenie(c, "SELECT COALESCE(uz_Haslo, '') FROM pa_Uzytkownik WHERE uz_Identyfikator = @p0", Operator.Trim())
                .ExecuteScalar();
        }
        catch (SqlException ex) { throw Dodatki.Blad("Błąd połączenia z bazą: " + ex.Message); }
        if (haslo is null) throw Dodatki.Blad($"Operator „{Operator}” nie istnieje.");
        if ((string)haslo != Dodatki.Odszyfruj(OperatorHaslo)) throw Dodatki.Blad($"Nieprawidłowe hasło operatora „{Operator}”.");
        return subiekt;
    }
}

/// <summary>A started Subiekt: products and documents of the company database.</summary>
public class Subiekt
{
    private readonly string _cs;
    internal Subiekt(string connectionString)
    {
        _cs = connectionString;
        Towary = new Towary(this);
        SuDokumentyManager = new SuDokumentyManager(this);
    }

    public Towary Towary { get; }
    public SuDokumentyManager SuDokumentyManager { get; }
    public void Zakoncz() { }

    internal SqlConnection Polacz()
    {
        var c = new SqlConnection(_cs);
        c.Open();
        return c;
    }

    internal static SqlCommand Polecenie(SqlConnection c, string sql, params object?[] args)
    {
        var cmd = new SqlCommand(sql, c);
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
        return cmd;
    }
}
