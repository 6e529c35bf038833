// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// a cached view of the PostgreSQL tables and columns the translated T-SQL refers to.
using Npgsql;

namespace SqlServerStandIn;

/// <summary>Tables and columns of the user schemas, reloaded after DDL.</summary>
sealed class PgCatalog
{
    public sealed class ColumnInfo { public string Name, Type; public bool Identity; }
    public sealed class TableInfo { public string Schema, Name; public List<ColumnInfo> Columns = new(); }

    sealed class Snapshot
    {
        public readonly Dictionary<uint, TableInfo> ByOid = new();
        public readonly Dictionary<string, TableInfo> ByName = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Names = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> CaseFix = new(StringComparer.OrdinalIgnoreCase);
    }

    readonly NpgsqlDataSource dataSource;
    volatile Snapshot snapshot;
    int version;

    public PgCatalog(NpgsqlDataSource dataSource) => this.dataSource = dataSource;

    /// <summary>Changes after every DDL statement; translations made before are redone.</summary>
    public int Version => Volatile.Read(ref version);

    public void Invalidate() { Interlocked.Increment(ref version); snapshot = null; }

    Snapshot Get()
    {
        var s = snapshot;
        if (s != null) return s;
        int v = Version;
        s = new Snapshot();
        using (var conn = dataSource.OpenConnection())
        using (var cmd = new NpgsqlCommand(@"SELECT c.oid, n.nspname, c.relname, a.attnum, a.attname, format_type(a.atttypid, a.atttypmod), a.attidentity <> ''
            FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
            JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
            WHERE c.relkind IN ('r', 'v', 'p', 'm', 'f') AND n.nspname IN ('dbo', 'sys', 'INFORMATION_SCHEMA')
            ORDER BY c.oid, a.attnum", conn))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
            {
                uint oid = r.GetFieldValue<uint>(0);
                if (!s.ByOid.TryGetValue(oid, out var table))
                {
                    table = new TableInfo { Schema = r.GetString(1), Name = r.GetString(2) };
                    s.ByOid[oid] = table;
                    s.ByName[table.Schema + "." + table.Name] = table;
                    Add(s, table.Schema); Add(s, table.Name);
                }
                var col = new ColumnInfo { Name = r.GetString(4), Type = r.GetString(5), Identity = r.GetBoolean(6) };
                while (table.Columns.Count < r.GetInt16(3) - 1) table.Columns.Add(null);
                table.Columns.Add(col);
                Add(s, col.Name);
            }
        }
        if (v == Version) snapshot = s;
        return s;
    }

    static void Add(Snapshot s, string name)
    {
        if (!s.Names.Add(name)) return;
        // a name that differs from another only by case is ambiguous: leave such names as written
        if (s.CaseFix.TryGetValue(name, out var other) && other != name) s.CaseFix[name] = null;
        else s.CaseFix[name] = name;
    }

    /// <summary>Column of a result set, found by the table OID and column number PostgreSQL reports.</summary>
    public ColumnInfo Column(uint tableOid, int attnum)
    {
        if (tableOid == 0 || attnum <= 0) return null;
        return Get().ByOid.TryGetValue(tableOid, out var t) && attnum <= t.Columns.Count ? t.Columns[attnum - 1] : null;
    }

    /// <summary>Table by its (case-insensitive) name; the schema defaults to dbo.</summary>
    public TableInfo Table(string schema, string name) =>
        Get().ByName.TryGetValue((schema ?? "dbo") + "." + name, out var t) ? t : null;

    /// <summary>SQL Server names are case-insensitive: an identifier is spelled as the catalog spells it.</summary>
    public string FixCase(string identifier)
    {
        var s = Get();
        if (s.Names.Contains(identifier)) return identifier;
        return s.CaseFix.TryGetValue(identifier, out var fixedName) && fixedName != null ? fixedName : identifier;
    }
}
