/*
 * Reads the rows of sl_Magazyn with mag_Status = 1 into MagazynInfo records, ordered by symbol,
 * opening a new connection for each call; rows without a usable symbol are left out.
 */
using Microsoft.Data.SqlClient;

namespace Zamowienia.App;

/// <summary>
/// Magazyn z sl_Magazyn.
/// </summary>
public sealed record MagazynInfo(int Id, string Symbol, string Nazwa);

public static class MagazynCatalog
{
    /// <summary>
    /// The symbol is trimmed in SQL and a null name becomes an empty string; NOLOCK can return
    /// uncommitted rows.
    /// </summary>
    const string SQL = """
        SELECT mag_Id, LTRIM(RTRIM(mag_Symbol)), ISNULL(mag_Nazwa, '')
        FROM sl_Magazyn WITH (NOLOCK)
        WHERE mag_Status = 1
        ORDER BY mag_Symbol
        """;

    public static async Task<IReadOnlyList<MagazynInfo>> ListActiveAsync(
        SubiektOptions subiekt, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(subiekt.ResolveConnectionString());
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand(SQL, conn);
        var list = new List<MagazynInfo>();
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            var sym = rd.IsDBNull(1) ? "" : rd.GetString(1);
            // Rows with a null or blank symbol are skipped, so each returned Symbol is non-blank.
            if (string.IsNullOrWhiteSpace(sym)) continue;
            list.Add(new MagazynInfo(
                rd.GetInt32(0),
                sym,
                rd.IsDBNull(2) ? "" : rd.GetString(2)));
        }
        return list;
    }
}
