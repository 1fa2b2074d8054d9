// TEMPORARY compile placeholder; replaced by the real stand-in (branch sql).
using System.Data.Common;
namespace Microsoft.Data.SqlClient;
public class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }
    public SqlConnectionStringBuilder(string s) { }
    public string DataSource { get; set; } = ""; public string InitialCatalog { get; set; } = "";
    public string UserID { get; set; } = ""; public string Password { get; set; } = "";
    public bool IntegratedSecurity { get; set; } public bool TrustServerCertificate { get; set; }
    public bool Encrypt { get; set; } public int ConnectTimeout { get; set; }
}
public class SqlConnection : IDisposable, IAsyncDisposable
{
    public SqlConnection(string s) { }
    public Task OpenAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public SqlCommand CreateCommand() => throw new NotImplementedException();
    public void Dispose() { }
    public ValueTask DisposeAsync() => default;
}
public class SqlParameterCollection { public object AddWithValue(string n, object? v) => throw new NotImplementedException(); }
public class SqlCommand : IDisposable, IAsyncDisposable
{
    public SqlCommand() { }
    public SqlCommand(string s, SqlConnection c) { }
    public string CommandText { get; set; } = ""; public int CommandTimeout { get; set; }
    public SqlParameterCollection Parameters { get; } = new();
    public Task<SqlDataReader> ExecuteReaderAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<object?> ExecuteScalarAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<int> ExecuteNonQueryAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public void Dispose() { }
    public ValueTask DisposeAsync() => default;
}
public class SqlDataReader : IDisposable, IAsyncDisposable
{
    public Task<bool> ReadAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public bool IsDBNull(int i) => throw new NotImplementedException();
    public string GetString(int i) => throw new NotImplementedException();
    public int GetInt32(int i) => throw new NotImplementedException();
    public decimal GetDecimal(int i) => throw new NotImplementedException();
    public void Dispose() { }
    public ValueTask DisposeAsync() => default;
}
public class SqlException : Exception { }
