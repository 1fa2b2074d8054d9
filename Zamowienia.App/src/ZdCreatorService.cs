/*
 * Creates one purchase-order document per supplier from the selected suggestion rows and returns a
 * summary of each saved document. CreateOrdersAsync filters and groups the rows, resolves an
 * optional warehouse once (its symbol from the options, its id through a SQL lookup), then
 * creates, fills, saves and closes each document inside the shared session. Document and line
 * objects are late-bound through dynamic, so optional properties are set through helpers that try
 * alternative member names and swallow binder failures. ResolveLineQty decides unit and quantity
 * for each line and is reused by the remarks builders so the texts match the saved lines.
 */
using Microsoft.Data.SqlClient;
using Microsoft.CSharp.RuntimeBinder;
using System.Collections.Concurrent;
using System.Linq;

namespace Zamowienia.App;

/// <summary>
/// Tworzenie dokumentów ZD w Subiekcie przez Sferę: po jednym dokumencie na dostawcę,
/// z pozycjami w jednostce zakupu lub podstawowej, uwagami i opcjonalnym magazynem, <c>Zapisz</c>.
/// </summary>
public sealed class ZdCreatorService
{
    /// <summary>
    /// Every document operation goes through this session; the options supply warehouse, remarks
    /// and connection settings.
    /// </summary>
    private readonly SubiektSferaSession _session;
    private readonly AnalizaOptions _analiza;
    private readonly SubiektOptions _subiekt;

    public ZdCreatorService(
        SubiektSferaSession session,
        AnalizaOptions analiza,
        SubiektOptions subiekt)
    {
        _session = session;
        _analiza = analiza;
        _subiekt = subiekt;
    }

    /// <summary>Tworzy po jednym ZD na dostawcę dla każdej grupy wybranych, niezerowych pozycji.</summary>
    public async Task<IReadOnlyList<ZdUtworzony>> CreateOrdersAsync(
        IReadOnlyList<TowarDoZamowienia> items,
        IProgress<ProgressReport>? progress = null,
        CancellationToken ct = default)
    {
        // Rows need to be selected, have a positive supplier id and a positive quantity. Groups
        // are ordered by the first row's supplier symbol, with null symbols sorted first.
        var groups = items
            .Where(i => i.Wybrany
                && i.DostawcaId is > 0
                && i.IloscSugerowana > 0m)
            .GroupBy(i => i.DostawcaId!.Value)
            .OrderBy(g => g.First().DostawcaSymbol)
            .ToList();

        // The warehouse is resolved once and applied to every document. When the symbol is found
        // but no active warehouse matches, magId stays null and only the remarks mention the
        // symbol.
        var magSymbol = ResolveMagazynZdSymbol();
        int? magId = string.IsNullOrWhiteSpace(magSymbol)
            ? null
            : await ResolveMagazynIdAsync(magSymbol, ct).ConfigureAwait(false);

        var created = new List<ZdUtworzony>();
        var total = groups.Count;
        var idx = 0;

        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();
            idx++;

            var dostawcaId = group.Key;
            var lines = group.ToList();
            var symbol = lines[0].DostawcaSymbol ?? dostawcaId.ToString();

            // Before a document is built, Current is the count already done (idx - 1); after
            // saving it becomes idx, so a consumer sees 0..total.
            progress?.Report(new ProgressReport
            {
                Etap = "generowanie",
                Message = $"ZD dla {symbol} ({idx}/{total})…",
                Current = idx - 1,
                Total = total
            });

            var uwagi = BuildDocumentUwagi(lines, magSymbol);

            // Each supplier gets one session call that creates, fills and saves its document, so a
            // failure stops the loop with the earlier documents already saved.
            var utworzony = await _session.InvokeAsync(sub =>
            {
                dynamic zd = CreateZd(sub);
                try
                {
                    zd.KontrahentId = dostawcaId;
                    TrySet(zd, "Uwagi", uwagi);
                    if (magId.HasValue)
                    {
                        // If the MagazynId property cannot be set, the Magazyn property is tried
                        // with the same id.
                        if (!TrySet(zd, "MagazynId", magId.Value))
                            TrySet(zd, "Magazyn", magId.Value);
                    }

                    foreach (var line in lines)
                    {
                        var (jm, qty) = ResolveLineQty(line);
                        dynamic poz = zd.Pozycje.Dodaj(line.TwId);
                        TrySetJm(poz, jm);
                        // The late-bound quantity property takes a double, so the decimal is
                        // converted here.
                        poz.IloscJm = (double)qty;
                        TrySet(poz, "Uwagi", BuildLineUwagi(line, jm, qty));
                    }

                    zd.Zapisz();
                    // The id and full number are read after Zapisz.
                    return new ZdUtworzony(
                        dostawcaId,
                        symbol,
                        (int)zd.Identyfikator,
                        (string)zd.NumerPelny,
                        lines.Count);
                }
                finally
                {
                    // The document is closed whether saving succeeded or threw; errors from
                    // closing are swallowed so they neither hide the original exception nor
                    // discard the result.
                    try { zd.Zamknij(); } catch { /* best-effort */ }
                }
            }, ct);

            created.Add(utworzony);
            progress?.Report(new ProgressReport
            {
                Etap = "generowanie",
                Message = "Utworzono " + utworzony.NumerPelny,
                Current = idx,
                Total = total
            });
        }

