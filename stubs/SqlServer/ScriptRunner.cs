// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// runs a T-SQL script file the way the Configuration Wizard does (batches split at GO lines, errors logged, run goes on).
using Npgsql;

namespace SqlServerStandIn;

static class ScriptRunner
{
    /// <summary>Returns the number of batches that failed.</summary>
    public static int Run(string path, NpgsqlDataSource dataSource, PgCatalog catalog)
    {
        var batches = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var line in File.ReadAllText(path).Split('\n', '\r'))
        {
            if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) { batches.Add(current.ToString()); current.Clear(); }
            else if (line.Length > 0) current.Append(line).Append('\n');
        }
        batches.Add(current.ToString());
        int failed = 0, number = 0;
        using var executor = new Executor(dataSource, catalog);
        foreach (var batch in batches.Where(b => b.Trim().Length > 0))
        {
            number++;
            bool error = false;
            executor.OnError = message => { error = true; Program.Log($"{Path.GetFileName(path)} batch {number}: {message}"); };
            executor.Run(batch, null, new TdsWriter(null), rpc: false);
            if (error) failed++;
        }
        Program.Log($"{Path.GetFileName(path)}: {number} batches run, {failed} with errors");
        return failed;
    }
}
