// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// writes a parsed T-SQL fragment as PostgreSQL text.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// Copies the tokens of a statement, rewriting the fragments that differ in PostgreSQL
/// ([names], N'', @params, TOP, CONVERT, date functions, APPLY, DDL types, ...).
/// </summary>
sealed class PgEmitter
{
    readonly IList<TSqlParserToken> tokens;
    readonly PgCatalog catalog;
    readonly Dictionary<int, List<TSqlFragment>> startingAt = new();
    readonly HashSet<TSqlFragment> active = new();
    readonly HashSet<TSqlFragment> inSetOperation = new();
    /// <summary>Table aliases (and table names) of the statement, to find the type of a column reference.</summary>
    readonly Dictionary<string, SchemaObjectName> tables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Literal replacements, e.g. 1/0 assigned to a boolean column become TRUE/FALSE.</summary>
    public readonly Dictionary<TSqlFragment, string> Overrides = new();
    StringBuilder sb = new();
    List<string> parameters;

    /// <summary>Set for DDL: names are created as written, not matched case-insensitively to existing ones.</summary>
    public bool ExactNames;

    public PgEmitter(TSqlFragment root, PgCatalog catalog)
    {
        tokens = root.ScriptTokenStream;
        this.catalog = catalog;
        root.Accept(new Collector(this));
    }

    sealed class Collector : TSqlFragmentVisitor
    {
        readonly PgEmitter e;
        public Collector(PgEmitter e) => this.e = e;
        public override void Visit(TSqlFragment node)
        {
            if (node.FirstTokenIndex < 0) return;
            if (!e.startingAt.TryGetValue(node.FirstTokenIndex, out var list)) e.startingAt[node.FirstTokenIndex] = list = new();
            list.Add(node);
            if (node is BinaryQueryExpression b) { e.inSetOperation.Add(b.FirstQueryExpression); e.inSetOperation.Add(b.SecondQueryExpression); }
            if (node is NamedTableReference t) e.tables[t.Alias?.Value ?? t.SchemaObject.BaseIdentifier.Value] = t.SchemaObject;
        }
    }

    /// <summary>Translates a fragment; T-SQL parameters it uses are appended to <paramref name="parameterNames"/>.</summary>
    public string Translate(TSqlFragment fragment, List<string> parameterNames)
    {
        parameters = parameterNames;
        sb = new StringBuilder();
        Emit(fragment);
        return sb.ToString().Trim();
    }

    public string Translate(Action<PgEmitter> body, List<string> parameterNames)
    {
        parameters = parameterNames;
        sb = new StringBuilder();
        body(this);
        return sb.ToString().Trim();
    }

    public void Out(string s) => sb.Append(s);

    public void Emit(TSqlFragment f)
    {
        if (f == null) return;
        if (!active.Contains(f) && IsSpecial(f)) Special(f);
        else Range(f.FirstTokenIndex, f.LastTokenIndex);
    }

    /// <summary>Emits tokens a..b, rewriting the outermost special fragment found at each position.</summary>
    public void Range(int a, int b)
    {
        for (int i = a; i <= b;)
        {
            TSqlFragment special = null;
            if (startingAt.TryGetValue(i, out var list))
                foreach (var f in list)
                    if (f.LastTokenIndex <= b && !active.Contains(f) && IsSpecial(f)) { special = f; break; }
            if (special != null) { Special(special); i = special.LastTokenIndex + 1; continue; }
            var t = tokens[i++];
            if (t.TokenType == TSqlTokenType.Collate)
            {
                while (i <= b && tokens[i].TokenType == TSqlTokenType.WhiteSpace) i++;
                // Unlike SQL Server, a COLLATE clause has no effect in this stub: the clause is
                // dropped, so a query that asks for a case-sensitive or accent-sensitive collation
                // still compares case-insensitively.
                i++;   // the collation name: text is case-insensitive (citext) anyway
                continue;
            }
            Token(t);
        }
    }

