// Stand-in for Microsoft.Data.SqlClient (the SQL Server client, which cannot run under Mono): the same
// names run the program's T-SQL on PostgreSQL through Npgsql. The PostgreSQL database "master" stands
// for the SQL Server instance and each SQL Server database is a schema there (setup-db.sh, *.sql).
using System.Data.Common;
using System.Globalization;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource { get => Get("Data Source", "Server", "Address"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Get("Initial Catalog", "Database"); set => this["Initial Catalog"] = value; }
    public string UserID { get => Get("User ID", "UID", "User"); set => this["User ID"] = value; }
    public string Password { get => Get("Password", "PWD"); set => this["Password"] = value; }
    public bool IntegratedSecurity { get => Flag(false, "Integrated Security", "Trusted_Connection"); set => this["Integrated Security"] = value; }
    public bool TrustServerCertificate { get => Flag(false, "TrustServerCertificate", "Trust Server Certificate"); set => this["TrustServerCertificate"] = value; }
    public bool Encrypt { get => Flag(true, "Encrypt"); set => this["Encrypt"] = value; }
    public int ConnectTimeout
    {
        get => int.TryParse(Get("Connect Timeout", "Connection Timeout", "Timeout"), out var t) ? t : 15;
        set => this["Connect Timeout"] = value;
    }

    private string Get(params string[] keys)
    {
        foreach (var k in keys)
            if (TryGetValue(k, out var v) && v is not null) return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        return "";
    }

    /// <summary>
    /// Any other non-empty text reads as false here, whereas the library rejects values it cannot
    /// parse.
    /// </summary>
    private bool Flag(bool def, params string[] keys) => Get(keys).Trim().ToLowerInvariant() switch
    {
        "" => def,
        var v => v is "true" or "yes" or "sspi" or "mandatory" or "strict"
    };
}

/// <summary>
/// Host[,port][\instance] of the data source is the PostgreSQL server (`.`, (local) = 127.0.0.1:5432,
/// with Windows authentication its local socket), database "master"; the catalog is the search path.
/// </summary>
public sealed class SqlConnection : IDisposable, IAsyncDisposable
{
    private const string LocalSocketDir = "/var/run/postgresql";
    internal readonly NpgsqlConnection Inner;
    private readonly string _user, _catalog;

    public SqlConnection(string connectionString)
    {
        var cs = new SqlConnectionStringBuilder(connectionString);
        var src = cs.DataSource.Trim();
        if (src.IndexOf('\\') is var bs and >= 0) src = src.Substring(0, bs);
        var comma = src.IndexOf(',');
        var host = (comma >= 0 ? src.Substring(0, comma) : src).Trim();
        _user = cs.IntegratedSecurity ? Environment.UserName : cs.UserID;
        _catalog = cs.InitialCatalog.Trim();
        if (_catalog.Equals("master", StringComparison.OrdinalIgnoreCase)) _catalog = "";
        var pg = new NpgsqlConnectionStringBuilder
        {
            Host = !(host is "" or "." or "(local)" or "localhost" or "127.0.0.1") ? host
                : cs.IntegratedSecurity && Directory.Exists(LocalSocketDir) ? LocalSocketDir : "127.0.0.1",
            Port = comma >= 0 ? int.Parse(src.Substring(comma + 1).Trim(), CultureInfo.InvariantCulture) : 5432,
            Database = "master",
            Username = _user,
            Timeout = cs.ConnectTimeout,
            SslMode = cs.Encrypt ? SslMode.Prefer : SslMode.Disable,
            SearchPath = _catalog == "" ? "public" : "\"" + _catalog.Replace("\"", "\"\"") + "\", public",
        };
        // Windows authentication: the role named like the OS user; on this machine PostgreSQL checks
        // that identity itself (peer authentication on the local socket), elsewhere PGPASSWORD/~/.pgpass.
        if (!cs.IntegratedSecurity) pg.Password = cs.Password;
        Inner = new NpgsqlConnection(pg.ConnectionString);
    }

    public void Open() => Guard(() =>
    {
        Inner.Open();
        if (_catalog != "") { using var c = CatalogCheck(); CheckCatalog(c.ExecuteScalar()); }
        return 0;
    }, _user);

    public Task OpenAsync(CancellationToken ct = default) => GuardAsync(async () =>
    {
        await Inner.OpenAsync(ct).ConfigureAwait(false);
        if (_catalog != "") { using var c = CatalogCheck(); CheckCatalog(await c.ExecuteScalarAsync(ct).ConfigureAwait(false)); }
        return 0;
    }, _user);

    public SqlCommand CreateCommand() => new(null, this);
    public void Dispose() => Inner.Dispose();
    public ValueTask DisposeAsync() => Inner.DisposeAsync();

    // Like SQL Server: a database the login cannot use is refused at open, not at the first query.
    private NpgsqlCommand CatalogCheck()
    {
        var c = new NpgsqlCommand("SELECT count(*) FROM pg_namespace WHERE nspname = @n AND has_schema_privilege(oid, 'USAGE')", Inner);
        c.Parameters.AddWithValue("n", _catalog);
        return c;
    }

    private void CheckCatalog(object? n)
    {
        if (Convert.ToInt64(n, CultureInfo.InvariantCulture) > 0) return;
        Inner.Close();
        throw new SqlException($"Cannot open database \"{_catalog}\" requested by the login. The login failed.{Environment.NewLine}Login failed for user '{_user}'.", null);
    }

    internal static T Guard<T>(Func<T> f, string? loginUser = null)
    {
        try { return f(); }
        catch (Exception e) when (Map(e, loginUser) is { } se) { throw se; }
    }

