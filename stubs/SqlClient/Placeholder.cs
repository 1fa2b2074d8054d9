namespace Microsoft.Data.SqlClient;
public class SqlConnection {}
