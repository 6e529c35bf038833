// Stand-in replacing Microsoft SQL Server for this project's local runs and tests.
//
// A TDS 7.4 server on 127.0.0.1 for System.Data.SqlClient (Mono) that keeps the data in PostgreSQL,
// translating the T-SQL it receives (LINQ to SQL, create.sql, the project's raw SQL) to PostgreSQL.
//
// Usage: dotnet SqlServer.dll --pg "Host=127.0.0.1;Port=5432;Username=chime;Password=chime;Database=chime"
//                             [--port 14330] [--run-script create.sql] [--init-script create.sql]
//   --pg            Npgsql connection string; the database is created when missing (the role must exist).
//   --port          TCP port to serve on 127.0.0.1; without it the program exits after the scripts.
//   --run-script    runs a T-SQL file (split at GO lines, errors logged, later batches still run).
//   --init-script   the same, but only when schema dbo has no table yet (a new database).
//   --trace         logs every PostgreSQL statement with its parameters (to stderr).
// Clients connect with "Data Source=127.0.0.1,14330;Initial Catalog=Chime;User ID=chime;Password=..."
// (any login is accepted; every catalog of sys.databases maps to the one PostgreSQL database, another is refused
// with error 4060 as SQL Server refuses it).
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    static readonly object LogLock = new();
    public static bool Trace;

    public static void Log(string message)
    {
        lock (LogLock) Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [sqlserver] {message}");
    }

    static int Main(string[] args)
    {
        string pg = null, runScript = null, initScript = null;
        int port = 0;
        for (int i = 0; i < args.Length; i += 2)
        {
            if (args[i] == "--trace") { Trace = true; i--; continue; }
            if (i + 1 >= args.Length) { Log("missing value for " + args[i]); return 2; }
            switch (args[i])
            {
                case "--pg": pg = args[i + 1]; break;
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--run-script": runScript = args[i + 1]; break;
                case "--init-script": initScript = args[i + 1]; break;
                default: Log("unknown argument " + args[i]); return 2;
            }
        }
        if (pg == null || (port == 0 && runScript == null && initScript == null))
        {
            Log("usage: SqlServer --pg <Npgsql connection string> [--port <port>] [--run-script <file>] [--init-script <file>]");
            return 2;
        }
        NpgsqlDataSource dataSource;
        for (int attempt = 1; ; attempt++)
        {
            try { dataSource = PgSetup.Open(pg); break; }
            catch (NpgsqlException e) when (attempt < 30 && (e is not PostgresException p || p.SqlState == "57P03"))
            {
                Log("waiting for PostgreSQL: " + e.Message);   // it may still be starting
                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                Log("cannot prepare the PostgreSQL database: " + e.Message);
                return 1;
            }
        }
        var catalog = new PgCatalog(dataSource);
        int failed = 0;   // batches with errors (logged)
        if (initScript != null)
        {
            using var conn = dataSource.OpenConnection();
            var tables = (long)new NpgsqlCommand("SELECT count(*) FROM pg_tables WHERE schemaname = 'dbo'", conn).ExecuteScalar();
            if (tables == 0) failed += ScriptRunner.Run(initScript, dataSource, catalog);
            else Log($"{Path.GetFileName(initScript)} not run: the database already has {tables} tables");
        }
        if (runScript != null) failed += ScriptRunner.Run(runScript, dataSource, catalog);
        if (port == 0) return 0;   // like the wizard: failed batches are logged, not fatal
        new TdsServer(dataSource, catalog).Serve(port);
        return 0;
    }
}
