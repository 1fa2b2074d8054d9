namespace Zamowienia.App;

/// <summary>Produkt do edytora nowego ZD — stan + sugerowana ilość wg wybranego okresu.</summary>
public sealed class TowarDoZamowienia
{
    public int TwId { get; init; }
    public string Symbol { get; init; } = "";
    public string Nazwa { get; init; } = "";

    /// <summary>Domyślny dostawca towaru (null gdy brak).</summary>
    public int? DostawcaId { get; init; }
    public string? DostawcaSymbol { get; init; }
    public string? DostawcaNazwa { get; init; }

    public decimal Stan { get; init; }

    public decimal StanRez { get; init; }

    public decimal StanUzywany { get; init; }

    /// <summary>„Stan minimalny” z karty towaru.</summary>
    public decimal StanMin { get; init; }

    public decimal CelZapasu { get; init; }

    public string JednPodstawowa { get; init; } = "";

    /// <summary>Jednostka pozycji zakupu wraz z przelicznikiem opakowania.</summary>
    public string JednZakupu { get; init; } = "";
    /// <summary>
    /// Defaults to 1 so a product without a pack size is ordered in base units.
    /// </summary>
    public decimal PrzelicznikOpakowania { get; init; } = 1;

    /// <summary>Ile faktycznie poszło w wybranym okresie.</summary>
    public decimal IloscSprzedanaOkres { get; init; }
    public decimal IloscZkOkres { get; init; }

    public decimal IloscZkOtwarte { get; init; }
    public decimal IloscNaOtwartychZd { get; init; }

    /// <summary>Czy towar jest poza sezonem — flaga do podglądu.</summary>
    public bool PozaSezonem { get; init; }

    public decimal SredniaMiesieczna { get; init; }
    public decimal SprzedazWHoryzoncie { get; init; }
    public decimal UdzialHoryzontuProcent { get; init; }

    /// <summary>
    /// Settable, unlike the computed fields, so the editor can overwrite the suggestion before the
    /// order is created.
    /// </summary>
    public decimal IloscSugerowana { get; set; }

    public string HoryzontOpis { get; init; } = "";
    /// <summary>
    /// Products start selected; the editor clears this to leave a product out of the order.
    /// </summary>
    public bool Wybrany { get; set; } = true;
}