    internal static async Task<T> GuardAsync<T>(Func<Task<T>> f, string? loginUser = null)
    {
        try { return await f().ConfigureAwait(false); }
        catch (Exception e) when (Map(e, loginUser) is { } se) { throw se; }
    }

    internal const string TimeoutText =
        "Execution Timeout Expired. The timeout period elapsed prior to completion of the operation or the server is not responding.";

    /// <summary>Every Npgsql/PostgreSQL error as SqlException; at login with the texts SQL Server gives.</summary>
    private static SqlException? Map(Exception e, string? loginUser)
    {
        if (e is PostgresException p)
            return new SqlException(loginUser != null && p.SqlState.StartsWith("28", StringComparison.Ordinal)
                ? $"Login failed for user '{loginUser}'." : $"{p.SqlState}: {p.MessageText}", e);
        if (loginUser != null && e is NpgsqlException or System.Net.Sockets.SocketException or TimeoutException)
            return new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. " +
                                    $"The server was not found or was not accessible. ({e.Message})", e);
        if (e is NpgsqlException n)
            return new SqlException(n.InnerException is TimeoutException ? TimeoutText : n.Message, e);
        return null;
    }
}

public sealed class SqlCommand : IDisposable, IAsyncDisposable
{
    private readonly SqlConnection _conn;

    public SqlCommand(string? cmdText, SqlConnection connection)
    {
        CommandText = cmdText ?? "";
        _conn = connection;
    }

    public string CommandText { get; set; }
    public int CommandTimeout { get; set; } = 30;
    public SqlParameterCollection Parameters { get; } = new();

    public int ExecuteNonQuery() => SqlConnection.Guard(() => Build().ExecuteNonQuery());
    public object? ExecuteScalar() => SqlConnection.Guard(() => Build().ExecuteScalar());
    public SqlDataReader ExecuteReader() => new(SqlConnection.Guard(() => Build().ExecuteReader()));
    public Task<int> ExecuteNonQueryAsync(CancellationToken ct = default) => RunAsync((c, t) => c.ExecuteNonQueryAsync(t), ct);
    public Task<object?> ExecuteScalarAsync(CancellationToken ct = default) => RunAsync((c, t) => c.ExecuteScalarAsync(t), ct);

    public async Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct = default) =>
        new(await RunAsync((c, t) => c.ExecuteReaderAsync(t), ct).ConfigureAwait(false));

    public void Dispose() { }
    public ValueTask DisposeAsync() => default;

    // Npgsql's own timeout does not fire on Mono's async sockets, so the command timeout cancels the call.
    private async Task<T> RunAsync<T>(Func<NpgsqlCommand, CancellationToken, Task<T>> run, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (CommandTimeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(CommandTimeout));
        try { return await SqlConnection.GuardAsync(() => run(Build(), cts.Token)).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new SqlException(SqlConnection.TimeoutText, null); }
    }

    // @x parameters keep their names (Npgsql reads @x); bool is sent as 0/1 like a T-SQL bit.
    private NpgsqlCommand Build()
    {
        var c = new NpgsqlCommand(TSqlRewriter.Rewrite(CommandText), _conn.Inner) { CommandTimeout = CommandTimeout };
        foreach (var (name, value) in Parameters.Items)
            c.Parameters.AddWithValue(name.TrimStart('@'), value is bool b ? (b ? 1 : 0) : value ?? DBNull.Value);
        return c;
    }
}

public sealed class SqlParameterCollection
{
    internal readonly List<(string Name, object? Value)> Items = new();
    /// <summary>
    /// Returns nothing here; the library returns the new SqlParameter.
    /// </summary>
    public void AddWithValue(string parameterName, object? value) => Items.Add((parameterName, value));
}

/// <summary>Reads what PostgreSQL returns (numeric, bigint, int, double, money…) as the asked type.</summary>
public sealed class SqlDataReader : IDisposable, IAsyncDisposable
{
    private readonly NpgsqlDataReader _r;
    internal SqlDataReader(NpgsqlDataReader r) => _r = r;

    public bool Read() => SqlConnection.Guard(_r.Read);
    public Task<bool> ReadAsync(CancellationToken ct = default) => SqlConnection.GuardAsync(() => _r.ReadAsync(ct));
    public bool IsDBNull(int i) => _r.IsDBNull(i);
    /// <summary>
    /// A NULL throws InvalidCastException here, while the library throws SqlNullValueException with
    /// the same text; non-text values are converted here, where the library throws
    /// InvalidCastException.
    /// </summary>
    public string GetString(int i) => _r.GetValue(i) switch
    {
        string s => s,
        DBNull => throw new InvalidCastException("Data is Null. This method or property cannot be called on Null values."),
        var v => Convert.ToString(v, CultureInfo.InvariantCulture)!
    };
    /// <summary>
    /// Converts any numeric or text value; the library throws InvalidCastException when the column
    /// is not an int.
    /// </summary>
    public int GetInt32(int i) => Convert.ToInt32(_r.GetValue(i), CultureInfo.InvariantCulture);
    public decimal GetDecimal(int i) => Convert.ToDecimal(_r.GetValue(i), CultureInfo.InvariantCulture);
    public void Dispose() => _r.Dispose();
    public ValueTask DisposeAsync() => _r.DisposeAsync();
}

/// <summary>
/// Carries only a message and an inner exception, without the library's Number and Errors.
/// </summary>
public sealed class SqlException : DbException
{
    internal SqlException(string message, Exception? inner) : base(message, inner) { }
}