    void Token(TSqlParserToken t)
    {
        switch (t.TokenType)
        {
            case TSqlTokenType.WhiteSpace: case TSqlTokenType.SingleLineComment: case TSqlTokenType.MultilineComment:
                if (sb.Length > 0 && sb[^1] != ' ' && sb[^1] != '(') sb.Append(' ');
                return;
            case TSqlTokenType.Semicolon: return;
            case TSqlTokenType.Exists: return;   // written by the ExistsPredicate that follows (its fragment starts after the keyword)
            case TSqlTokenType.QuotedIdentifier: sb.Append(Quote(t.Text.Substring(1, t.Text.Length - 2).Replace("]]", "]"))); return;
            case TSqlTokenType.UnicodeStringLiteral: sb.Append(t.Text.Substring(1)); return;
            case TSqlTokenType.Variable: sb.Append(Param(t.Text)); return;
        }
        sb.Append(t.Text switch { "!=" => "<>", "^" => "#", "!<" => ">=", "!>" => "<=", _ => t.Text });
    }

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    string Param(string name)
    {
        int i = parameters.FindIndex(p => string.Equals(p, name, StringComparison.OrdinalIgnoreCase));
        if (i < 0) { parameters.Add(name); i = parameters.Count - 1; }
        return "$" + (i + 1);
    }

