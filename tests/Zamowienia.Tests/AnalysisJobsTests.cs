/*
 * Builds one company database of warehouses, products, stock, units and dated documents, and
 * checks the stock analysis, the monthly sales view, the warehouse list and the server scan
 * against results worked out by hand. xUnit shares a single AnalysisDb among all tests of the
 * class, so no test may depend on another's changes. Document dates count back from today, so the
 * time windows hold on any run.
 */
using Microsoft.Data.SqlClient;
using Zamowienia.App;

namespace Zamowienia.Tests;

/// <summary>A company database with warehouses, products, suppliers and documents across months.</summary>
public sealed class AnalysisDb
{
    public SubiektOptions Subiekt { get; } = TestDb.Create("T_ANALIZA");

    public AnalysisDb()
    {
        void X(string sql, params object?[] a) => TestDb.Exec(Subiekt, sql, a);
        // STARY has status 0 and is the only inactive warehouse.
        foreach (var (id, sym, status) in new[] { (1, "TOWAR", 1), (2, "SKLEP", 1), (3, "STARY", 0) })
            X("INSERT INTO sl_Magazyn VALUES (@p0, @p1, @p1, @p2)", id, sym, status);
        X("INSERT INTO kh__Kontrahent VALUES (100, 'DOSTA'), (101, 'DOSTB')");
        // DOSTB has a NULL NIP, which the supplier filter test relies on.
        X("INSERT INTO adr__Ewid VALUES (100, 1, 'Dostawca A', '123-456-32-18'), (101, 1, 'Dostawca B', NULL)");
        // C3 is the only blocked product, and D4 sells 10 a month against stock 100; neither
        // appears in the first test.
        X(@"INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_JednMiary, tw_StanMin, tw_Zablokowany) VALUES
            (1, 'A1', 'Produkt A', 'szt.', 0, 0), (2, 'B2', 'Produkt B', 'szt.', 50, 0),
            (3, 'C3', 'Zablokowany', 'szt.', 10, 1), (4, 'D4', 'Pełny stan', 'szt.', 0, 0),
            (5, 'E5', 'Bez dostawcy', 'szt.', 5, 0), (6, 'F6', 'Mąka', 'kg', 0, 0)");
        // The columns are product, warehouse, stock and 0. B2's 100 sits in SKLEP, and E5 has no
        // row at all.
        X("INSERT INTO tw_Stan VALUES (1, 1, 5, 0), (2, 1, 10, 0), (2, 2, 100, 0), (4, 1, 100, 0), (6, 1, 2, 0)");
        X("INSERT INTO tw_JednMiary VALUES (1, 'opak.', 12)");
        // id, type, status, days ago, supplier, lines (product, sign, quantity)
        Doc(10, 1, 0, 60, 101, (1, 1, 24), (2, 1, 10));
        Doc(11, 1, 0, 30, 100, (1, 1, 12));
        Doc(20, 2, 0, 10, null, (1, 1, 100), (4, 1, 30), (6, 1, 24));
        // The −1 sign cuts A1's 90-day sales to 90. Doc 22, with status 2, and doc 23, which is
        // 200 days old, add nothing to that window.
        Doc(21, 2, 0, 5, null, (1, -1, 10));
        Doc(22, 2, 2, 3, null, (1, 1, 1000));
        Doc(23, 2, 0, 200, null, (1, 1, 500));
        // Doc 30 is newer than A1's last type 1 document and gives the open 6; doc 31 is older and
        // is not counted.
        Doc(30, 15, 0, 20, 100, (1, 1, 6));
        Doc(31, 15, 0, 40, 100, (1, 1, 100));
        Doc(40, 16, 0, 2, null, (2, 1, 10));

        // Every document goes into warehouse 1, and a null kh leaves dok_PlatnikId NULL. Each
        // line's quantity fills both ob_IloscMag and ob_Ilosc.
        void Doc(int id, int typ, int status, int daysAgo, int? kh, params (int tw, int znak, decimal qty)[] lines)
        {
            X("INSERT INTO dok__Dokument (dok_Id, dok_Typ, dok_Status, dok_DataWyst, dok_MagId, dok_PlatnikId) VALUES (@p0, @p1, @p2, @p3, 1, @p4)",
                id, typ, status, DateTime.Today.AddDays(-daysAgo), kh);
            foreach (var l in lines)
                X("INSERT INTO dok_Pozycja (ob_DokHanId, ob_TowId, ob_Znak, ob_IloscMag, ob_Ilosc) VALUES (@p0, @p1, @p2, @p3, @p3)",
                    id, l.tw, l.znak, l.qty);
        }
    }

    public static AnalizaOptions Options() => new()
    {
        Magazyny = new() { "TOWAR" }, TypyDokumentowSprzedazy = new() { 2 }, DniSprzedazy = 90, MiesiaceZapasu = 1
    };
}

public class AnalysisJobsTests : IClassFixture<AnalysisDb>
{
    private readonly AnalysisDb _db;
    public AnalysisJobsTests(AnalysisDb db) => _db = db;

    private Task<AnalysisResult> Run(AnalizaOptions an) =>
        new StockAnalysisService(_db.Subiekt, an).FindItemsToOrderAsync();

