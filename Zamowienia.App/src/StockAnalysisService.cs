/*
 * Builds a list of stock items to reorder, with suggested quantities, from a SQL Server database.
 * It first turns the configured warehouse symbols into ids, then builds SQL fragments from the
 * analysis options. It fills the temp tables #Towary, #Sprz, #Zk and #Kand in that order on one
 * connection and command, each batch reading the one before. A final query adds the latest
 * supplier, the largest pack unit, optional in-transit and open-order quantities to each
 * candidate. Each row then goes through a seasonal filter and a quantity calculation in C#.
 * Progress is reported in eight steps, and cancellation is checked at each step.
 */
using Microsoft.Data.SqlClient;

namespace Zamowienia.App;

public sealed class StockAnalysisService
{
    private readonly SubiektOptions _subiekt;
    private readonly AnalizaOptions _analiza;

    /// <summary>
    /// Both option objects are kept by reference and read again on each analysis run. The subiekt
    /// options supply the connection string for both connections opened per run.
    /// </summary>
    public StockAnalysisService(SubiektOptions subiekt, AnalizaOptions analiza)
    {
        _subiekt = subiekt;
        _analiza = analiza;
    }

    /// <summary>
    /// Returns the surviving rows ordered by supplier symbol, then item symbol. Diagnostics hold
    /// the read and supplier counts.
    /// </summary>
    public async Task<AnalysisResult> FindItemsToOrderAsync(IProgress<ProgressReport>? progress = null, CancellationToken ct = default)
    {
        await ReportAsync(progress, "Magazyny…", 0, 8, ct);
        // Null means no warehouse filter was configured. Otherwise this is the list of matching
        // active ids, and the call throws if none match.
        var magazyny = await ResolveMagazynIdsAsync(ct);

        // Picks which stock column is summed into StanUzywany. Any metric other than the two
        // listed falls back to the Dostepne column.
        var stockExpr = _analiza.MetrykaStanu switch
        {
            StockMetric.Stan => "ISNULL(v.Stan, 0)",
            StockMetric.StanRezerwacja => "ISNULL(v.Rezerwacja, 0)",
            _ => "ISNULL(v.Dostepne, 0)",
        };

        // With no configured warehouses, stock is summed over every warehouse whose mag_Status is
        // 1, instead of over an explicit id list.
        var magIn = magazyny == null
            ? "EXISTS (SELECT 1 FROM sl_Magazyn mx WITH (NOLOCK) WHERE mx.mag_Id = v.st_MagId AND mx.mag_Status = 1)"
            : $"v.st_MagId IN ({string.Join(",", magazyny)})";

        // Sales and order rows are limited to the selected warehouses only when the option is on
        // and a list exists. Otherwise "1=1" keeps the surrounding WHERE clause valid.
        var sprzMag = _analiza.FiltrujSprzedazPoMagazynie && magazyny != null
            ? $"d.dok_MagId IN ({string.Join(",", magazyny)})"
            : "1=1";

        var zkMag = _analiza.FiltrujSprzedazPoMagazynie && magazyny != null
            ? $"zk.dok_MagId IN ({string.Join(",", magazyny)})"
            : "1=1";

        // Used only by the optional in-transit subquery of the final query, with the same two
        // modes as the stock filter.
        var znanyMag = magazyny == null
            ? "EXISTS (SELECT 1 FROM sl_Magazyn mx WITH (NOLOCK) WHERE mx.mag_Id = d2.dok_MagId AND mx.mag_Status = 1)"
            : $"d2.dok_MagId IN ({string.Join(",", magazyny)})";

        // An empty type list falls back to the fixed list shown here.
        var typySprz = _analiza.TypyDokumentowSprzedazy.Count > 0
            ? string.Join(",", _analiza.TypyDokumentowSprzedazy)
            : "2,21,4,6";

        var tylkoTowary = _analiza.TylkoTowary ? "AND t.tw_Rodzaj = 1" : "";
        var odejmijZd = _analiza.OdejmijOtwarteZd;
        // The reference date decides the horizon months. The sales window in SQL is still counted
        // back from the server's GETDATE.
        var referencja = _analiza.DataReferencyjna?.Date ?? DateTime.Today;
        var horyzont = _analiza.ResolveHoryzontMiesiecy(referencja);
        // Clamped to 1 so the horizon average below never divides by zero.
        var dlugoscHoryzontu = Math.Max(1, horyzont.Count);
        var horyzontIn = string.Join(",", horyzont);
        var horyzontOpis = _analiza.FormatHoryzontOpis(referencja);
        // Month numbers index MiesRom directly; for example, a horizon of 11, 12, 1 gives
        // "XI-XII-I".
        var horyzontMies = string.Join("-", horyzont.Select(m => MiesRom[m]));
        horyzontOpis = $"{horyzontOpis} (mies. {horyzontMies}, wyprz. {_analiza.WyprzedzenieMiesiecy} mies.)";

        // When enabled, a supplier document counts only if its NIP is non-empty after dashes and
        // spaces are stripped, contains no '*', and its name does not start with KONTENER.
        var dostawcaNip = _analiza.TylkoDostawcyZNip
            ? """
              AND NULLIF(LTRIM(RTRIM(REPLACE(REPLACE(ISNULL(aNip.adr_NIP, ''), '-', ''), ' ', ''))), '') IS NOT NULL
              AND aNip.adr_NIP NOT LIKE '%*%'
              AND ISNULL(aNip.adr_Nazwa, '') NOT LIKE 'KONTENER%'
              """
            : "";

        // At least 1 day, because it is both the SQL look-back window and the divisor for monthly
        // averages.
        var nDni = Math.Max(1, _analiza.DniSprzedazy);
        // A zero or negative setting becomes one month of stock.
        var miesiaceZapasu = _analiza.MiesiaceZapasu <= 0 ? 1m : _analiza.MiesiaceZapasu;
        // Negative thresholds become 0, and a 0 threshold switches the seasonal test to "any
        // horizon sales at all".
        var minUdzialH = Math.Max(0m, _analiza.MinUdzialHoryzontuProcent);

        // All batches must share this connection, because #temp tables exist only for the session
        // that created them.
        await using var conn = new SqlConnection(_subiekt.ResolveConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 300;

        // Drops leftover temp tables, then sums stock per item over the chosen warehouses. The
        // LEFT JOIN keeps items with no stock rows, and their sums come out as 0. Blocked and
        // deleted items are excluded.
        await ExecAsync(cmd, progress, "Kartoteka i stany magazynowe…", 1, 8, ct, $@"SET NOCOUNT ON;
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
IF OBJECT_ID('tempdb..#Towary') IS NOT NULL DROP TABLE #Towary;
IF OBJECT_ID('tempdb..#Sprz') IS NOT NULL DROP TABLE #Sprz;
IF OBJECT_ID('tempdb..#Zk') IS NOT NULL DROP TABLE #Zk;
IF OBJECT_ID('tempdb..#Kand') IS NOT NULL DROP TABLE #Kand;

SELECT
    t.tw_Id,
    t.tw_Symbol,
    t.tw_Nazwa,
    t.tw_JednMiary,
    ISNULL(t.tw_StanMin, 0) AS StanMin,
    ISNULL(SUM(v.Stan), 0) AS Stan,
    ISNULL(SUM(v.Rezerwacja), 0) AS StanRez,
    ISNULL(SUM({stockExpr}), 0) AS StanUzywany
INTO #Towary
FROM tw__Towar t WITH (NOLOCK)
LEFT JOIN dbo.vwTowar v ON v.tw_Id = t.tw_Id
  AND v.st_MagId IS NOT NULL
  AND ({magIn})
WHERE t.tw_Zablokowany = 0
  AND ISNULL(t.tw_Usuniety, 0) = 0
  {tylkoTowary}
GROUP BY t.tw_Id, t.tw_Symbol, t.tw_Nazwa, t.tw_JednMiary, t.tw_StanMin;

CREATE CLUSTERED INDEX CX_Towary ON #Towary (tw_Id);");

        // Net quantity uses ob_Znak, so signed lines can cancel out, and HAVING keeps only items
        // with positive net sales. The horizon part matches on month number in any year of the
        // window.
        await ExecAsync(cmd, progress, "Sprzedaż z ostatnich 365 dni — to może chwilę potrwać…", 2, 8, ct, $@"SELECT
    p.ob_TowId AS TwId,
    SUM(p.ob_Znak * p.ob_IloscMag) AS Ilosc,
    SUM(CASE WHEN MONTH(d.dok_DataWyst) IN ({horyzontIn})
             THEN p.ob_Znak * p.ob_IloscMag ELSE 0 END) AS IloscHoryzont,
    MAX(d.dok_DataWyst) AS OstatniaFs
INTO #Sprz
FROM #Towary k
INNER JOIN dok_Pozycja p WITH (NOLOCK) ON p.ob_TowId = k.tw_Id
INNER JOIN dok__Dokument d WITH (NOLOCK) ON d.dok_Id = p.ob_DokHanId
WHERE d.dok_Typ IN ({typySprz})
  AND d.dok_Status <> 2
  AND d.dok_DataWyst >= DATEADD(DAY, -{nDni}, CAST(GETDATE() AS date))
  AND ({sprzMag})
GROUP BY p.ob_TowId
HAVING SUM(p.ob_Znak * p.ob_IloscMag) > 0;

CREATE CLUSTERED INDEX CX_Sprz ON #Sprz (TwId);");

        // Sums unsigned dok_Typ 16 line quantities over the same window and warehouse filter, with
        // the same horizon split as #Sprz.
        await ExecAsync(cmd, progress, "Zamówienia od klientów (ZK)…", 3, 8, ct, $@"SELECT
    p.ob_TowId AS TwId,
    SUM(p.ob_IloscMag) AS Ilosc,
    SUM(CASE WHEN MONTH(zk.dok_DataWyst) IN ({horyzontIn})
             THEN p.ob_IloscMag ELSE 0 END) AS IloscHoryzont
INTO #Zk
FROM #Towary k
INNER JOIN dok_Pozycja p WITH (NOLOCK) ON p.ob_TowId = k.tw_Id
INNER JOIN dok__Dokument zk WITH (NOLOCK) ON zk.dok_Id = p.ob_DokHanId
WHERE zk.dok_Typ = 16
  AND zk.dok_Status <> 2
  AND zk.dok_DataWyst >= DATEADD(DAY, -{nDni}, CAST(GETDATE() AS date))
  AND ({zkMag})
GROUP BY p.ob_TowId
HAVING SUM(p.ob_IloscMag) > 0;

CREATE CLUSTERED INDEX CX_Zk ON #Zk (TwId);");

        // An item becomes a candidate if it sold, was ordered, has no usable stock, or is below a
        // positive minimum. All others are dropped before the heavier per-item lookups.
        await ExecAsync(cmd, progress, "Wybór towarów do uzupełnienia…", 4, 8, ct, @"SELECT
    k.tw_Id,
    k.tw_Symbol,
    k.tw_Nazwa,
    k.tw_JednMiary,
    k.StanMin,
    k.Stan,
    k.StanRez,
    k.StanUzywany,
    ISNULL(sp.Ilosc, 0) AS IloscSprzedana,
    ISNULL(sp.IloscHoryzont, 0) AS IloscHoryzont,
    ISNULL(z.Ilosc, 0) AS IloscZk,
    ISNULL(z.IloscHoryzont, 0) AS IloscZkHoryzont,
    sp.OstatniaFs
INTO #Kand
FROM #Towary k
LEFT JOIN #Sprz sp ON sp.TwId = k.tw_Id
LEFT JOIN #Zk z ON z.TwId = k.tw_Id
WHERE ISNULL(sp.Ilosc, 0) > 0
   OR ISNULL(z.Ilosc, 0) > 0
   OR k.StanUzywany <= 0
   OR (k.StanMin > 0 AND k.StanUzywany < k.StanMin);

CREATE CLUSTERED INDEX CX_Kand ON #Kand (tw_Id);");

        // Only reports progress; the next query is built here and runs when the reader opens.
        await ReportAsync(progress, "Dostawcy (FZ), ZD w drodze, otwarte ZK…", 5, 8, ct);

        // Column order is fixed, because the loop reads by ordinal. fz takes the newest dok_Typ 1
        // document, using the payer or else the recipient, with ties broken by dok_Id. opak takes
        // the largest conversion factor above 1. zd counts dok_Typ 15 quantities dated after that
        // newest document, and is added only when subtraction is on; otherwise IloscNaZd is a
        // money 0, so GetDecimal still works. zkOpen counts dok_Typ 16 quantities dated after the
        // last sale, or since 1900 if there was none.
        cmd.CommandText = $"""
            SELECT
                k.tw_Id,
                k.tw_Symbol,
                k.tw_Nazwa,
                fz.DostawcaId,
                kh.kh_Symbol,
                adr.adr_Nazwa,
                k.Stan,
                k.StanRez,
                k.StanUzywany,
                k.IloscSprzedana,
                {(odejmijZd ? "ISNULL(zd.Ilosc, 0)" : "CAST(0 AS money)")} AS IloscNaZd,
                k.tw_JednMiary,
                opak.JmOpak,
                ISNULL(opak.Przelicznik, 1) AS Przelicznik,
                k.IloscHoryzont,
                k.StanMin,
                k.IloscZk,
                k.IloscZkHoryzont,
                ISNULL(zkOpen.Ilosc, 0) AS ZkOtwarte
            FROM #Kand k
            OUTER APPLY (
                SELECT TOP (1)
                    COALESCE(d.dok_PlatnikId, d.dok_OdbiorcaId) AS DostawcaId,
                    d.dok_DataWyst AS OstatniaFz
                FROM dok_Pozycja p WITH (NOLOCK)
                INNER JOIN dok__Dokument d WITH (NOLOCK) ON d.dok_Id = p.ob_DokHanId
                INNER JOIN adr__Ewid aNip WITH (NOLOCK)
                    ON aNip.adr_IdObiektu = COALESCE(d.dok_PlatnikId, d.dok_OdbiorcaId)
                   AND aNip.adr_TypAdresu = 1
                WHERE p.ob_TowId = k.tw_Id
                  AND d.dok_Typ = 1
                  AND d.dok_Status <> 2
                  AND COALESCE(d.dok_PlatnikId, d.dok_OdbiorcaId) IS NOT NULL
                  {dostawcaNip}
                ORDER BY d.dok_DataWyst DESC, d.dok_Id DESC
            ) fz
            OUTER APPLY (
                SELECT TOP (1)
                    LTRIM(RTRIM(CAST(jm.jm_IdJednMiary AS nvarchar(20)))) AS JmOpak,
                    jm.jm_Przelicznik AS Przelicznik
                FROM tw_JednMiary jm WITH (NOLOCK)
                WHERE jm.jm_IdTowar = k.tw_Id
                  AND jm.jm_Przelicznik IS NOT NULL
                  AND jm.jm_Przelicznik > 1
                ORDER BY jm.jm_Przelicznik DESC
            ) opak
            {(odejmijZd ? $"""
            OUTER APPLY (
                SELECT SUM(p.ob_IloscMag) AS Ilosc
                FROM dok_Pozycja p WITH (NOLOCK)
                INNER JOIN dok__Dokument d2 WITH (NOLOCK) ON d2.dok_Id = p.ob_DokHanId
                WHERE p.ob_TowId = k.tw_Id
                  AND d2.dok_Typ = 15
                  AND d2.dok_Status <> 2
                  AND fz.OstatniaFz IS NOT NULL
                  AND d2.dok_DataWyst > fz.OstatniaFz
                  AND ({znanyMag})
            ) zd
            """ : "")}
            OUTER APPLY (
                SELECT SUM(p.ob_IloscMag) AS Ilosc
                FROM dok_Pozycja p WITH (NOLOCK)
                INNER JOIN dok__Dokument zk WITH (NOLOCK) ON zk.dok_Id = p.ob_DokHanId
                WHERE p.ob_TowId = k.tw_Id
                  AND zk.dok_Typ = 16
                  AND zk.dok_Status <> 2
                  AND zk.dok_DataWyst > ISNULL(k.OstatniaFs, '19000101')
                  AND ({zkMag})
            ) zkOpen
            LEFT JOIN kh__Kontrahent kh WITH (NOLOCK) ON kh.kh_Id = fz.DostawcaId
            LEFT JOIN adr__Ewid adr WITH (NOLOCK) ON adr.adr_IdObiektu = kh.kh_Id AND adr.adr_TypAdresu = 1
            WHERE 1=1
              {(_analiza.WymagajDostawcy ? "AND fz.DostawcaId IS NOT NULL" : "")}
            ORDER BY kh.kh_Symbol, k.tw_Symbol;
            """;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        await ReportAsync(progress, "Przetwarzanie pozycji…", 6, 8, ct);

        var lista = new List<TowarDoZamowienia>();
        var nRead = 0;
        var nPozaSezonem = 0;
        var nCritical = 0;
        while (await reader.ReadAsync(ct))
        {
            nRead++;
            // Extra progress every 40 rows. Cancellation here comes only through ReadAsync.
            if (nRead % 40 == 0)
                progress?.Report(
                    new ProgressReport { Etap = "analiza", Message = $"Przetwarzanie… {nRead} poz.", Current = 6, Total = 8 });

            var twId = reader.GetInt32(0);
            var symbol = reader.GetString(1);
            var nazwa = reader.IsDBNull(2) ? "" : reader.GetString(2);
            int? dostawcaId = reader.IsDBNull(3) ? null : reader.GetInt32(3);
            var dostSym = reader.IsDBNull(4) ? null : reader.GetString(4);
            var dostNaz = reader.IsDBNull(5) ? null : reader.GetString(5);
            var stan = reader.GetDecimal(6);
            var stanRez = reader.GetDecimal(7);
            var stanUzywany = reader.GetDecimal(8);
            // Columns 6 to 8 are read raw, so negative stock stays negative. Quantities read
            // through ReadQty become 0 when null or negative.
            var iloscSprzedana = ReadQty(reader, 9);
            var ilosciNaZd = ReadQty(reader, 10);
            var iloscHoryzont = ReadQty(reader, 14);
            var stanMin = ReadQty(reader, 15);
            var iloscZk = ReadQty(reader, 16);
            var iloscZkHoryzont = ReadQty(reader, 17);
            var zkOtwarte = ReadQty(reader, 18);

            // Converts window totals to 30-day rates; for example, 730 sold over 365 days gives 60
            // per month.
            var sredniaMies = iloscSprzedana <= 0 ? 0m : iloscSprzedana * 30m / nDni;
            var srednieZk = iloscZk <= 0 ? 0m : iloscZk * 30m / nDni;
            // The base rate is the larger of sales and orders, so an item ordered but not yet
            // invoiced still counts.
            var bazaProg = Math.Max(sredniaMies, srednieZk);
            var sprzHoryzont = Math.Max(iloscHoryzont, iloscZkHoryzont);
            var iloscOkno = Math.Max(iloscSprzedana, iloscZk);
            // Share of window quantity in horizon months; for example, 60 of 730 gives 8.2
            // percent.
            var udzial = iloscOkno > 0
                ? Math.Round(100m * sprzHoryzont / iloscOkno, 1)
                : 0m;
            var brakStanu = stanUzywany <= 0m;
            // Items with stock are skipped when their share is below the threshold, or, when the
            // threshold is 0, when they had no horizon quantity at all. Items without stock are
            // never skipped and are counted as critical instead.
            if (_analiza.UwzglednijSezonowosc && !brakStanu)
            {
                if (udzial < minUdzialH || (minUdzialH <= 0m && sprzHoryzont <= 0m))
                {
                    nPozaSezonem++;
                    continue;
                }
            }
            else if (_analiza.UwzglednijSezonowosc && brakStanu)
            {
                nCritical++;
            }

            // For example, 90 units across a 3-month horizon gives 30 per month. This can raise
            // the base only when seasonality is on.
            var srednieMiesH = sprzHoryzont > 0m ? sprzHoryzont / dlugoscHoryzontu : 0m;
            var bazaH = _analiza.UwzglednijSezonowosc
                ? Math.Max(bazaProg, srednieMiesH)
                : bazaProg;
            // For example, a base of 60 with 2 months of stock gives 120, and a positive minimum
            // above that replaces it.
            var celZapasu = bazaH * miesiaceZapasu;
            var wymagany = Math.Max(stanMin > 0m ? stanMin : 0m, celZapasu);
            // Subtracts physical Stan, not the chosen metric. For example, required 120, open
            // orders 10, stock 50 and in-transit 20 give 60.
            var potrzeba = wymagany + zkOtwarte - stan - ilosciNaZd;
            if (potrzeba <= 0m)
                continue;

            // A null factor, or one of 1 or less, is treated as single units, which turns pack
            // rounding off.
            var przelicznik = reader.IsDBNull(13)
                ? 1m
                : reader.GetDecimal(13);
            if (przelicznik <= 1m)
                przelicznik = 1m;

            // For example, 61.3 with a pack of 12 and both options on becomes 62, then 72.
            var suggested = potrzeba;
            if (_analiza.ZaokraglajDoPelnychIlosci)
                suggested = Math.Ceiling(suggested);
            if (_analiza.ZaokraglajDoOpakowania && przelicznik > 1m)
                suggested = RoundUpToPack(suggested, przelicznik);
            else if (_analiza.ZaokraglajDoPelnychIlosci)
                suggested = Math.Ceiling(suggested);
            // Drops tiny needs; for example, 0.4 survives only when some rounding lifts it to at
            // least 1.
            if (suggested < 1m)
                continue;

            var jmPodstawowa = reader.IsDBNull(11) ? "" : reader.GetString(11).Trim();
            var jmZakupu = reader.IsDBNull(12) ? "" : reader.GetString(12).Trim();

            // CelZapasu stores the required level including the minimum. SredniaMiesieczna stores
            // the non-seasonal base. Rows are preselected only when a supplier was found.
            lista.Add(new TowarDoZamowienia
            {
                TwId = twId,
                Symbol = symbol,
                Nazwa = nazwa,
                DostawcaId = dostawcaId,
                DostawcaSymbol = dostSym,
                DostawcaNazwa = dostNaz,
                Stan = stan,
                StanRez = stanRez,
                StanUzywany = stanUzywany,
                StanMin = stanMin,
                CelZapasu = Math.Round(wymagany, 2),
                IloscSprzedanaOkres = iloscSprzedana,
                IloscZkOkres = iloscZk,
                IloscZkOtwarte = zkOtwarte,
                SredniaMiesieczna = Math.Round(bazaProg, 2),
                SprzedazWHoryzoncie = Math.Round(sprzHoryzont, 2),
                UdzialHoryzontuProcent = udzial,
                HoryzontOpis = horyzontOpis,
                PozaSezonem = false,
                IloscNaOtwartychZd = ilosciNaZd,
                JednPodstawowa = jmPodstawowa,
                JednZakupu = string.IsNullOrEmpty(jmZakupu) ? jmPodstawowa : jmZakupu,
                PrzelicznikOpakowania = przelicznik,
                IloscSugerowana = suggested,
                Wybrany = dostawcaId != null
            });
        }

        // The first two diagnostic values are both the count of rows read.
        var nZDostawca = lista.Count(i => i.DostawcaId is > 0);
        var diag = new AnalysisDiagnostics(nRead, nRead, nZDostawca);

        // Final summary: counts of kept, out-of-season and critical rows, plus the months of stock
        // and the horizon description.
        await ReportAsync(progress,
            $"Gotowe — {lista.Count} poz.{(nPozaSezonem > 0 ? $", poza sezonem: {nPozaSezonem}" : "")}" +
            $"{(nCritical > 0 ? $", krytyczne (dostępne 0): {nCritical}" : "")}" +
            $" | zapas {miesiaceZapasu:0.#} mies. | horyzont: {horyzontOpis}",
            8, 8, ct);
        return new AnalysisResult(lista, diag);
    }

    /// <summary>Zaokrąglenie w górę do wielokrotności opakowania.</summary>
    public static decimal RoundUpToPack(decimal qty, decimal packSize)
    {
        // A pack size of 1 or less means plain ceiling. Otherwise, for example, 25 with a pack of
        // 12 gives ceiling(2.08) = 3, times 12 = 36; exact multiples stay as they are.
        if (packSize <= 1m)
            return Math.Ceiling(qty);
        return Math.Ceiling(qty / packSize) * packSize;
    }

    /// <summary>
    /// Index 0 is empty, so month numbers 1 to 12 map straight to numerals.
    /// </summary>
    private static readonly string[] MiesRom =
        ["", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII"];

    /// <summary>
    /// Null and negative values both become 0, so later maths never sees negative sales or orders.
    /// </summary>
    private static decimal ReadQty(SqlDataReader reader, int i)
    {
        if (reader.IsDBNull(i)) return 0;
        var v = reader.GetDecimal(i);
        return v < 0 ? 0 : v;
    }

    /// <summary>
    /// Throws before reporting if cancelled. Task.Yield makes the await finish asynchronously, so
    /// every progress step yields once.
    /// </summary>
    private static async Task ReportAsync(
        IProgress<ProgressReport>? progress, string message, int current, int total, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        progress?.Report(new ProgressReport { Etap = "analiza", Message = message, Current = current, Total = total });
        await Task.Yield();
    }

    /// <summary>
    /// Overwrites the shared command's text. The batches have no parameters, so nothing carries
    /// over between calls.
    /// </summary>
    private static async Task ExecAsync(
        SqlCommand cmd,
        IProgress<ProgressReport>? progress,
        string message,
        int current,
        int total,
        CancellationToken ct,
        string sql)
    {
        await ReportAsync(progress, message, current, total, ct);
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Uses a short-lived separate connection. Symbols go in as parameters, and any that match
    /// nothing are ignored as long as one matches.
    /// </summary>
    private async Task<List<int>?> ResolveMagazynIdsAsync(CancellationToken ct)
    {
        if (_analiza.Magazyny == null || _analiza.Magazyny.Count == 0)
            return null;

        await using var conn = new SqlConnection(_subiekt.ResolveConnectionString());
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();

        var symbole = _analiza.Magazyny
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .ToList();
        // Symbols that are all blank mean no filter, just like an empty list.
        if (symbole.Count == 0)
            return null;

        // Builds placeholders such as "@m0,@m1", one per symbol, bound in the loop below.
        var inList = string.Join(",", symbole.Select((_, i) => $"@m{i}"));

        cmd.CommandText = "SELECT mag_Id FROM sl_Magazyn WHERE mag_Status=1 AND mag_Symbol IN (" + inList + ")";
        for (var i = 0; i < symbole.Count; i++)
            cmd.Parameters.AddWithValue($"@m{i}", symbole[i]);

        var ids = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            ids.Add(r.GetInt32(0));

        // A non-empty filter that matches nothing stops the analysis, instead of quietly falling
        // back to all warehouses.
        if (ids.Count == 0)
            throw new InvalidOperationException("Żaden z podanych magazynów nie istnieje / nie jest aktywny.");

        return ids;
    }
}
