/*
 * Runs operator login, order creation and unit editing against the SFERATEST company schema
 * through SubiektSferaSession and the services, then reads the tables back with plain SQL. The Db
 * fixture fills the warehouse, the operator, the products and their extra units once for the class
 * and drops the schema afterwards, so all tests see the same data. Rows turns query results into
 * strings for exact comparison.
 */
using Microsoft.Data.SqlClient;
using Zamowienia.App;

namespace Zamowienia.Tests;

/// <summary>Sfera jobs through stubs/Sfera (found by CreateObject next to the tests) on the SQL stand-in.</summary>
public class SferaJobsTests : IClassFixture<SferaJobsTests.Db>
{
    readonly Db _db;
    public SferaJobsTests(Db db) => _db = db;

    [Theory]
    [InlineData("tajne", null)]
    [InlineData("zle", "Nieprawidłowe hasło operatora „Szef”")]
    public async Task OperatorLogin_ChecksThePassword(string password, string? error)
    {
        // The task is started once; on failure ThrowsAsync awaits that same task through its
        // lambda.
        var probe = SubiektLoginProbe.TestAsync(_db.Options(password));
        if (error is null) await probe;
        else Assert.Contains(error, (await Assert.ThrowsAsync<InvalidOperationException>(() => probe)).Message);
    }

    [Fact]
    public async Task CreateOrders_OneZdPerSupplier_InPackUnits_WithNotes()
    {
        // Symbols are T plus the product id and D plus the supplier id.
        TowarDoZamowienia Line(int tw, int? dost, string jm, string zak, decimal f, decimal qty, bool sel = true) => new()
        {
            TwId = tw, Symbol = "T" + tw, DostawcaId = dost, DostawcaSymbol = "D" + dost,
            JednPodstawowa = jm, JednZakupu = zak, PrzelicznikOpakowania = f, IloscSugerowana = qty, Wybrany = sel
        };
        // Supplier 20 gets more lines than the trial limit: the limit is MainForm's, the service writes all.
        var items = new List<TowarDoZamowienia>
        {
            Line(101, 20, "szt.", "karton", 12, 24), Line(102, 20, "szt.", "karton", 12, 25),
            Line(103, 20, "szt.", "SZT.", 12, 5), Line(104, 20, "", "", 1, 3),
            Line(105, 21, "kg", "kg", 1, 2.5m),
            Line(101, 21, "szt.", "karton", 12, 9, sel: false), Line(102, 21, "szt.", "szt.", 1, 0), Line(103, null, "szt.", "szt.", 1, 4),
        };
        Assert.True(4 > AppConstants.TrialMaxProductsPerZd);
        var opt = _db.Options();
        using var session = new SubiektSferaSession(opt);
        var created = await new ZdCreatorService(session, new AnalizaOptions { UwagiPrefix = "Auto" }, opt).CreateOrdersAsync(items);

        // Supplier 20 gets products 101 to 104; supplier 21 gets only 105, since 101 is unselected
        // there, 102 has quantity 0 and 103 has no supplier.
        Assert.Equal(new[] { (20, 4), (21, 1) }, created.Select(z => (z.DostawcaId, z.LiczbaPozycji)));
        var year = DateTime.Today.Year;
        var doc = _db.Rows(5, "SELECT dok_Typ, dok_NrPelny, dok_PlatnikId, dok_MagId, dok_Uwagi FROM dok__Dokument WHERE dok_Id = @p0", created[0].DokumentId).Single();
        // The notes start with UwagiPrefix and list the warehouse, the line count and the units
        // used; the number carries the current year.
        Assert.Matches($@"^15\|ZD \d+/{year}\|20\|1\|Auto \| .* \| mag\. TOWAR \| 4 poz\. \| JM: karton/szt\.$", doc);
        Assert.Contains(created[0].NumerPelny, doc);
        // Karton lines divide by 12: 24 gives 2, and 25 gives 2.0833, stored rounded, with a
        // warehouse quantity of 2.0833 × 12 = 24.9996. SZT. equals szt. ignoring case, so 103
        // stays in szt., and 104, with no units, takes szt. from its product.
        Assert.Equal(new[]
        {
            "karton|2.0000|24.0000|T101: 2 karton (opak. ×12)",
            $"karton|2.0833|24.9996|T102: {2.0833m:0.####} karton (opak. ×12)",
            "szt.|5.0000|5.0000|T103: 5 szt. (opak. ×12)",
            "szt.|3.0000|3.0000|T104: 3 szt.",
        }, _db.Rows(4, "SELECT ob_Jm, ob_Ilosc, ob_IloscMag, ob_Opis FROM dok_Pozycja WHERE ob_DokHanId = @p0 ORDER BY ob_Id", created[0].DokumentId));
        Assert.Equal(new[] { "kg|2.5000|2.5000" }, _db.Rows(3, "SELECT ob_Jm, ob_Ilosc, ob_IloscMag FROM dok_Pozycja WHERE ob_DokHanId = @p0", created[1].DokumentId));
        Assert.NotEqual(created[0].NumerPelny, created[1].NumerPelny);
    }

