// Stand-in for Subiekt GT's Sfera document objects: a new supplier order (ZD) with lines, saved to
// dok__Dokument (dok_Typ 15, next number "ZD n/yyyy") and dok_Pozycja.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Sfera;

[ComVisible(true)]
public class SuDokumentyManager
{
    private readonly Subiekt _s;
    internal SuDokumentyManager(Subiekt s) => _s = s;

    public DokumentZD DodajZD() => new(_s);
}

[ComVisible(true)]
public class DokumentZD
{
    private readonly Subiekt _s;
    internal DokumentZD(Subiekt s)
    {
        _s = s;
        Pozycje = new Pozycje(s);
    }

    public int KontrahentId { get; set; }
    // VARIANT-like, as under COM: the callers assign these through an object-typed value.
    public object? Uwagi { get; set; }
    public object? MagazynId { get; set; }
    public Pozycje Pozycje { get; }
    public int Identyfikator { get; private set; }
    public string NumerPelny { get; private set; } = "";

    public void Zapisz()
    {
        if (Pozycje.Lista.Count == 0) throw Dodatki.Blad("Dokument nie ma pozycji.");
        var dzis = DateTime.Today;
        using var c = _s.Polacz();
        var nr = 0;
        using (var r = Subiekt.Polecenie(c, "SELECT dok_NrPelny FROM dok__Dokument WHERE dok_Typ = 15 AND dok_NrPelny LIKE @p0",
                   $"ZD %/{dzis.Year}").ExecuteReader())
            while (r.Read())
                if (int.TryParse(r.GetString(0).Substring(3).Split('/')[0], out var n)) nr = Math.Max(nr, n);
        NumerPelny = $"ZD {nr + 1}/{dzis.Year}";
        Subiekt.Polecenie(c, "INSERT INTO dok__Dokument (dok_Typ, dok_DataWyst, dok_MagId, dok_PlatnikId, dok_OdbiorcaId, dok_NrPelny, dok_Uwagi) " +
                             "VALUES (15, @p0, @p1, @p2, @p2, @p3, @p4)",
            dzis, MagazynId is null ? null : Convert.ToInt32(MagazynId, CultureInfo.InvariantCulture), KontrahentId, NumerPelny,
            Convert.ToString(Uwagi, CultureInfo.InvariantCulture)).ExecuteNonQuery();
        Identyfikator = Convert.ToInt32(Subiekt.Polecenie(c, "SELECT MAX(dok_Id) FROM dok__Dokument WHERE dok_Typ = 15 AND dok_NrPelny = @p0",
            NumerPelny).ExecuteScalar(), CultureInfo.InvariantCulture);
        foreach (var p in Pozycje.Lista)
            Subiekt.Polecenie(c, "INSERT INTO dok_Pozycja (ob_DokHanId, ob_TowId, ob_Znak, ob_IloscMag, ob_Ilosc, ob_Jm, ob_Opis) " +
                                 "VALUES (@p0, @p1, 1, @p2, @p3, @p4, @p5)",
                Identyfikator, p.TwId, (decimal)p.IloscJm * p.Przelicznik(), (decimal)p.IloscJm, p.Jm,
                Convert.ToString(p.Uwagi, CultureInfo.InvariantCulture)).ExecuteNonQuery();
    }

    public void Zamknij() { }
}

[ComVisible(true)]
public class Pozycje
{
    private readonly Subiekt _s;
    internal readonly List<Pozycja> Lista = new();
    internal Pozycje(Subiekt s) => _s = s;

    /// <summary>A line of the product, in its base unit until JednostkaMiary is set.</summary>
    public Pozycja Dodaj(int twId)
    {
        var p = new Pozycja(twId, _s.Towary.Wczytaj(twId));
        Lista.Add(p);
        return p;
    }
}

[ComVisible(true)]
public class Pozycja
{
    private readonly Towar _towar;
    internal readonly int TwId;
    internal Pozycja(int twId, Towar towar)
    {
        TwId = twId;
        _towar = towar;
        JednostkaMiary = towar.Miary.Podstawowa;
    }

    public string JednostkaMiary { get; set; }
    public double IloscJm { get; set; }
    public object? Uwagi { get; set; }
    internal string Jm => JednostkaMiary.Trim();

    /// <summary>Base units in one line unit: 1 for the base unit, else the factor from tw_JednMiary.</summary>
    internal decimal Przelicznik()
    {
        if (string.Equals(Jm, _towar.Miary.Podstawowa.Trim(), StringComparison.OrdinalIgnoreCase)) return 1m;
        var m = _towar.Miary.Lista.FirstOrDefault(x => string.Equals(x.Kod.Trim(), Jm, StringComparison.OrdinalIgnoreCase))
                ?? throw Dodatki.Blad($"Towar „{_towar.Symbol}” nie ma jednostki „{Jm}”.");
        return (decimal)m.Przelicznik;
    }
}