        return created;
    }

    private string? ResolveMagazynZdSymbol()
    {
        // An explicit ZD warehouse wins; otherwise the first non-blank entry of Magazyny is used,
        // and null means no warehouse.
        if (!string.IsNullOrWhiteSpace(_analiza.MagazynZd))
            return _analiza.MagazynZd.Trim();
        return _analiza.Magazyny?
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?
            .Trim();
    }

    private async Task<int?> ResolveMagazynIdAsync(string symbol, CancellationToken ct)
    {
        await using var conn = new SqlConnection(_subiekt.ResolveConnectionString());
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only active warehouses match; no row gives null.
        cmd.CommandText = "SELECT TOP 1 mag_Id FROM sl_Magazyn WHERE mag_Status=1 AND mag_Symbol=@s";
        cmd.Parameters.AddWithValue("@s", symbol);
        var raw = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return raw is null or DBNull ? null : Convert.ToInt32(raw);
    }

    /// <summary>JM i ilość pozycji ZD: jednostka zakupu przy przeliczniku &gt; 1, w przeciwnym razie jednostka podstawowa.</summary>
    internal static (string Jm, decimal Qty) ResolveLineQty(TowarDoZamowienia line)
    {
        // A blank base unit defaults to "szt.", so the returned unit is never blank.
        var podst = string.IsNullOrWhiteSpace(line.JednPodstawowa) ? "szt." : line.JednPodstawowa.Trim();
        var zakupu = string.IsNullOrWhiteSpace(line.JednZakupu) ? "" : line.JednZakupu.Trim();
        var przelicznik = line.PrzelicznikOpakowania;

        // The purchase unit is used only when the factor exceeds 1 and the unit differs from the
        // base unit, ignoring case.
        if (przelicznik > 1m
            && !string.IsNullOrEmpty(zakupu)
            && !string.Equals(zakupu, podst, StringComparison.OrdinalIgnoreCase))
        {
            // Example: 25 with factor 12 gives 2.0833; 24 with factor 12 divides evenly and yields
            // exactly 2. A result rounded down to 0 is raised to 1.
            var qty = decimal.Round(line.IloscSugerowana / przelicznik, 4, MidpointRounding.AwayFromZero);
            if (qty <= 0m) qty = 1m;
            if (line.IloscSugerowana % przelicznik == 0m)
                qty = line.IloscSugerowana / przelicznik;
            return (zakupu, qty);
        }

        return (podst, line.IloscSugerowana);
    }

    private string BuildDocumentUwagi(IReadOnlyList<TowarDoZamowienia> lines, string? magSymbol)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(_analiza.UwagiPrefix))
            parts.Add(_analiza.UwagiPrefix.Trim());
        // Local time is used.
        parts.Add($"{DateTime.Now:yyyy-MM-dd HH:mm}");
        if (!string.IsNullOrWhiteSpace(magSymbol))
            parts.Add("mag. " + magSymbol);
        if (_analiza.UwzglednijSezonowosc)
            parts.Add("horyzont " + _analiza.FormatHoryzontOpis(_analiza.DataReferencyjna));
        parts.Add($"{lines.Count} poz.");
        // At most the first three distinct units, ignoring case, are listed, e.g. "JM: szt./op.".
        var jms = lines
            .Select(l => ResolveLineQty(l).Jm)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3);
        parts.Add("JM: " + string.Join("/", jms));
        return string.Join(" | ", parts);
    }

    private static string BuildLineUwagi(TowarDoZamowienia line, string jm, decimal qty)
    {
        // The pack note depends only on the factor, so it also appears when ResolveLineQty fell
        // back to the base unit; the factor is printed with no decimals.
        if (line.PrzelicznikOpakowania > 1m)
            return $"{line.Symbol}: {qty:0.####} {jm} (opak. ×{line.PrzelicznikOpakowania:0})";
        return $"{line.Symbol}: {qty:0.####} {jm}";
    }

    /// <summary>Ustawia property na obiekcie LateBind — zwraca <c>false</c> przy błędzie lub nieznanej nazwie.</summary>
    private static bool TrySet(object target, string prop, object value)
    {
        try
        {
            dynamic d = target;
            // Only these three property names are supported; any other name returns false without
            // touching the object, and any exception, including a binder failure, also returns
            // false.
            switch (prop)
            {
                case "Uwagi":
                    d.Uwagi = value;
                    break;
                case "MagazynId":
                    d.MagazynId = value;
                    break;
                case "Magazyn":
                    d.Magazyn = value;
                    break;
                default:
                    return false;
            }
            return true;
        }
        catch { return false; }
    }

    private static void TrySetJm(object poz, string jm)
    {
        if (string.IsNullOrWhiteSpace(jm)) return;
        // Alternative unit property names are tried in order, stopping at the first one that
        // accepts the value.
        try { dynamic d = poz; d.JednostkaMiary = jm; return; } catch { /* alt */ }
        try { dynamic d = poz; d.Jm = jm; return; } catch { /* alt */ }
        try { dynamic d = poz; d.SymbolJm = jm; } catch { /* brak rzutowania */ }
    }

    private static object CreateZd(object subiekt)
    {
        // The manager's creation method is tried first; on any exception the document collection's
        // Dodaj is called with the ZD kind constant.
        try
        {
            dynamic d = subiekt;
            dynamic mgr = d.SuDokumentyManager;
            return mgr.DodajZD();
        }
        catch
        {
            dynamic d = subiekt;
            return d.Dokumenty.Dodaj(InsERTGtConstants.DokumentZD);
        }
    }
}