    [Fact]
    public async Task SaveUnits_AddsChangesAndDeletesUnits_AndWritesRoles()
    {
        var opt = _db.Options();
        // Product 106 loads with its base unit first, then its extra units from tw_JednMiary.
        var m = await ProductUnitsService.LoadAsync(opt, 106);
        Assert.Equal(new[] { "szt.=1", "zgrzewka=6", "paleta=480" }, m.Units.Select(u => $"{u.Symbol}={u.Przelicznik:0}"));
        m.Units.Add(new ProductUnitRow { Symbol = "karton", Przelicznik = 12 });
        var zgrz = m.Units.Single(u => u.Symbol == "zgrzewka");
        // Renamed in place: the result below has no zgrzewka row left, so the save updated that
        // unit instead of adding one.
        zgrz.Symbol = "zgrz.";
        zgrz.Przelicznik = 8;
        m.Units.Single(u => u.Symbol == "paleta").Deleted = true;
        m.JednZakupu = "karton";
        m.JednSprzedazy = "zgrz.";
        await ProductUnitsService.SaveAsync(opt, m);

        // The base unit is not stored in tw_JednMiary, and the deleted paleta is gone.
        Assert.Equal(new[] { "zgrz.|8.0000", "karton|12.0000" },
            _db.Rows(2, "SELECT jm_IdJednMiary, jm_Przelicznik FROM tw_JednMiary WHERE jm_IdTowar = @p0 ORDER BY jm_Przelicznik", 106));
        // Both the purchase and the sale unit differ from the base szt., so both flag columns hold
        // 1.
        Assert.Equal(new[] { "karton|1|zgrz.|1" },
            _db.Rows(4, "SELECT tw_JednMiaryZak, tw_JednMiaryZakInna, tw_JednMiarySprz, tw_JednMiarySprzInna FROM tw__Towar WHERE tw_Id = @p0", 106));
        var back = await ProductUnitsService.LoadAsync(opt, 106);
        Assert.True(back.ZakupInnaJm && back.JednZakupu == "karton" && back.JednSprzedazy == "zgrz.");
    }

    /// <summary>Own company schema of the SQL stand-in (its setup-db.sh) with products, units and an operator; dropped afterwards.</summary>
    public sealed class Db : IDisposable
    {
        const string Name = "SFERATEST";

        /// <summary>
        /// Created when the fixture is built, before the constructor body inserts its rows.
        /// </summary>
        readonly SubiektOptions _base = TestDb.Create(Name);

        public Db()
        {
            TestDb.Exec(_base, "INSERT INTO sl_Magazyn (mag_Id, mag_Symbol, mag_Status) VALUES (@p0, @p1, @p0)", 1, "TOWAR");
            // The operator's password matches the default of Options, so only the zle case fails
            // login.
            TestDb.Exec(_base, "INSERT INTO pa_Uzytkownik (uz_Id, uz_Identyfikator, uz_Haslo) VALUES (@p0, @p1, @p2)", 1, "Szef", "tajne");
            foreach (var (id, jm) in new[] { (101, "szt."), (102, "szt."), (103, "szt."), (104, "szt."), (105, "kg"), (106, "szt.") })
                TestDb.Exec(_base, "INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_JednMiary) VALUES (@p0, @p1, @p1, @p2)", id, "T" + id, jm);
            // Extra units: karton ×12 for 101 to 103, and zgrzewka ×6 and paleta ×480 for 106; 104
            // and 105 have none.
            foreach (var (id, jm, f) in new[] { (101, "karton", 12), (102, "karton", 12), (103, "karton", 12), (106, "zgrzewka", 6), (106, "paleta", 480) })
                TestDb.Exec(_base, "INSERT INTO tw_JednMiary (jm_IdTowar, jm_IdJednMiary, jm_Przelicznik) VALUES (@p0, @p1, @p2)", id, jm, f);
        }

        /// <summary>
        /// A new options object on every call, so a test may change it freely.
        /// </summary>
        public SubiektOptions Options(string operatorPassword = "tajne") => new()
        {
            SqlServer = "127.0.0.1", Database = Name, SqlUser = "sa", SqlPassword = "Haslo123!",
            Operator = "Szef", OperatorPassword = operatorPassword
        };

        /// <summary>Each row as its columns joined by "|".</summary>
        public List<string> Rows(int columns, string sql, params object[] args)
        {
            using var c = new SqlConnection(_base.ResolveConnectionString());
            c.Open();
            using var cmd = new SqlCommand(sql, c);
            // Arguments bind to @p0, @p1 and so on, in order.
            for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
            using var r = cmd.ExecuteReader();
            var rows = new List<string>();
            while (r.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, columns).Select(i => r.IsDBNull(i) ? "" : r.GetString(i))));
            return rows;
        }

        /// <summary>
        /// Runs on master and drops the schema with all its tables.
        /// </summary>
        public void Dispose() => TestDb.Exec(new SubiektOptions { SqlServer = "127.0.0.1", Database = "master", SqlUser = "sa", SqlPassword = "Haslo123!" },
            $"DROP SCHEMA \"{Name}\" CASCADE");
    }
}
