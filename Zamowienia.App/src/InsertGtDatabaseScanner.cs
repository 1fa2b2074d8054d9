/*
 * Finds the databases on a SQL Server instance that carry an inspdm marker or a matching table
 * layout, always connecting through master. Every public method builds its connection string with
 * BuildMasterConnectionString. TestServerAsync only opens a connection and runs a trivial query,
 * so any failure reaches the caller as an exception. ListInsertDatabasesAsync lists the online
 * user databases the login can enter, over one open connection. It probes each one for the inspdm
 * property and falls back to table checks, using Bracket to quote each database name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Zamowienia.App;

/// <summary>Wykrywanie baz INSERT GT (master na SQL Server).</summary>
public static class InsertGtDatabaseScanner
{
    /// <summary>
    /// A null user or password becomes an empty string. With integrated security, neither is set.
    /// </summary>
    public static string BuildMasterConnectionString(string sqlServer, string sqlUser, string sqlPassword, bool integratedSecurity = false)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = sqlServer,
            InitialCatalog = "master",
            TrustServerCertificate = true,
            Encrypt = false,
            ConnectTimeout = 12,
        };
        if (integratedSecurity)
            b.IntegratedSecurity = true;
        else
        {
            b.UserID = sqlUser ?? "";
            b.Password = sqlPassword ?? "";
        }

        return b.ConnectionString;
    }

    /// <summary>Test połączenia z serwerem SQL (baza master).</summary>
    public static async Task TestServerAsync(
        string sqlServer,
        string sqlUser,
        string sqlPassword,
        bool integratedSecurity = false,
        CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(BuildMasterConnectionString(sqlServer, sqlUser, sqlPassword, integratedSecurity));
        await conn.OpenAsync(ct);
        await using var cmd = new SqlCommand("SELECT 1", conn) { CommandTimeout = 12 };
        // The result is discarded: the call only proves that the server answers, and any failure
        // throws.
        _ = await cmd.ExecuteScalarAsync(ct);
    }

    /// <summary>Bazy z extended property inspdm = true; fallback: schemat GT (Magazyn + Towar).</summary>
    public static async Task<IReadOnlyList<string>> ListInsertDatabasesAsync(
        string sqlServer,
        string sqlUser,
        string sqlPassword,
        bool integratedSecurity = false,
        CancellationToken ct = default)
    {
        // The two lists are kept apart because databases marked by inspdm take priority over
        // schema matches.
        var byInspdm = new List<string>();
        var bySchema = new List<string>();

        await using var conn = new SqlConnection(BuildMasterConnectionString(sqlServer, sqlUser, sqlPassword, integratedSecurity));
        await conn.OpenAsync(ct);

        var candidates = new List<string>();
        // state = 0 keeps only online databases, and HAS_DBACCESS drops those the login cannot
        // enter.
        await using (var cmd = new SqlCommand(
                         @"SELECT name
FROM sys.databases
WHERE state = 0
  AND HAS_DBACCESS(name) = 1
  AND name NOT IN (N'master', N'tempdb', N'model', N'msdb')
ORDER BY name",
                         conn)
                     { CommandTimeout = 15 })
        {
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
                candidates.Add(rd.GetString(0));
        }

        foreach (var db in candidates)
        {
            // Cancellation is checked for each database because each of the two probes can run up
            // to its 4-second timeout.
            ct.ThrowIfCancellationRequested();
            try
            {
                var br = Bracket(db);
                await using var cmd = new SqlCommand(
                    $@"SELECT TOP (1) CONVERT(nvarchar(100), value)
FROM {br}.sys.extended_properties
WHERE class = 0 AND name = N'inspdm'",
                    conn)
                { CommandTimeout = 4 };
                // A match skips the schema probe through continue. A missing or false property
                // falls through to that probe.
                if (IsInspdmTrue(await cmd.ExecuteScalarAsync(ct)))
                {
                    byInspdm.Add(db);
                    continue;
                }
            }
            catch (SqlException)
            {
                // brak odczytu EP w tej bazie — spróbuj fallback po schemacie
            }

            try
            {
                if (await LooksLikeSubiektGtAsync(conn, db, ct))
                    bySchema.Add(db);
            }
            catch (SqlException)
            {
            }
        }

        // If any database is marked with inspdm true, only those are returned. Schema matches,
        // which may be an empty list, are returned only when no database is marked.
        return byInspdm.Count > 0 ? byInspdm : bySchema;
    }

    private static async Task<bool> LooksLikeSubiektGtAsync(SqlConnection conn, string db, CancellationToken ct)
    {
        // The bracketed name is also quote-doubled because it sits inside N'...' literals passed
        // to OBJECT_ID, so a]b' becomes [a]]b''].
        var b = Bracket(db).Replace("'", "''");
        await using var cmd = new SqlCommand(
            $@"SELECT CASE
  WHEN OBJECT_ID(N'{b}.dbo.sl_Magazyn', N'U') IS NOT NULL
   AND (
        OBJECT_ID(N'{b}.dbo.tw__Towar', N'U') IS NOT NULL
     OR OBJECT_ID(N'{b}.dbo.pd_Towar', N'U') IS NOT NULL
     OR OBJECT_ID(N'{b}.dbo.tw_Towar', N'U') IS NOT NULL
   )
  THEN 1 ELSE 0 END",
            conn)
        { CommandTimeout = 4 };
        var o = await cmd.ExecuteScalarAsync(ct);
        // Only a numeric 1 of type int or long counts as a match. Any other value or type yields
        // false.
        return o is int i && i == 1 || o is long l && l == 1;
    }

    private static bool IsInspdmTrue(object? value)
    {
        // A bool value is used as it is. Any other value is turned into text, which bool.TryParse
        // reads case-insensitively. If parsing fails, only the exact strings 1, yes or tak count
        // as true, so "YES" gives false.
        if (value is null or DBNull)
            return false;
        if (value is bool b)
            return b;
        var s = Convert.ToString(value)?.Trim();
        if (string.IsNullOrEmpty(s))
            return false;
        return bool.TryParse(s, out var pb) ? pb : s is "1" or "yes" or "tak";
    }

    /// <summary>
    /// Doubling ] keeps a name that contains brackets as one identifier, so a]b becomes [a]]b].
    /// </summary>
    private static string Bracket(string name) =>
        "[" + name.Replace("]", "]]") + "]";
}
