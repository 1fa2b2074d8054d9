/*
 * Builds a twelve-month sales series for one product, used as chart data. LoadAsync first creates
 * zero-filled month buckets, then runs one grouped SQL query over document lines and headers, and
 * overwrites each bucket whose year and month match a returned row. MonthlySalesInfo sums the
 * buckets for totals and shares, and each bucket formats its label with the Roman month names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zamowienia.App;

/// <summary>Sprzedaż produktu w rozbiciu na miesiące — źródło wykresu.
/// Liczone z dokumentów własnym zapytaniem SQL,
/// ten sam zestaw typów dok_Typ co pozostałe analizy.</summary>
public sealed class MonthSalesBucket
{
    public int Year { get; init; }
    public int Month { get; init; }
    public decimal Ilosc { get; init; }

    /// <summary>
    /// Month 3 with Year % 100 = 7 gives III'07; a month outside 1..12 falls back to month/year.
    /// </summary>
    public string Etykieta => Month is >= 1 and <= 12
        ? $"{ProductSalesInformator.NazwaMiesiaca(Month)}'{(Year % 100):00}"
        : $"{Month}/{Year}";
}

public sealed class MonthlySalesInfo
{
    public int TwId { get; init; }
    public string Symbol { get; init; } = "";
    public string Nazwa { get; init; } = "";
    public DateTime Od { get; init; }
    public DateTime Do { get; init; }
    public IReadOnlyList<MonthSalesBucket> Miesiace { get; init; } = Array.Empty<MonthSalesBucket>();

    public decimal Suma => Miesiace.Sum(m => m.Ilosc);

    /// <summary>
    /// Suma 200 and ilosc 50 give 25.0; a zero or negative sum returns 0.
    /// </summary>
    public decimal UdzialProcent(decimal ilosc)
        => Suma > 0 ? Math.Round(100m * ilosc / Suma, 1) : 0m;
}

public static class ProductSalesInformator
{
    /// <summary>
    /// Index 0 stays empty so month numbers index the array directly.
    /// </summary>
    private static readonly string[] MiesNazwy =
        { "", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII" };

    public static string NazwaMiesiaca(int m) => m is >= 1 and <= 12 ? MiesNazwy[m] : "";

    /// <summary>Ostatnie 12 miesięcy włącznie z miesiącem bieżącym (miesiące BEZ sprzedaży = 0),
    /// wyliczane z dok_Pozycja/dok__Dokument.</summary>
    public static async Task<MonthlySalesInfo> LoadAsync(SubiektOptions subiekt, AnalizaOptions analiza,
        int twId, string symbol, string nazwa, CancellationToken ct = default)
    {
        // The codes are spliced into the IN list of the query text; an empty configured list falls
        // back to the built-in set.
        var typy = analiza.TypyDokumentowSprzedazy.Count > 0
            ? string.Join(",", analiza.TypyDokumentowSprzedazy)
            : "2,21,4,6";

        var dzis = DateTime.Today;
        // If today is in month 3, od is the first day of month 4 a year earlier, so the span is
        // twelve months ending with the current one.
        var od = new DateTime(dzis.Year, dzis.Month, 1).AddMonths(-11);
        var doDnia = dzis; // włącznie z dziś, bez przyszłości

        // szkielet 12 miesięcy — żeby miesiące bez sprzedaży były wykreślone jako 0
        var buckets = new List<MonthSalesBucket>(12);
        for (var i = 0; i < 12; i++)
        {
            var d = od.AddMonths(i);
            buckets.Add(new MonthSalesBucket { Year = d.Year, Month = d.Month, Ilosc = 0 });
        }

        // Each line quantity is multiplied by ob_Znak so signed lines offset each other; the end
        // bound adds one day so all of today is included.
        var sql = @"SELECT YEAR(d.dok_DataWyst) AS Rok,
       MONTH(d.dok_DataWyst) AS Mc,
       SUM(p.ob_Znak * p.ob_IloscMag) AS Ilosc
FROM dok_Pozycja p WITH (NOLOCK)
INNER JOIN dok__Dokument d WITH (NOLOCK) ON d.dok_Id = p.ob_DokHanId
WHERE p.ob_TowId = @twId
  AND d.dok_Typ IN (" + typy + @")
  AND d.dok_Status <> 2
  AND d.dok_DataWyst >= @od
  AND d.dok_DataWyst < DATEADD(DAY, 1, @do)
GROUP BY YEAR(d.dok_DataWyst), MONTH(d.dok_DataWyst)";

        await using var conn = new SqlConnection(subiekt.ResolveConnectionString());
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 60;
        cmd.Parameters.AddWithValue("@twId", twId);
        cmd.Parameters.AddWithValue("@od", od);
        cmd.Parameters.AddWithValue("@do", doDnia);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var rok = reader.GetInt32(0);
            var mc = reader.GetInt32(1);
            var ilosc = reader.GetDecimal(2);
            // Buckets are replaced rather than mutated because Ilosc is init-only; break stops at
            // the single matching month.
            for (var i = 0; i < buckets.Count; i++)
                if (buckets[i].Year == rok && buckets[i].Month == mc)
                {
                    buckets[i] = new MonthSalesBucket { Year = rok, Month = mc, Ilosc = ilosc };
                    break;
                }
        }

        return new MonthlySalesInfo
        {
            TwId = twId,
            Symbol = symbol,
            Nazwa = nazwa,
            Od = od,
            Do = doDnia,
            Miesiace = buckets
        };
    }
}
