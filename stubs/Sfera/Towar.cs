// Stand-in for Subiekt GT's Sfera product objects (Towary, Towar, its unit collection Miary): a product
// card read from tw__Towar and tw_JednMiary, written back by Zapisz.
using System.Globalization;
using System.Runtime.InteropServices;

namespace Sfera;

[ComVisible(true)]
public class Towary
{
    private readonly Subiekt _s;
    internal Towary(Subiekt s) => _s = s;

    public bool Istnieje(int id)
    {
        using var c = _s.Polacz();
        return Subiekt.Polecenie(c, "SELECT COUNT(*) FROM tw__Towar WHERE tw_Id = @p0", id).ExecuteScalar() is { } n
               && Convert.ToInt32(n, CultureInfo.InvariantCulture) > 0;
    }

    public Towar Wczytaj(int id) => new(_s, id);
}

[ComVisible(true)]
public class Towar
{
    private readonly Subiekt _s;
    private readonly int _id;

    internal Towar(Subiekt s, int id)
    {
        _s = s;
        _id = id;
        using var c = s.Polacz();
        using (var r = Subiekt.Polecenie(c, "SELECT tw_Symbol, tw_Nazwa, tw_JednMiary, tw_JednMiaryZak, tw_JednMiaryZakInna, " +
                   "tw_JednMiarySprz, tw_JednMiarySprzInna FROM tw__Towar WHERE tw_Id = @p0", id).ExecuteReader())
        {
            if (!r.Read()) throw Dodatki.Blad($"Towar id={id} nie istnieje.");
            string S(int i) => r.IsDBNull(i) ? "" : r.GetString(i);
            Symbol = S(0);
            Nazwa = S(1);
            Miary = new Miary(S(2));
            ZakupJm = S(3);
            ZakupJmInna = r.GetInt32(4) != 0;
            SprzedazJm = S(5);
            SprzedazJmInna = r.GetInt32(6) != 0;
        }
        using var u = Subiekt.Polecenie(c, "SELECT jm_IdJednMiary, jm_Przelicznik FROM tw_JednMiary WHERE jm_IdTowar = @p0 " +
                                           "ORDER BY jm_Przelicznik, jm_IdJednMiary", id).ExecuteReader();
        while (u.Read())
            Miary.Dodaj(u.GetString(0)).Przelicznik = (double)u.GetDecimal(1);
    }

    public string Symbol { get; }
    public string Nazwa { get; }
    public Miary Miary { get; }
    public string ZakupJm { get; set; }
    public bool ZakupJmInna { get; set; }
    public string SprzedazJm { get; set; }
    public bool SprzedazJmInna { get; set; }

    /// <summary>Writes the units (tw_JednMiary) and the purchase/sales unit roles (tw__Towar).</summary>
    public void Zapisz()
    {
        using var c = _s.Polacz();
        Subiekt.Polecenie(c, "DELETE FROM tw_JednMiary WHERE jm_IdTowar = @p0", _id).ExecuteNonQuery();
        foreach (var m in Miary.Lista)
            Subiekt.Polecenie(c, "INSERT INTO tw_JednMiary (jm_IdTowar, jm_IdJednMiary, jm_Przelicznik) VALUES (@p0, @p1, @p2)",
                _id, m.Kod, (decimal)m.Przelicznik).ExecuteNonQuery();
        Subiekt.Polecenie(c, "UPDATE tw__Towar SET tw_JednMiaryZak = @p1, tw_JednMiaryZakInna = @p2, tw_JednMiarySprz = @p3, " +
                             "tw_JednMiarySprzInna = @p4 WHERE tw_Id = @p0", _id, ZakupJm, ZakupJmInna, SprzedazJm, SprzedazJmInna)
            .ExecuteNonQuery();
    }

    public void Zamknij() { }
}

/// <summary>The product's units besides the base one; elements are numbered from 1.</summary>
[ComVisible(true)]
public class Miary
{
    internal readonly List<Miara> Lista = new();
    internal Miary(string podstawowa) => Podstawowa = podstawowa;

    public string Podstawowa { get; }
    public int Liczba => Lista.Count;
    public Miara Element(int i) => Lista[i - 1];
    public Miara Wczytaj(int i) => Lista[i - 1];
    public bool Istnieje(string kod) => Lista.Any(m => string.Equals(m.Kod.Trim(), kod?.Trim(), StringComparison.OrdinalIgnoreCase));

    public Miara Dodaj(string kod)
    {
        var m = new Miara(this) { Kod = kod };
        Lista.Add(m);
        return m;
    }
}

[ComVisible(true)]
public class Miara
{
    private readonly Miary _miary;
    internal Miara(Miary miary) => _miary = miary;

    public string Kod { get; set; } = "";
    public double Przelicznik { get; set; } = 1;
    public void Usun() => _miary.Lista.Remove(this);
}
