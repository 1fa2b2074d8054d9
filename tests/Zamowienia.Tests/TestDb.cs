using System.Diagnostics;
using Microsoft.Data.SqlClient;
using Zamowienia.App;

namespace Zamowienia.Tests;

/// <summary>
/// A fresh Subiekt GT company database (a schema on the PostgreSQL behind the SQL stand-in) for one
/// test class, made by stubs/SqlClient/setup-db.sh, and a way to insert rows with parameters.
/// </summary>
public static class TestDb
{
    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Zamowienia.slnx")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("repo root not found");
        }
    }

    public static SubiektOptions Create(string database)
    {
        var o = new SubiektOptions { SqlServer = "127.0.0.1", Database = database, SqlUser = "sa", SqlPassword = "Haslo123!" };
        Exec(new SubiektOptions { SqlServer = o.SqlServer, Database = "master", SqlUser = o.SqlUser, SqlPassword = o.SqlPassword },
            $"DROP SCHEMA IF EXISTS \"{database}\" CASCADE");
        var psi = new ProcessStartInfo("sh", $"\"{Path.Combine(RepoRoot, "stubs", "SqlClient", "setup-db.sh")}\" {database}")
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("setup-db.sh: " + err);
        return o;
    }

    /// <summary>Runs SQL with @p0, @p1… bound to the arguments.</summary>
    public static void Exec(SubiektOptions o, string sql, params object?[] args)
    {
        using var conn = new SqlConnection(o.ResolveConnectionString());
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        for (var i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("@p" + i, args[i]);
        cmd.ExecuteNonQuery();
    }
}
