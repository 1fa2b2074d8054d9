namespace Zamowienia.App;

/// <summary>Jednostki miary towaru do edycji (podstawowa, zakupu, sprzedaży i dodatkowe).</summary>
public sealed class ProductUnitsEditModel
{
    public int TwId { get; set; }
    public string Symbol { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string JednPodstawowa { get; set; } = "";
    public string JednZakupu { get; set; } = "";
    public bool ZakupInnaJm { get; set; }
    public string JednSprzedazy { get; set; } = "";
    public bool SprzedazInnaJm { get; set; }
    public List<ProductUnitRow> Units { get; set; } = new();
}

public sealed class ProductUnitRow
{
    public string Symbol { get; set; } = "";
    /// <summary>Symbol zapisany w Sferze (null = nowa jednostka).</summary>
    public string? OriginalSymbol { get; set; }
    public decimal Przelicznik { get; set; }
    public bool IsPodstawowa { get; set; }
    public bool Deleted { get; set; }
}
