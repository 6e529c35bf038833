// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// prepares the PostgreSQL database (creates it when missing, installs setup.sql) and opens the connection pool.
using Npgsql;

namespace SqlServerStandIn;

static class PgSetup
{
    public static NpgsqlDataSource Open(string connectionString)
    {
        var builder = new NpgsqlConnectionStringBuilder(connectionString);
        EnsureDatabase(builder);
        builder.SearchPath = "dbo,pg_catalog,public";
        builder.Timezone ??= TimeZoneInfo.Local.Id;
        builder.ApplicationName ??= "sqlserver-stand-in";
        builder.IncludeErrorDetail = true;
        string sql;
        using (var stream = typeof(PgSetup).Assembly.GetManifestResourceStream("setup.sql"))
        using (var reader = new StreamReader(stream)) sql = reader.ReadToEnd();
        using (var conn = new NpgsqlConnection(builder.ConnectionString))
        {
            conn.Open();
            using var tx = conn.BeginTransaction();
            new NpgsqlCommand("SELECT pg_advisory_xact_lock(1433)", conn, tx).ExecuteNonQuery();
            new NpgsqlCommand(sql, conn, tx).ExecuteNonQuery();
            tx.Commit();
        }
        // opened after setup so that the citext type is known to the pool's connections
        return NpgsqlDataSource.Create(builder.ConnectionString);
    }

    static void EnsureDatabase(NpgsqlConnectionStringBuilder builder)
    {
        try
        {
            using var conn = new NpgsqlConnection(builder.ConnectionString);
            conn.Open();
        }
        catch (PostgresException e) when (e.SqlState == "3D000")
        {
            var admin = new NpgsqlConnectionStringBuilder(builder.ConnectionString) { Database = "postgres", Pooling = false };
            using var conn = new NpgsqlConnection(admin.ConnectionString);
            conn.Open();
            new NpgsqlCommand($"CREATE DATABASE \"{builder.Database.Replace("\"", "\"\"")}\"", conn).ExecuteNonQuery();
            Program.Log($"created PostgreSQL database {builder.Database}");
        }
    }
}