    string Text(TSqlFragment f)
    {
        var s = new StringBuilder();
        for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++) s.Append(tokens[i].Text);
        return s.ToString();
    }

    bool IsSpecial(TSqlFragment f) => Overrides.ContainsKey(f) || f switch
    {
        Identifier or SchemaObjectName or VariableReference or GlobalVariableExpression or StringLiteral or BinaryLiteral => true,
        QuerySpecification q => q.TopRowFilter != null,
        TopRowFilter or FunctionCall or ConvertCall or CastCall or TryConvertCall or TryCastCall or IIfCall or ParameterlessCall => true,
        UnqualifiedJoin j => j.UnqualifiedJoinType != UnqualifiedJoinType.CrossJoin,
        NamedTableReference or ExpressionWithSortOrder or DataTypeReference => true,
        InsertSpecification or ExistsPredicate => true,
        CoalesceExpression c => MixesBit(c.Expressions),
        SearchedCaseExpression c => MixesBit(c.WhenClauses.Select(w => w.ThenExpression).Append(c.ElseExpression)),
        DeleteSpecification d => d.FromClause == null,
        _ => false,
    };

    void Special(TSqlFragment f)
    {
        active.Add(f);
        try
        {
            if (Overrides.TryGetValue(f, out var replacement)) { sb.Append(replacement); return; }
            switch (f)
            {
                case Identifier id: sb.Append(Quote(ExactNames ? id.Value : catalog.FixCase(id.Value))); break;
                case SchemaObjectName n:
                    if (n.SchemaIdentifier != null && !n.BaseIdentifier.Value.StartsWith('#')) { Emit(n.SchemaIdentifier); sb.Append('.'); }
                    Emit(n.BaseIdentifier);
                    break;
                case VariableReference v: sb.Append(Param(v.Name)); break;
                case GlobalVariableExpression g: sb.Append(GlobalVariable(g.Name)); break;
                case StringLiteral s: sb.Append('\'').Append(s.Value.Replace("'", "''")).Append('\''); break;
                case BinaryLiteral b: sb.Append("'\\x").Append(b.Value.Length > 2 ? b.Value.Substring(2) : "").Append("'::bytea"); break;
                case QuerySpecification q:
                    bool wrap = inSetOperation.Contains(q);
                    if (wrap) sb.Append('(');
                    Range(q.FirstTokenIndex, q.LastTokenIndex);
                    // A TOP n PERCENT gets no LIMIT, and the TopRowFilter itself writes nothing.
                    // Such a query therefore returns every row in this stub, unlike SQL Server,
                    // which returns that share of the rows. WITH TIES is dropped in the same way.
                    if (!q.TopRowFilter.Percent) { sb.Append(" LIMIT "); Emit(q.TopRowFilter.Expression); }
                    if (wrap) sb.Append(')');
                    break;
                case TopRowFilter: break;
                case FunctionCall fc: Function(fc); break;
                // The CONVERT style argument is ignored in this stub, unlike SQL Server, where the
                // style chooses the date or number format of the conversion.
                case ConvertCall c: Cast(c.Parameter, c.DataType); break;
                case CastCall c: Cast(c.Parameter, c.DataType); break;
                // TRY_CONVERT and TRY_CAST become a plain CAST in this stub. A value that cannot
                // be converted therefore raises an error, unlike SQL Server, which gives NULL.
                case TryConvertCall c: Cast(c.Parameter, c.DataType); break;
                case TryCastCall c: Cast(c.Parameter, c.DataType); break;
                case IIfCall c:
                    sb.Append("CASE WHEN "); Emit(c.Predicate); sb.Append(" THEN "); Emit(c.ThenExpression);
                    sb.Append(" ELSE "); Emit(c.ElseExpression); sb.Append(" END");
                    break;
                case ParameterlessCall p:
                    // Every parameterless call other than CURRENT_TIMESTAMP and CURRENT_DATE (such
                    // as CURRENT_USER, SESSION_USER, SYSTEM_USER or USER) gives the fixed text
                    // 'dbo' here. SQL Server returns the actual user or login name.
                    sb.Append(p.ParameterlessCallType switch
                    {
                        ParameterlessCallType.CurrentTimestamp => "CAST(dbo.getdate() AS timestamp(3))",
                        ParameterlessCallType.CurrentDate => "CURRENT_DATE",
                        _ => "CAST('dbo' AS citext)",
                    });
                    break;
                case UnqualifiedJoin j:
                    Emit(j.FirstTableReference);
                    bool outer = j.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply;
                    sb.Append(outer ? " LEFT JOIN LATERAL " : " CROSS JOIN LATERAL ");
                    Emit(j.SecondTableReference);
                    if (outer) sb.Append(" ON TRUE");
                    break;
                case NamedTableReference t:
                    Emit(t.SchemaObject);
                    if (t.Alias != null) { sb.Append(" AS "); Emit(t.Alias); }
                    break;
                case ExpressionWithSortOrder o:
                    Emit(o.Expression);
                    sb.Append(o.SortOrder == SortOrder.Descending ? " DESC NULLS LAST" : " ASC NULLS FIRST");
                    break;
                case DataTypeReference d: sb.Append(PgType(d)); break;
                case InsertSpecification ins: Insert(ins); break;
                case ExistsPredicate x: sb.Append("EXISTS ("); Emit(x.Subquery.QueryExpression); sb.Append(')'); break;
                case CoalesceExpression c: sb.Append("COALESCE("); BitsAsIntegers(c.Expressions); sb.Append(')'); break;
                case SearchedCaseExpression c:
                    sb.Append("CASE");
                    foreach (var when in c.WhenClauses) { sb.Append(" WHEN "); Emit(when.WhenExpression); sb.Append(" THEN "); BitsAsIntegers(new[] { when.ThenExpression }); }
                    if (c.ElseExpression != null) { sb.Append(" ELSE "); BitsAsIntegers(new[] { c.ElseExpression }); }
                    sb.Append(" END");
                    break;
                case DeleteSpecification del:
                    // Only the target and the WHERE clause are written. A TOP on the DELETE
                    // therefore removes every matching row, and its OUTPUT clause returns nothing
                    // in this stub, unlike SQL Server.
                    sb.Append("DELETE FROM "); Emit(del.Target);
                    if (del.WhereClause != null) { sb.Append(' '); Emit(del.WhereClause); }
                    break;
            }
        }
        finally { active.Remove(f); }
    }

    /// <summary>True for a reference to a bit (boolean) column of a table of the statement.</summary>
    bool IsBitColumn(ScalarExpression e)
    {
        while (e is ParenthesisExpression p) e = p.Expression;
        if (e is not ColumnReferenceExpression { MultiPartIdentifier: { } name }) return false;
        var ids = name.Identifiers;
        IEnumerable<SchemaObjectName> candidates = ids.Count >= 2
            ? (tables.TryGetValue(ids[^2].Value, out var t) ? new[] { t } : Array.Empty<SchemaObjectName>())
            : tables.Values;
        return candidates.Any(o => catalog.Table(o.SchemaIdentifier?.Value, o.BaseIdentifier.Value)?.Columns
            .Any(c => c != null && c.Type == "boolean" && string.Equals(c.Name, ids[^1].Value, StringComparison.OrdinalIgnoreCase)) == true);
    }

    /// <summary>SQL Server mixes bit and int freely (the result is int); PostgreSQL's boolean must be cast.</summary>
    bool MixesBit(IEnumerable<ScalarExpression> values)
    {
        var list = values.Where(v => v != null).ToList();
        return list.Any(IsBitColumn) && !list.All(IsBitColumn);
    }

    void BitsAsIntegers(IEnumerable<ScalarExpression> values)
    {
        bool mixed = MixesBit(values), first = true;
        foreach (var v in values)
        {
            if (!first) sb.Append(", ");
            first = false;
            if (mixed && IsBitColumn(v)) { sb.Append("CAST("); Emit(v); sb.Append(" AS integer)"); }
            else Emit(v);
        }
    }

    string GlobalVariable(string name) => name.ToUpperInvariant() switch
    {
        "@@IDENTITY" => "CAST(dbo.scope_identity() AS numeric(38,0))",
        "@@VERSION" => "CAST('Microsoft SQL Server 2008 R2 (10.50.1600) - stand-in on PostgreSQL' AS citext)",
        "@@SERVERNAME" => "CAST('CHIME-SQL' AS citext)",
        "@@SPID" => "CAST(pg_backend_pid() AS smallint)",
        "@@LANGUAGE" => "CAST('us_english' AS citext)",
        "@@DATEFIRST" => "CAST(7 AS smallint)",
        "@@MAX_PRECISION" => "CAST(38 AS smallint)",
        _ => Param(name),   // @@TRANCOUNT, @@ROWCOUNT, @@ERROR: values of the session, bound at run time
    };

    void Cast(ScalarExpression value, DataTypeReference type)
    {
        string pgType = PgType(type);
        bool datetime = pgType == "timestamp(3)";
        sb.Append(datetime ? "CAST(dbo.datetime_grid(CAST(" : "CAST(");
        Emit(value);
        sb.Append(datetime ? " AS timestamp)) AS timestamp(3))" : " AS " + pgType + ")");
    }

    void Function(FunctionCall fc)
    {
        string name = fc.FunctionName.Value.ToUpperInvariant();
        var args = fc.Parameters;
        switch (name)
        {
            case "ISNULL":
                sb.Append("COALESCE(");
                BitsAsIntegers(args);
                sb.Append(')');
                return;
            case "COUNT":
                sb.Append("CAST(count(");
                Arguments(fc);
                sb.Append(')');
                Over(fc);
                sb.Append(" AS integer)");
                return;
            case "GETDATE": sb.Append("CAST(dbo.getdate() AS timestamp(3))"); return;
            case "GETUTCDATE": sb.Append("CAST(dbo.getutcdate() AS timestamp(3))"); return;
            case "SYSDATETIME": sb.Append("CAST(statement_timestamp() AS timestamp)"); return;
            case "SYSUTCDATETIME": sb.Append("CAST(statement_timestamp() AT TIME ZONE 'UTC' AS timestamp)"); return;
            case "SYSDATETIMEOFFSET": sb.Append("statement_timestamp()"); return;
            // NEWSEQUENTIALID gives a random uuid here, unlike SQL Server, where successive values
            // from it increase.
            case "NEWID": case "NEWSEQUENTIALID": sb.Append("gen_random_uuid()"); return;
            case "SCOPE_IDENTITY": sb.Append("CAST(dbo.scope_identity() AS numeric(38,0))"); return;
            case "DATEADD": case "DATEDIFF": case "DATEDIFF_BIG": case "DATEPART": case "DATENAME": case "DATETRUNC":
                sb.Append("dbo.").Append(name.ToLowerInvariant()).Append("('").Append(Text(args[0]).Trim().Trim('\'').ToLowerInvariant()).Append('\'');
                for (int i = 1; i < args.Count; i++) { sb.Append(", "); Emit(args[i]); }
                sb.Append(')');
                return;
        }
        // other functions keep their name: schema dbo (first on the search path) defines the T-SQL ones
        // PostgreSQL lacks (LEN, CHARINDEX, ...) and overrides those that differ (SUM of int, LOG, ROUND of float)
        sb.Append(name switch
        {
            "COUNT_BIG" => "count",
            "CHAR" or "NCHAR" => "chr",
            "UNICODE" => "ascii",
            "REPLICATE" => "repeat",
            _ => name.ToLowerInvariant(),
        });
        sb.Append('(');
        Arguments(fc);
        sb.Append(')');
        Over(fc);
    }

    void Arguments(FunctionCall fc)
    {
        if (fc.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
        for (int i = 0; i < fc.Parameters.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            Emit(fc.Parameters[i]);
        }
    }

    void Over(FunctionCall fc)
    {
        if (fc.WithinGroupClause != null) { sb.Append(' '); Emit(fc.WithinGroupClause); }
        if (fc.OverClause != null) { sb.Append(' '); Emit(fc.OverClause); }
    }

    /// <summary>PostgreSQL type for a SQL Server type; text types become citext (case-insensitive like SQL Server's default collation).</summary>
    public static string PgType(DataTypeReference d)
    {
        if (d is XmlDataTypeReference) return "citext";
        if (d is not SqlDataTypeReference s)
        {
            string n = d.Name.BaseIdentifier.Value.ToLowerInvariant();
            return n is "sysname" ? "citext" : Quote(n);
        }
        int Arg(int i) => s.Parameters.Count > i && int.TryParse(s.Parameters[i].Value, out var v) ? v : -1;
        // Text and other unlisted types become citext with no length. A value longer than the
        // declared length of a char or varchar column is therefore stored whole, unlike SQL
        // Server, which rejects it with a truncation error.
        return s.SqlDataTypeOption switch
        {
            SqlDataTypeOption.BigInt => "bigint",
            SqlDataTypeOption.Int => "integer",
            SqlDataTypeOption.SmallInt => "smallint",
            SqlDataTypeOption.TinyInt => "tinyint",
            SqlDataTypeOption.Bit => "boolean",
            SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric => Arg(0) > 0 ? $"numeric({Arg(0)},{Math.Max(0, Arg(1))})" : "numeric(18,0)",
            SqlDataTypeOption.Money => "numeric(19,4)",
            SqlDataTypeOption.SmallMoney => "numeric(10,4)",
            SqlDataTypeOption.Float => Arg(0) > 0 && Arg(0) <= 24 ? "real" : "double precision",
            SqlDataTypeOption.Real => "real",
            SqlDataTypeOption.DateTime => "timestamp(3)",
            SqlDataTypeOption.SmallDateTime => "timestamp(0)",
            SqlDataTypeOption.DateTime2 => "timestamp",
            SqlDataTypeOption.Date => "date",
            SqlDataTypeOption.Time => "time",
            SqlDataTypeOption.DateTimeOffset => "timestamptz",
            SqlDataTypeOption.UniqueIdentifier => "uuid",
            SqlDataTypeOption.Binary or SqlDataTypeOption.VarBinary or SqlDataTypeOption.Image
                or SqlDataTypeOption.Timestamp or SqlDataTypeOption.Rowversion => "bytea",
            _ => "citext",
        };
    }

    void Insert(InsertSpecification ins)
    {
        sb.Append("INSERT INTO ");
        Emit(ins.Target);
        var columns = ins.Columns.Select(c => (TSqlFragment)c).ToList();
        if (columns.Count > 0)
        {
            sb.Append(" (");
            for (int i = 0; i < columns.Count; i++) { if (i > 0) sb.Append(", "); Emit(columns[i]); }
            sb.Append(')');
        }
        else if (ins.InsertSource is not ValuesInsertSource { IsDefaultValues: true } && TargetTable(ins.Target) is { } table
                 && table.Columns.Any(c => c?.Identity == true))
        {
            // SQL Server leaves the identity column out of a column-less INSERT; PostgreSQL does not
            sb.Append(" (").Append(string.Join(", ", table.Columns.Where(c => c != null && !c.Identity).Select(c => Quote(c.Name)))).Append(')');
        }
        sb.Append(' ');
        switch (ins.InsertSource)
        {
            case ValuesInsertSource { IsDefaultValues: true }: sb.Append("DEFAULT VALUES"); break;
            case SelectInsertSource s: Emit(s.Select); break;
            default: Emit(ins.InsertSource); break;
        }
        if (ins.OutputClause != null)
        {
            // OUTPUT INSERTED.x → RETURNING x
            sb.Append(" RETURNING ");
            var cols = ins.OutputClause.SelectColumns;
            for (int i = 0; i < cols.Count; i++)
            {
                if (i > 0) sb.Append(", ");
                // An OUTPUT column that is not a plain column reference (for example an expression
                // over INSERTED) is returned as every column of the row in this stub, unlike SQL
                // Server, which returns that expression's value.
                if (cols[i] is SelectScalarExpression { Expression: ColumnReferenceExpression cr } sse && cr.MultiPartIdentifier != null)
                {
                    Emit(cr.MultiPartIdentifier.Identifiers[^1]);
                    if (sse.ColumnName != null) { sb.Append(" AS "); Emit(sse.ColumnName); }
                }
                else sb.Append('*');
            }
        }
    }

    public PgCatalog.TableInfo TargetTable(TableReference target) =>
        target is NamedTableReference n ? catalog.Table(n.SchemaObject.SchemaIdentifier?.Value, n.SchemaObject.BaseIdentifier.Value) : null;
}
