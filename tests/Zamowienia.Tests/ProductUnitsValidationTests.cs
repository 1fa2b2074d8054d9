/*
 * Checks that ProductUnitsService.SaveAsync refuses bad unit sets with a readable message, using a
 * model with the base unit szt. plus units parsed from a compact string.
 */
using Zamowienia.App;

namespace Zamowienia.Tests;

public class ProductUnitsValidationTests
{
    // units: "symbol:factor" separated by commas, a leading "-" marks a deleted row.
    [Theory]
    [InlineData("para:1", "szt.", "przelicznik musi być > 1")]
    [InlineData("opak:6,OPAK:12", "szt.", "Zduplikowane symbole")]
    [InlineData("SZT.:6", "szt.", "koliduje z jednostką podstawową")]
    [InlineData("opak:6", "karton", "Jednostka zakupu „karton”")]
    [InlineData("-opak:6", "opak", "Jednostka zakupu „opak”")]
    public async Task SaveAsync_RejectsInvalidUnits_BeforeSfera(string units, string zakup, string expected)
    {
        // Cases: a factor of 1, symbols equal ignoring case, a symbol equal to the base unit
        // ignoring case, and a purchase unit that is missing or only on a deleted row.
        var model = new ProductUnitsEditModel { TwId = 1, JednPodstawowa = "szt.", JednZakupu = zakup, JednSprzedazy = "szt." };
        model.Units.Add(new ProductUnitRow { Symbol = "szt.", OriginalSymbol = "szt.", Przelicznik = 1, IsPodstawowa = true });
        foreach (var u in units.Split(','))
        {
            // "-opak:6" gives symbol opak, factor 6 and Deleted set.
            var p = u.TrimStart('-').Split(':');
            model.Units.Add(new ProductUnitRow { Symbol = p[0], Przelicznik = decimal.Parse(p[1]), Deleted = u.StartsWith("-") });
        }

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ProductUnitsService.SaveAsync(new SubiektOptions(), model));
        Assert.Contains(expected, ex.Message);
    }
}