    [Fact]
    public async Task Analysis_GroupsProductsUnderLastFzSupplier_WithQuantitiesFromTheRules()
    {
        var items = (await Run(AnalysisDb.Options())).Items.ToDictionary(i => i.Symbol);

        // F6 qualifies even with one month of stock: 8 a month − stock 2 = 6.
        Assert.Equal(new[] { "A1", "B2", "E5", "F6" }, items.Keys.OrderBy(k => k));
        // A1: 90 sold (100 − 10 correction) in 90 days = 30/month; stock 5, ZD after the last FZ 6
        // → 19, rounded up to the box of 12.
        var a = items["A1"];
        Assert.Equal(("DOSTA", 5m, 6m, 24m, "opak."), (a.DostawcaSymbol, a.Stan, a.IloscNaOtwartychZd, a.IloscSugerowana, a.JednZakupu));
        // B2: minimum 50 + open ZK 10 − stock 10 in TOWAR (SKLEP is not counted); older FZ supplier.
        var b = items["B2"];
        Assert.Equal(("DOSTB", 10m, 10m, 50m), (b.DostawcaSymbol, b.Stan, b.IloscZkOtwarte, b.IloscSugerowana));
        // E5: never bought, so it stays unselected without a supplier.
        Assert.Equal((null, 5m, false), (items["E5"].DostawcaId, items["E5"].IloscSugerowana, items["E5"].Wybrany));
        // F6: 24 sold in 90 days is exactly 8 a month; 4 months' stock 32 − stock 2 = 30.
        var an = AnalysisDb.Options();
        an.MiesiaceZapasu = 4;
        Assert.Equal(30m, (await Run(an)).Items.Single(i => i.Symbol == "F6").IloscSugerowana);
    }

    [Fact]
    public async Task Analysis_SupplierFilters_DropSuppliersWithoutNip()
    {
        var an = AnalysisDb.Options();
        an.TylkoDostawcyZNip = true;
        var items = (await Run(an)).Items.ToDictionary(i => i.Symbol);
        Assert.Equal("DOSTA", items["A1"].DostawcaSymbol);
        // B2 loses DOSTB and is left without any supplier.
        Assert.Null(items["B2"].DostawcaId);

        an.WymagajDostawcy = true;
        Assert.Equal(new[] { "A1" }, (await Run(an)).Items.Select(i => i.Symbol));
    }

    [Fact]
    public async Task Analysis_Seasonality_KeepsOnlyOutOfStockItemsOutsideTheirSeason()
    {
        var an = AnalysisDb.Options();
        an.UwzglednijSezonowosc = true;
        an.MinUdzialHoryzontuProcent = 50;
        an.DataReferencyjna = DateTime.Today.AddMonths(6); // a horizon month with no sales
        // E5 has no stock row, unlike A1, B2 and F6, and is the only product expected.
        Assert.Equal(new[] { "E5" }, (await Run(an)).Items.Select(i => i.Symbol));
    }

    [Fact]
    public async Task Analysis_UnknownWarehouse_Throws()
    {
        var an = AnalysisDb.Options();
        // TOWRA matches no warehouse and STARY is inactive, so no warehouse is usable.
        an.Magazyny = new() { "TOWRA", "STARY" };
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Run(an));
        Assert.StartsWith("Żaden z podanych magazynów", ex.Message);
    }

    [Theory]
    [InlineData(13, 6, 18)]
    [InlineData(12, 12, 12)]
    [InlineData(2.5, 1, 3)]
    public void RoundUpToPack_RoundsUpToWholePacks(decimal qty, decimal pack, decimal expected) =>
        Assert.Equal(expected, StockAnalysisService.RoundUpToPack(qty, pack));

    [Fact]
    public async Task Informator_GivesTwelveMonthsWithoutCancelledDocuments()
    {
        var info = await ProductSalesInformator.LoadAsync(_db.Subiekt, AnalysisDb.Options(), 1, "A1", "Produkt A");
        Assert.Equal(12, info.Miesiace.Count);
        // The last month is the current one. 590 = 100 − 10 + 500 from docs 20, 21 and 23; doc 23,
        // 200 days old, falls inside the twelve months, and the 1000 of status 2 doc 22 is
        // excluded.
        Assert.Equal((DateTime.Today.Month, 590m), (info.Miesiace[11].Month, info.Suma));
    }

    [Fact]
    public async Task Warehouses_ListsOnlyActiveOnes()
    {
        var list = await MagazynCatalog.ListActiveAsync(_db.Subiekt);
        // Sorted by symbol, not by id (TOWAR is 1), and STARY is left out.
        Assert.Equal(new[] { "SKLEP", "TOWAR" }, list.Select(m => m.Symbol));
    }

    [Fact]
    public async Task Scanner_ListsMarkedDatabases_AndReportsAWrongLogin()
    {
        var dbs = await InsertGtDatabaseScanner.ListInsertDatabasesAsync("127.0.0.1", "sa", "Haslo123!");
        Assert.Contains("T_ANALIZA", dbs);

        // The SqlConnection shown here turns PostgreSQL errors of class 28 at open into this
        // login-failed text.
        var ex = await Assert.ThrowsAsync<SqlException>(() => InsertGtDatabaseScanner.TestServerAsync("127.0.0.1", "sa", "zle"));
        Assert.Contains("Login failed for user 'sa'", ex.Message);
    }
}
