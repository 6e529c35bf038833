// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// runs translated statements on PostgreSQL for one client session and writes the TDS results.
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>Session state of one client: its PostgreSQL connection (kept while a transaction is open) and SET options.</summary>
sealed class Executor : IDisposable
{
    static long lastTransactionId;
    readonly NpgsqlDataSource dataSource;
    NpgsqlConnection connection;
    long transactionId;
    bool noCount, fmtOnly;
    long rowCount;

    public Executor(NpgsqlDataSource dataSource, PgCatalog catalog) { this.dataSource = dataSource; Catalog = catalog; }

    public PgCatalog Catalog { get; }
    /// <summary>Called with the text of every error (script runs log them).</summary>
    public Action<string> OnError;
    /// <summary>Target of the last INSERT BULK statement, waiting for its BULKLOAD rows.</summary>
    public Step PendingBulk;

    bool InTransaction => transactionId != 0;

    public NpgsqlConnection Connection() => connection ??= dataSource.OpenConnection();

    /// <summary>Gives the PostgreSQL connection back to the pool unless a transaction needs it.</summary>
    public void Release()
    {
        if (connection == null) return;
        if (InTransaction && connection.FullState == System.Data.ConnectionState.Open) return;
        connection.Dispose();
        connection = null;
        transactionId = 0;
    }

    public void Dispose() { transactionId = 0; Release(); }

    /// <summary>Connection reset asked by a pooled client: roll back (unless kept) and clear the SET options.</summary>
    public void Reset(bool keepTransaction, TdsWriter w)
    {
        noCount = fmtOnly = false;
        if (!keepTransaction && InTransaction) Rollback(w, silent: true);
    }

    /// <summary>Runs a SQL batch (or the statement of sp_executesql) and writes its results.</summary>
    public void Run(string sql, IReadOnlyList<RpcParam> parameters, TdsWriter w, bool rpc)
    {
        byte done = rpc ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken;
        bool failed = false;
        try
        {
            var steps = SqlTranslator.Translate(sql, Catalog);
            foreach (var step in steps) failed |= !RunStep(step.Current(Catalog), parameters, w, done);
        }
        catch (Exception e)
        {
            failed = true;
            Error(w, e, done, 0);
        }
        finally { Release(); }
        if (rpc) { w.ReturnStatus(0); w.Done(TdsWriter.DoneProcToken, failed ? TdsWriter.DoneError : (ushort)0, 0, 0); }
        else w.Done(TdsWriter.DoneToken, failed ? TdsWriter.DoneError : (ushort)0, 0, 0);
    }

    bool RunStep(Step step, IReadOnlyList<RpcParam> parameters, TdsWriter w, byte done)
    {
        switch (step.Kind)
        {
            case StepKind.Error:
                ReportError(w, step.ErrorNumber, step.Sql, 16);
                w.Done(done, TdsWriter.DoneError, 0, 0);
                return false;
            case StepKind.Nop:
                return true;
            case StepKind.SetOption:
                if (step.Option == "NoCount") noCount = step.On;
                if (step.Option == "FmtOnly") fmtOnly = step.On;
                return true;
            case StepKind.Begin:
                // A nested BEGIN TRANSACTION does nothing here and the first COMMIT ends the whole
                // transaction, unlike SQL Server, which counts nesting levels and commits only at
                // the outermost COMMIT.
                if (!InTransaction) Begin(w, null);
                w.Done(done, 0, 0, 0);
                return true;
            case StepKind.Commit:
            case StepKind.Rollback:
                if (!InTransaction)
                {
                    ReportError(w, step.Kind == StepKind.Commit ? 3902 : 3903,
                        $"The {(step.Kind == StepKind.Commit ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.", 16);
                    w.Done(done, TdsWriter.DoneError, 0, 0);
                    return false;
                }
                if (step.Kind == StepKind.Commit) Commit(w); else Rollback(w);
                w.Done(done, 0, 0, 0);
                return true;
            case StepKind.If:
            {
                bool ok = Query(step, parameters, w, done, out object value);
                if (!ok) return false;
                foreach (var s in Convert.ToInt32(value) == 1 ? step.Then : step.Else) ok &= RunStep(s.Current(Catalog), parameters, w, done);
                return ok;
            }
            case StepKind.Block:
            {
                bool ok = true;
                foreach (var s in step.Then) ok &= RunStep(s.Current(Catalog), parameters, w, done);
                return ok;
            }
            case StepKind.Collations:
            {
                // the collation query of SqlBulkCopy: one row per column, in column order
                var query = new Step
                {
                    Sql = @"SELECT a.attnum::integer AS colid, a.attname::text AS name, CAST(NULL AS bytea) AS tds_collation,
                        CASE WHEN t.typcategory = 'S' THEN 'SQL_Latin1_General_CP1_CI_AS' END AS collation_name
                        FROM pg_attribute a JOIN pg_type t ON t.oid = a.atttypid
                        WHERE a.attrelid = to_regclass($1) AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum",
                    Params = { "@table" }, CurCmd = 0xC1,
                };
                // Every string column reports the fixed collation name
                // SQL_Latin1_General_CP1_CI_AS with a null TDS collation, and other columns a null
                // name, whereas SQL Server reports each column's own collation.
                return Execute(query, new[] { new RpcParam("@table", step.Table, NpgsqlDbType.Text) }, w, done);
            }
            case StepKind.InsertBulk:
                PendingBulk = step;
                w.Done(done, 0, 0, 0);
                return true;
            default:
                return Execute(step, parameters, w, done);
        }
    }

