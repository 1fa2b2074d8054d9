/*
 * Loads and saves the set of measurement units of one product through a Sfera object model reached
 * via SubiektSferaSession. LoadAsync reads the base unit, the extra units with their factors and
 * the purchase and sale unit settings into a ProductUnitsEditModel. SaveAsync first checks the
 * edited model entirely in memory and throws InvalidOperationException before any session is
 * opened. Only after that does it sync the extra units and then write the purchase and sale units.
 * Both paths load the product by id, work on it, and close it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zamowienia.App;

/// <summary>Wiele jednostek miary na towarze.</summary>
public static class ProductUnitsService
{
    /// <summary>
    /// Opens a session just for this read and disposes it when the awaited call completes.
    /// </summary>
    public static async Task<ProductUnitsEditModel> LoadAsync(
        SubiektOptions subiekt, int twId, CancellationToken ct = default)
    {
        using var session = new SubiektSferaSession(subiekt);
        return await session.InvokeAsync(s => LoadViaSfera(s, twId), ct);
    }

    /// <summary>
    /// Rows marked IsPodstawowa are not written; only JednPodstawowa is used, as the reference that
    /// extras and role units are checked against.
    /// </summary>
    public static async Task SaveAsync(
        SubiektOptions subiekt, ProductUnitsEditModel model, CancellationToken ct = default)
    {
        string podst = (model.JednPodstawowa ?? "").Trim();
        if (string.IsNullOrEmpty(podst)) throw new InvalidOperationException("Brak jednostki podstawowej.");

        // Rows that are deleted, or whose symbol is blank after trimming, drop out here, so an
        // empty row is silently ignored rather than rejected.
        var extras = model.Units.Where(u => !u.IsPodstawowa && !u.Deleted)
            .Select(u => new ExtraUnit((u.OriginalSymbol ?? "").Trim(), (u.Symbol ?? "").Trim(), u.Przelicznik))
            .Where(u => !string.IsNullOrEmpty(u.Symbol))
            .ToList();

        foreach (var u in extras)
        {
            if (string.Equals(u.Symbol, podst, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"„{u.Symbol}” koliduje z jednostką podstawową.");
            // A factor of exactly 1 is rejected as well, so an extra unit must always hold more
            // than one base unit, e.g. 12.
            if (u.Przelicznik <= 1)
                throw new InvalidOperationException($"Jednostka „{u.Symbol}”: przelicznik musi być > 1 (ile szt. podstawowych w 1 opak.).");
        }
        // The duplicate check runs on trimmed symbols and ignores case, so "Kart" and "kart "
        // count as the same unit.
        if (extras.GroupBy(u => u.Symbol, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidOperationException("Zduplikowane symbole jednostek.");

        string zak = NormalizeRoleJm(model.JednZakupu, podst, extras, "zakupu");
        string spr = NormalizeRoleJm(model.JednSprzedazy, podst, extras, "sprzedaży");
        // These flags come only from comparing the chosen unit with the base unit; the ZakupInnaJm
        // and SprzedazInnaJm flags in the model are not read here.
        bool zakInna = !string.Equals(zak, podst, StringComparison.OrdinalIgnoreCase);
        bool sprInna = !string.Equals(spr, podst, StringComparison.OrdinalIgnoreCase);

        using var session = new SubiektSferaSession(subiekt);
        await session.RunAsync(
            s => ApplyViaSfera(s, model.TwId, podst, extras, zak, zakInna, spr, sprInna), ct);
    }

    /// <summary>
    /// Returns the trimmed role unit, or the base unit when it is empty, and requires it to be
    /// either the base unit or one of the extras being saved. Example: base "szt.", extras
    /// ["kart"]: "kart" passes, "" becomes "szt.", "op" throws.
    /// </summary>
    private static string NormalizeRoleJm(
        string? value, string podst, List<ExtraUnit> extras, string roleLabel)
    {
        string jm = (value ?? "").Trim();
        if (string.IsNullOrEmpty(jm)) jm = podst;
        if (!string.Equals(jm, podst, StringComparison.OrdinalIgnoreCase) &&
            extras.All(u => !string.Equals(u.Symbol, jm, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"Jednostka {roleLabel} „{jm}” musi być na liście dodatkowych miar (albo = podstawowa).");
        }
        return jm;
    }

    /// <summary>
    /// Must run against the object passed in by the session; the product object is closed in
    /// finally even when reading fails.
    /// </summary>
    private static ProductUnitsEditModel LoadViaSfera(dynamic subiekt, int twId)
    {
        dynamic towary = subiekt.Towary;
        if (!towary.Istnieje(twId)) throw new InvalidOperationException($"Towar id={twId} nie istnieje w Sferze.");

        dynamic towar = towary.Wczytaj(twId);
        try
        {
            string symbol = Convert.ToString(towar.Symbol)?.Trim() ?? "";
            string nazwa = Convert.ToString(towar.Nazwa)?.Trim() ?? "";
            dynamic miary = towar.Miary;
            string podst = Convert.ToString(miary.Podstawowa)?.Trim() ?? "";
            // When the product reports no base unit, "szt." is shown, so the model always has a
            // non-empty base unit.
            if (string.IsNullOrEmpty(podst)) podst = "szt.";

            var list = new List<ProductUnitRow>();
            list.Add(new ProductUnitRow
            {
                Symbol = podst,
                OriginalSymbol = podst,
                Przelicznik = 1m,
                IsPodstawowa = true
            });

            // Elements are read with indices 1 to Liczba inclusive.
            int liczba = Convert.ToInt32(miary.Liczba, CultureInfo.InvariantCulture);
            for (int i = 1; i <= liczba; i++)
            {
                dynamic x = miary.Element(i);
                string kod = Convert.ToString(x.Kod)?.Trim() ?? "";
                if (string.IsNullOrEmpty(kod)) continue;
                // An entry equal to the base unit is skipped so the base row is not listed twice.
                if (string.Equals(kod, podst, StringComparison.OrdinalIgnoreCase))
                    continue;
                decimal ile = Convert.ToDecimal(x.Przelicznik, CultureInfo.InvariantCulture);
                list.Add(new ProductUnitRow { Symbol = kod, OriginalSymbol = kod, Przelicznik = ile, IsPodstawowa = false });
            }

            // Base row first, then extras by rising factor, ties by symbol ignoring case; e.g.
            // "kart" 12 comes before "paleta" 480.
            list = list.OrderBy(u => u.IsPodstawowa ? 0 : 1)
                .ThenBy(u => u.Przelicznik)
                .ThenBy(u => u.Symbol, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string jednZak = ReadOptionalString(() => towar.ZakupJm, podst);
            // A flag that cannot be read counts as false, but the flag still ends up true when the
            // stored unit differs from the base unit.
            bool zakInna = ReadOptionalBool(() => towar.ZakupJmInna) ||
                           !string.Equals(jednZak, podst, StringComparison.OrdinalIgnoreCase);
            string jednSpr = ReadOptionalString(() => towar.SprzedazJm, podst);
            bool sprInna = ReadOptionalBool(() => towar.SprzedazJmInna) ||
                           !string.Equals(jednSpr, podst, StringComparison.OrdinalIgnoreCase);

            return new ProductUnitsEditModel
            {
                TwId = twId,
                Symbol = symbol,
                Nazwa = nazwa,
                JednPodstawowa = podst,
                JednZakupu = jednZak,
                ZakupInnaJm = zakInna,
                JednSprzedazy = jednSpr,
                SprzedazInnaJm = sprInna,
                Units = list
            };
        }
        finally
        {
            // Any error from closing is swallowed so it cannot hide the result or the original
            // exception.
            try { towar.Zamknij(); } catch { }
        }
    }

    /// <summary>
    /// Any exception from the getter, or an empty trimmed value, yields the fallback.
    /// </summary>
    private static string ReadOptionalString(Func<object?> getter, string fallback)
    {
        try
        {
            var v = (Convert.ToString(getter()) ?? "").Trim();
            return string.IsNullOrEmpty(v) ? fallback : v;
        }
        catch { return fallback; }
    }

    /// <summary>
    /// Any failure to read or convert gives false.
    /// </summary>
    private static bool ReadOptionalBool(Func<object?> getter)
    {
        try { return Convert.ToBoolean(getter(), CultureInfo.InvariantCulture); }
        catch { return false; }
    }

    /// <summary>
    /// Saves twice: after the unit list changes and again after the role units are set.
    /// </summary>
    private static void ApplyViaSfera(
        dynamic subiekt, int twId, string podst, List<ExtraUnit> extras,
        string zak, bool zakInna, string spr, bool sprInna)
    {
        dynamic towary = subiekt.Towary;
        if (!towary.Istnieje(twId)) throw new InvalidOperationException($"Towar id={twId} nie istnieje w Sferze.");

        dynamic towar = towary.Wczytaj(twId);
        try
        {
            // 1) usuń / zaktualizuj / dodaj dodatkowe miary
            SyncMiary(towar, podst, extras);

            // 2) zapisz miary przed ZakupJm/SprzedazJm
            towar.Zapisz();

            // 3) alternatywne jm
            towar.ZakupJmInna = zakInna;
            towar.ZakupJm = zak;
            towar.SprzedazJmInna = sprInna;
            towar.SprzedazJm = spr;
            towar.Zapisz();
        }
        finally
        {
            try { towar.Zamknij(); } catch { }
        }
    }

    /// <summary>
    /// Makes the product's extra units match the list: unmatched ones are removed, matched ones get
    /// the new factor and symbol, and missing ones are added.
    /// </summary>
    private static void SyncMiary(dynamic towar, string podst, List<ExtraUnit> extras)
    {
        dynamic miary = towar.Miary;

        var handled = new HashSet<ExtraUnit>();
        int liczba = Convert.ToInt32(miary.Liczba, CultureInfo.InvariantCulture);
        // Walks from the last index down so removing an element does not shift the indices still
        // to be visited.
        for (int i = liczba; i >= 1; i--)
        {
            dynamic x = miary.Element(i);
            string kod = Convert.ToString(x.Kod)?.Trim() ?? "";
            if (string.IsNullOrEmpty(kod)) continue;

            // The base unit entry is never removed or changed here.
            if (string.Equals(kod, podst, StringComparison.OrdinalIgnoreCase)) continue;

            ExtraUnit? match = FindExtraForExisting(extras, kod);

            // No extra matches this code by original or current symbol, so the unit is removed.
            if (match == null)
            {
                dynamic loaded = miary.Wczytaj(i);
                loaded.Usun();
                continue;
            }

            handled.Add(match);
            dynamic existing = miary.Wczytaj(i);
            existing.Przelicznik = Convert.ToDouble(match.Przelicznik, CultureInfo.InvariantCulture);
            // A renamed row keeps its existing unit and only gets its code changed; the code is
            // left alone when it differs only in case.
            if (!string.Equals(kod, match.Symbol, StringComparison.OrdinalIgnoreCase))
                existing.Kod = match.Symbol;
        }

        // Extras not matched in the first pass are updated if a unit with that symbol exists,
        // otherwise added.
        foreach (var e in extras)
        {
            if (handled.Contains(e)) continue;
            if (miary.Istnieje(e.Symbol))
            {
                dynamic m = LoadUnitByKod(miary, e.Symbol);
                m.Przelicznik = Convert.ToDouble(e.Przelicznik, CultureInfo.InvariantCulture);
            }
            else
            {
                dynamic added = miary.Dodaj(e.Symbol);
                added.Przelicznik = Convert.ToDouble(e.Przelicznik, CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Prefers a match on the symbol the row was loaded with, so after renaming "op" to "kart" the
    /// existing "op" entry is found and renamed instead of removed. New rows have an empty
    /// OriginalSymbol and can only match by current symbol.
    /// </summary>
    private static ExtraUnit? FindExtraForExisting(List<ExtraUnit> extras, string existingKod)
    {
        var byOriginal = extras.FirstOrDefault(e =>
            !string.IsNullOrEmpty(e.OriginalSymbol) &&
            string.Equals(e.OriginalSymbol, existingKod, StringComparison.OrdinalIgnoreCase));
        if (byOriginal is not null) return byOriginal;
        return extras.FirstOrDefault(e =>
            string.Equals(e.Symbol, existingKod, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Linear search from index 1, ignoring case; throws if the code is not found.
    /// </summary>
    private static dynamic LoadUnitByKod(dynamic miary, string unitCode)
    {
        int n = Convert.ToInt32(miary.Liczba, CultureInfo.InvariantCulture);
        for (int i = 1; i <= n; i++)
        {
            dynamic x = miary.Element(i);
            string kod = (Convert.ToString(x.Kod) ?? "").Trim();
            if (string.Equals(kod, unitCode, StringComparison.OrdinalIgnoreCase))
                return miary.Wczytaj(i);
        }
        throw new InvalidOperationException(
            $"Jednostka „{unitCode}” nie znaleziona w kolekcji Miary.");
    }

    /// <summary>
    /// A record, so the handled set in SyncMiary compares units by value; the duplicate check in
    /// SaveAsync keeps those values distinct.
    /// </summary>
    private sealed record ExtraUnit(string? OriginalSymbol, string Symbol, decimal Przelicznik);
}