    NpgsqlCommand Command(Step step, IReadOnlyList<RpcParam> parameters)
    {
        var cmd = new NpgsqlCommand(step.Sql, Connection());
        foreach (var name in step.Params)
        {
            // @@TRANCOUNT is only ever 1 or 0 and @@ERROR is always 0 in this stub, whereas SQL
            // Server gives the nesting depth and the number of the last error.
            var p = name.ToUpperInvariant() switch
            {
                "@@TRANCOUNT" => new RpcParam(name, InTransaction ? 1 : 0, NpgsqlDbType.Integer),
                "@@ROWCOUNT" => new RpcParam(name, (int)rowCount, NpgsqlDbType.Integer),
                "@@ERROR" => new RpcParam(name, 0, NpgsqlDbType.Integer),
                _ => parameters?.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)),
            };
            if (p == null) throw new StandInException(137, $"Must declare the scalar variable \"{name}\".");
            cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = p.Type, Value = p.Value ?? DBNull.Value });
        }
        if (Program.Trace)
            Program.Log(step.Sql + string.Concat(cmd.Parameters.Select((p, i) => $"\n    ${i + 1} {p.NpgsqlDbType} = {(p.Value is DateTime d ? d.ToString("o") : p.Value)}")));
        return cmd;
    }

    bool Query(Step step, IReadOnlyList<RpcParam> parameters, TdsWriter w, byte done, out object value)
    {
        value = null;
        bool savepoint = InTransaction;
        try
        {
            using var cmd = Command(step, parameters);
            if (savepoint) Exec("SAVEPOINT tds_statement");
            value = cmd.ExecuteScalar();
            if (savepoint) Exec("RELEASE SAVEPOINT tds_statement");
            return true;
        }
        catch (Exception e)
        {
            RollbackStatement(savepoint);
            Error(w, e, done, 0);
            return false;
        }
    }

    /// <summary>PostgreSQL aborts a transaction at its first error; SQL Server only the failed statement.</summary>
    void RollbackStatement(bool savepoint)
    {
        if (savepoint && connection?.FullState == System.Data.ConnectionState.Open)
            try { Exec("ROLLBACK TO SAVEPOINT tds_statement"); } catch (Exception) { }
    }

    /// <summary>Runs one statement: result sets go out as COLMETADATA/ROW tokens, then DONE with the row count.</summary>
    bool Execute(Step step, IReadOnlyList<RpcParam> parameters, TdsWriter w, byte done)
    {
        if (fmtOnly && step.CurCmd != 0xC1) { w.Done(done, 0, step.CurCmd, 0); return true; }
        bool savepoint = InTransaction;
        try
        {
            using var cmd = Command(step, parameters);
            if (savepoint) Exec("SAVEPOINT tds_statement");
            long count = 0;
            using (var reader = cmd.ExecuteReader(fmtOnly ? System.Data.CommandBehavior.SchemaOnly : System.Data.CommandBehavior.Default))
            {
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var columns = ResultColumn.FromReader(reader, Catalog);
                    ResultColumn.WriteMetadata(w, columns);
                    while (reader.Read()) { ResultColumn.WriteRow(w, columns, reader); count++; }
                } while (reader.NextResult());
                if (step.CurCmd is 0xC3 or 0xC4 or 0xC5 && reader.RecordsAffected >= 0) count = reader.RecordsAffected;
            }
            if (step.IdentityColumn != null) ResyncIdentity(step.Table);
            if (savepoint) Exec("RELEASE SAVEPOINT tds_statement");
            if (step.IsDdl) Catalog.Invalidate();
            rowCount = count;
            w.Done(done, noCount || step.CurCmd == 0 ? (ushort)0 : TdsWriter.DoneCount, step.CurCmd, count);
            return true;
        }
        catch (Exception e)
        {
            RollbackStatement(savepoint);
            if (step.IsDdl) Catalog.Invalidate();
            Error(w, e, done, step.CurCmd);
            return false;
        }
    }

    public void ResyncIdentity(string table)
    {
        using var cmd = new NpgsqlCommand("SELECT dbo.resync_identity($1::regclass)", Connection());
        cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Text, Value = table });
        cmd.ExecuteNonQuery();
    }

    void Exec(string sql)
    {
        using var cmd = new NpgsqlCommand(sql, Connection());
        cmd.ExecuteNonQuery();
    }

    static readonly string[] Isolation = { null, "READ UNCOMMITTED", "READ COMMITTED", "REPEATABLE READ", "SERIALIZABLE", "REPEATABLE READ" };

    /// <summary>Begins a transaction (TDS transaction manager request or BEGIN TRAN) and announces its descriptor.</summary>
    public void Begin(TdsWriter w, byte? isolationLevel)
    {
        string level = isolationLevel is > 0 and < 6 ? Isolation[isolationLevel.Value] : null;
        Exec(level == null ? "BEGIN" : "BEGIN ISOLATION LEVEL " + level);
        transactionId = Interlocked.Increment(ref lastTransactionId);
        w.EnvChangeBytes(8, BitConverter.GetBytes(transactionId), Array.Empty<byte>());
    }

    public void Commit(TdsWriter w)
    {
        if (!InTransaction) return;
        long id = transactionId;
        try { Exec("COMMIT"); }
        finally { transactionId = 0; w.EnvChangeBytes(9, Array.Empty<byte>(), BitConverter.GetBytes(id)); Release(); }
    }

    public void Rollback(TdsWriter w, bool silent = false)
    {
        if (!InTransaction) return;
        long id = transactionId;
        try { if (connection?.FullState == System.Data.ConnectionState.Open) Exec("ROLLBACK"); }
        catch (Exception) { }
        finally { transactionId = 0; if (!silent) w.EnvChangeBytes(10, Array.Empty<byte>(), BitConverter.GetBytes(id)); Release(); }
    }

    public void Savepoint(string name) => Exec("SAVEPOINT " + PgEmitter.Quote(name));

    /// <summary>Writes an ERROR token and a DONE with the error flag; the session goes on.</summary>
    public void Error(TdsWriter w, Exception e, byte done, ushort curCmd)
    {
        // PostgreSQL errors outside the mapped states keep PostgreSQL's message text and get
        // number 50000, rather than SQL Server's own number and wording.
        var (number, message, severity) = e switch
        {
            StandInException s => (s.Number, s.Message, (byte)16),
            PostgresException p => (SqlNumber(p.SqlState), Message(p), p.SqlState == "40P01" ? (byte)13 : (byte)16),
            _ => (50000, e.Message, (byte)16),
        };
        ReportError(w, number, message, severity);
        w.Done(done, TdsWriter.DoneError, curCmd, 0);
        if (connection != null && connection.FullState != System.Data.ConnectionState.Open) { transactionId = 0; Release(); }
    }

    void ReportError(TdsWriter w, int number, string message, byte severity)
    {
        OnError?.Invoke($"Msg {number}: {message}");
        w.Error(number, message, 1, severity);
    }

    /// <summary>SQL Server's wording for the errors callers most often show or log.</summary>
    static string Message(PostgresException p) => p.SqlState switch
    {
        "23505" => $"Violation of {(p.ConstraintName?.StartsWith("PK") == true ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{p.ConstraintName}'. Cannot insert duplicate key in object '{p.SchemaName}.{p.TableName}'. {p.Detail}",
        "23502" => $"Cannot insert the value NULL into column '{p.ColumnName}', table '{p.SchemaName}.{p.TableName}'; column does not allow nulls.",
        "23503" => $"The statement conflicted with the FOREIGN KEY constraint \"{p.ConstraintName}\". The conflict occurred in table \"{p.SchemaName}.{p.TableName}\". {p.Detail}",
        _ => p.MessageText + (string.IsNullOrEmpty(p.Detail) ? "" : " " + p.Detail),
    };

    /// <summary>SQL Server error numbers for the PostgreSQL errors a caller may test for.</summary>
    static int SqlNumber(string state) => state switch
    {
        "23505" => 2627, "23503" => 547, "23514" => 547, "23502" => 515, "42P01" => 208, "42703" => 207, "42601" => 102,
        "42P07" or "42710" => 2714, "40P01" => 1205, "22003" => 8115, "22012" => 8134, "22P02" or "22007" or "22008" => 245,
        "42883" => 195, "57014" => 3617, _ => 50000,
    };
}
