// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// turns a T-SQL batch into steps of PostgreSQL SQL (statements, DDL) and stand-in actions.
using System.Collections.Concurrent;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>Parses T-SQL with ScriptDom and translates each statement; results are cached by batch text.</summary>
static class SqlTranslator
{
    static readonly ConcurrentDictionary<string, (int Version, Step[] Steps)> Cache = new();

    public static Step[] Translate(string sql, PgCatalog catalog)
    {
        int version = catalog.Version;
        if (Cache.TryGetValue(sql, out var hit) && hit.Version == version) return hit.Steps;
        var script = new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            return new[] { Step.Fail(102, $"Incorrect syntax near line {e.Line}, column {e.Column}: {e.Message}") };
        }
        var emitter = new PgEmitter(script, catalog);
        var steps = ((TSqlScript)script).Batches.SelectMany(b => b.Statements).Select(s => Statement(s, emitter, catalog)).ToArray();
        if (steps.Any(s => s.IsDdl)) return steps;
        foreach (var step in steps) NoRedo(step);
        if (Cache.Count > 5000) Cache.Clear();
        Cache[sql] = (version, steps);
        return steps;
    }

    /// <summary>Batches without DDL are cached and shared: they are never translated again.</summary>
    static void NoRedo(Step step)
    {
        step.Redo = null;
        foreach (var s in (step.Then ?? Array.Empty<Step>()).Concat(step.Else ?? Array.Empty<Step>())) NoRedo(s);
    }

    static Step Sql(PgEmitter e, TSqlFragment f, ushort curCmd = 0, bool ddl = false)
    {
        var step = new Step { Kind = StepKind.Sql, CurCmd = curCmd, IsDdl = ddl };
        e.ExactNames = ddl;
        step.Sql = e.Translate(f, step.Params);
        return step;
    }

    static Step Sql(PgEmitter e, Action<PgEmitter> body, ushort curCmd = 0, bool ddl = true)
    {
        var step = new Step { Kind = StepKind.Sql, CurCmd = curCmd, IsDdl = ddl };
        e.ExactNames = ddl;
        step.Sql = e.Translate(body, step.Params);
        return step;
    }

    static Step Statement(TSqlStatement statement, PgEmitter e, PgCatalog catalog)
    {
        int version = catalog.Version;
        var step = Translate(statement, e, catalog);
        step.Version = version;
        step.Redo = () => Statement(statement, new PgEmitter(statement, catalog), catalog);
        return step;
    }

    static Step Translate(TSqlStatement statement, PgEmitter e, PgCatalog catalog)
    {
        e.ExactNames = false;
        try
        {
            switch (statement)
            {
                case SelectStatement s:
                {
                    var step = new Step { Kind = StepKind.Sql, CurCmd = 0xC1, IsDdl = s.Into != null };
                    step.Sql = e.Translate(x => x.Range(s.FirstTokenIndex, s.QueryExpression.LastTokenIndex), step.Params);
                    return step;
                }
                case InsertStatement i: return Insert(i, e);
                case UpdateStatement u:
                {
                    var table = e.TargetTable(u.UpdateSpecification.Target);
                    foreach (var set in u.UpdateSpecification.SetClauses.OfType<AssignmentSetClause>())
                        if (set.Column != null) BooleanLiteral(e, table, set.Column.MultiPartIdentifier.Identifiers[^1].Value, set.NewValue);
                    return Sql(e, u.UpdateSpecification, 0xC5);
                }
                case DeleteStatement d: return Sql(e, d.DeleteSpecification, 0xC4);
                case CreateTableStatement ct: return Sql(e, x => CreateTable(x, ct, catalog));
                case AlterTableAddTableElementStatement at: return Sql(e, x => AlterTableAdd(x, at, catalog));
                // ALTER TABLE ... CHECK or NOCHECK CONSTRAINT does nothing here, while SQL Server
                // turns the named constraints on or off.
                case AlterTableConstraintModificationStatement: return new Step { Kind = StepKind.Nop };
                case AlterTableDropTableElementStatement dt:
                    return Sql(e, x =>
                    {
                        x.Out("ALTER TABLE "); x.Emit(dt.SchemaObjectName);
                        for (int i = 0; i < dt.AlterTableDropTableElements.Count; i++)
                        {
                            var el = dt.AlterTableDropTableElements[i];
                            x.Out((i > 0 ? "," : "") + (el.TableElementType == TableElementType.Column ? " DROP COLUMN " : " DROP CONSTRAINT ") + (el.IsIfExists ? "IF EXISTS " : ""));
                            x.Emit(el.Name);
                        }
                    });
                case AlterTableAlterColumnStatement ac:
                    return Sql(e, x =>
                    {
                        x.Out("ALTER TABLE "); x.Emit(ac.SchemaObjectName); x.Out(" ALTER COLUMN "); x.Emit(ac.ColumnIdentifier);
                        string type = PgEmitter.PgType(ac.DataType);
                        x.Out(" TYPE " + type + " USING "); x.Emit(ac.ColumnIdentifier); x.Out("::" + type);
                    });
                case CreateIndexStatement ci: return Sql(e, x => CreateIndex(x, ci));
                case ViewStatementBody v:
                    return Sql(e, x =>
                    {
                        x.Out("CREATE OR REPLACE VIEW "); x.Emit(v.SchemaObjectName);
                        if (v.Columns.Count > 0) { x.Out(" ("); List(x, v.Columns); x.Out(")"); }
                        x.Out(" AS ");
                        x.Range(v.SelectStatement.FirstTokenIndex, v.SelectStatement.QueryExpression.LastTokenIndex);
                    });
                case TruncateTableStatement tt:
                    return Sql(e, x => { x.Out("TRUNCATE TABLE "); x.Emit(tt.TableName); x.Out(" RESTART IDENTITY"); }, 0, false);
                case DropObjectsStatement or CreateSchemaStatement: return Sql(e, statement, 0, true);
                case PredicateSetStatement p: return new Step { Kind = StepKind.SetOption, Option = p.Options.ToString(), On = p.IsOn };
                case BeginTransactionStatement: return new Step { Kind = StepKind.Begin };
                case CommitTransactionStatement: return new Step { Kind = StepKind.Commit };
                // The step carries no savepoint name, so ROLLBACK TRANSACTION name is handled like
                // a plain ROLLBACK, while SQL Server rolls back only to that savepoint.
                case RollbackTransactionStatement: return new Step { Kind = StepKind.Rollback };
                case SaveTransactionStatement sv: return new Step { Kind = StepKind.Sql, Sql = "SAVEPOINT " + PgEmitter.Quote(sv.Name.Identifier?.Value ?? "save") };
                case ExecuteStatement ex: return Execute(ex, catalog);
                case IfStatement ifs:
                {
                    var step = new Step { Kind = StepKind.If };
                    step.Sql = e.Translate(x => { x.Out("SELECT CASE WHEN "); x.Emit(ifs.Predicate); x.Out(" THEN 1 ELSE 0 END"); }, step.Params);
                    step.Then = new[] { Statement(ifs.ThenStatement, e, catalog) };
                    step.Else = ifs.ElseStatement == null ? Array.Empty<Step>() : new[] { Statement(ifs.ElseStatement, e, catalog) };
                    step.IsDdl = step.Then.Concat(step.Else).Any(s => s.IsDdl);
                    return step;
                }
                case BeginEndBlockStatement block:
                {
                    var steps = block.StatementList.Statements.Select(s => Statement(s, e, catalog)).ToArray();
                    return new Step { Kind = StepKind.Block, Then = steps, IsDdl = steps.Any(s => s.IsDdl) };
                }
                case InsertBulkStatement ib:
                    return new Step
                    {
                        Kind = StepKind.InsertBulk,
                        Table = e.Translate(ib.To, new List<string>()),
                        Columns = ib.ColumnDefinitions.Select(c => c.Column.ColumnIdentifier.Value).ToList(),
                    };
                // USE, PRINT, CREATE DATABASE, ALTER DATABASE, SET IDENTITY_INSERT and GOTO do
                // nothing here. SQL Server switches database, sends the message, changes databases
                // and jumps. Identity columns are created GENERATED BY DEFAULT, so explicit
                // identity values are accepted even without IDENTITY_INSERT ON, which SQL Server
                // rejects.
                case UseStatement or PrintStatement or CreateDatabaseStatement or AlterDatabaseStatement or SetIdentityInsertStatement or GoToStatement:
                    return new Step { Kind = StepKind.Nop };
                // Variables, WHILE loops, procedures, functions, triggers, MERGE and table
                // variables fail with error 40000 here. SQL Server runs all of them.
                case DeclareVariableStatement or SetVariableStatement or WhileStatement or ProcedureStatementBody or FunctionStatementBody
                    or TriggerStatementBody or MergeStatement or DeclareTableVariableStatement:
                    return Step.Fail(40000, $"{statement.GetType().Name.Replace("Statement", "")} is not supported by the SQL Server stand-in");
                default:
                    // Other SET statements, such as SET ROWCOUNT or SET TRANSACTION ISOLATION
                    // LEVEL, are ignored here, while SQL Server applies them to the session.
                    if (statement.GetType().Name.StartsWith("Set")) return new Step { Kind = StepKind.Nop };
                    return Sql(e, statement, 0, true);
            }
        }
        catch (Exception ex) when (ex is not Npgsql.NpgsqlException)
        {
            return Step.Fail(40000, ex.Message);
        }
    }

    static Step Insert(InsertStatement statement, PgEmitter e)
    {
        var ins = statement.InsertSpecification;
        var table = e.TargetTable(ins.Target);
        var names = ins.Columns.Count > 0
            ? ins.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList()
            : table?.Columns.Where(c => c != null && !c.Identity).Select(c => c.Name).ToList() ?? new List<string>();
        if (ins.InsertSource is ValuesInsertSource values)
            foreach (var row in values.RowValues)
                for (int i = 0; i < row.ColumnValues.Count && i < names.Count; i++)
                    BooleanLiteral(e, table, names[i], row.ColumnValues[i]);
        var step = Sql(e, ins, 0xC3);
        var identity = table?.Columns.FirstOrDefault(c => c?.Identity == true);
        if (identity != null && ins.Columns.Count > 0 && names.Contains(identity.Name, StringComparer.OrdinalIgnoreCase))
        {
            step.Table = PgEmitter.Quote(table.Schema) + "." + PgEmitter.Quote(table.Name);
            step.IdentityColumn = identity.Name;
        }
        return step;
    }

    /// <summary>SQL Server writes 1/0 into bit columns; PostgreSQL wants TRUE/FALSE for boolean ones.</summary>
    static void BooleanLiteral(PgEmitter e, PgCatalog.TableInfo table, string column, ScalarExpression value)
    {
        bool isBool = table?.Columns.Any(c => c != null && c.Type == "boolean" && string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)) == true;
        if (isBool) BooleanLiteral(e, value);
    }

    static void BooleanLiteral(PgEmitter e, ScalarExpression value)
    {
        while (value is ParenthesisExpression p) value = p.Expression;
        if (value is IntegerLiteral lit) e.Overrides[lit] = lit.Value.Trim() == "0" ? "FALSE" : "TRUE";
    }

    static void List(PgEmitter x, IEnumerable<TSqlFragment> items)
    {
        bool first = true;
        foreach (var item in items) { if (!first) x.Out(", "); x.Emit(item); first = false; }
    }

    static void CreateTable(PgEmitter x, CreateTableStatement ct, PgCatalog catalog)
    {
        bool temp = ct.SchemaObjectName.BaseIdentifier.Value.StartsWith('#');
        x.Out(temp ? "CREATE TEMP TABLE " : "CREATE TABLE ");
        x.Emit(ct.SchemaObjectName);
        x.Out(" (");
        bool first = true;
        foreach (var col in ct.Definition.ColumnDefinitions) { if (!first) x.Out(", "); Column(x, col); first = false; }
        foreach (var con in ct.Definition.TableConstraints) { if (!first) x.Out(", "); Constraint(x, con, null); first = false; }
        x.Out(")");
    }

    static void Column(PgEmitter x, ColumnDefinition col)
    {
        x.Emit(col.ColumnIdentifier);
        string type = col.DataType == null ? "citext" : PgEmitter.PgType(col.DataType);
        x.Out(" " + type);
        // Computed columns are rejected here, while SQL Server supports them.
        if (col.ComputedColumnExpression != null) throw new NotSupportedException("Computed columns are not supported by the SQL Server stand-in");
        if (col.IdentityOptions != null)
        {
            x.Out(" GENERATED BY DEFAULT AS IDENTITY");
            string seed = (col.IdentityOptions.IdentitySeed as Literal)?.Value ?? "1", step = (col.IdentityOptions.IdentityIncrement as Literal)?.Value ?? "1";
            if (seed != "1" || step != "1") x.Out($" (START WITH {seed} INCREMENT BY {step})");
        }
        if (col.DefaultConstraint != null)
        {
            if (type == "boolean") BooleanLiteral(x, col.DefaultConstraint.Expression);
            x.Out(" DEFAULT "); x.Emit(col.DefaultConstraint.Expression);
        }
        foreach (var c in col.Constraints) Constraint(x, c, type);
    }

    static void Constraint(PgEmitter x, ConstraintDefinition c, string columnType)
    {
        bool columnLevel = columnType != null;
        if (c is NullableConstraintDefinition n) { x.Out(n.Nullable ? " NULL" : " NOT NULL"); return; }
        if (c is DefaultConstraintDefinition d)
        {
            if (columnType == "boolean") BooleanLiteral(x, d.Expression);
            x.Out(" DEFAULT "); x.Emit(d.Expression);
            return;
        }
        if (columnLevel) x.Out(" ");
        if (c.ConstraintIdentifier != null) { x.Out("CONSTRAINT "); x.Emit(c.ConstraintIdentifier); x.Out(" "); }
        switch (c)
        {
            case UniqueConstraintDefinition u:
                x.Out(u.IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE");
                if (u.Columns.Count > 0) { x.Out(" ("); List(x, u.Columns.Select(k => k.Column)); x.Out(")"); }
                break;
            case ForeignKeyConstraintDefinition f:
                if (!columnLevel) { x.Out("FOREIGN KEY ("); List(x, f.Columns); x.Out(") "); }
                x.Out("REFERENCES "); x.Emit(f.ReferenceTableName);
                if (f.ReferencedTableColumns.Count > 0) { x.Out(" ("); List(x, f.ReferencedTableColumns); x.Out(")"); }
                x.Out(Action(" ON DELETE ", f.DeleteAction) + Action(" ON UPDATE ", f.UpdateAction));
                break;
            case CheckConstraintDefinition ch:
                x.Out("CHECK ("); x.Emit(ch.CheckCondition); x.Out(")");
                break;
            default: throw new NotSupportedException(c.GetType().Name + " is not supported by the SQL Server stand-in");
        }
    }

    static string Action(string prefix, DeleteUpdateAction a) => a switch
    {
        DeleteUpdateAction.Cascade => prefix + "CASCADE",
        DeleteUpdateAction.SetNull => prefix + "SET NULL",
        DeleteUpdateAction.SetDefault => prefix + "SET DEFAULT",
        _ => "",
    };

    static void AlterTableAdd(PgEmitter x, AlterTableAddTableElementStatement at, PgCatalog catalog)
    {
        var table = catalog.Table(at.SchemaObjectName.SchemaIdentifier?.Value, at.SchemaObjectName.BaseIdentifier.Value);
        x.Out("ALTER TABLE "); x.Emit(at.SchemaObjectName);
        bool first = true;
        foreach (var col in at.Definition.ColumnDefinitions) { x.Out(first ? " ADD COLUMN " : ", ADD COLUMN "); Column(x, col); first = false; }
        foreach (var con in at.Definition.TableConstraints)
        {
            x.Out(first ? " " : ", ");
            first = false;
            if (con is DefaultConstraintDefinition d && d.Column != null)
            {
                // ADD CONSTRAINT DF_x DEFAULT (v) FOR col → ALTER COLUMN col SET DEFAULT v
                BooleanLiteral(x, table, d.Column.Value, d.Expression);
                x.Out("ALTER COLUMN "); x.Emit(d.Column); x.Out(" SET DEFAULT "); x.Emit(d.Expression);
            }
            else { x.Out("ADD "); Constraint(x, con, null); }
        }
    }

    static void CreateIndex(PgEmitter x, CreateIndexStatement ci)
    {
        x.Out(ci.Unique ? "CREATE UNIQUE INDEX " : "CREATE INDEX ");
        x.Emit(ci.Name); x.Out(" ON "); x.Emit(ci.OnName); x.Out(" (");
        for (int i = 0; i < ci.Columns.Count; i++)
        {
            if (i > 0) x.Out(", ");
            x.Emit(ci.Columns[i].Column);
            if (ci.Columns[i].SortOrder == SortOrder.Descending) x.Out(" DESC");
        }
        x.Out(")");
        if (ci.IncludeColumns.Count > 0) { x.Out(" INCLUDE ("); List(x, ci.IncludeColumns); x.Out(")"); }
        if (ci.FilterPredicate != null) { x.Out(" WHERE "); x.Emit(ci.FilterPredicate); }
    }

    static Step Execute(ExecuteStatement ex, PgCatalog catalog)
    {
        // EXEC ('...') and EXEC sp_executesql N'...' with a literal statement run it as a nested batch
        if (ex.ExecuteSpecification.ExecutableEntity is ExecutableStringList list && list.Strings.All(x => x is StringLiteral))
            return new Step { Kind = StepKind.Block, IsDdl = true, Then = Translate(string.Concat(list.Strings.Cast<StringLiteral>().Select(x => x.Value)), catalog) };
        var proc = ex.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference;
        string name = proc?.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value ?? "";
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) && proc.Parameters.Count == 1 && proc.Parameters[0].ParameterValue is StringLiteral statement)
            return new Step { Kind = StepKind.Block, IsDdl = true, Then = Translate(statement.Value, catalog) };
        if (name.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase) && proc.Parameters.Count > 0
            && proc.Parameters[0].ParameterValue is StringLiteral table)
            return new Step { Kind = StepKind.Collations, Table = QuoteMultipart(table.Value) };
        // Procedures whose names end in extendedproperty, such as sp_addextendedproperty, do
        // nothing here, while SQL Server stores the property.
        if (name.EndsWith("extendedproperty", StringComparison.OrdinalIgnoreCase)) return new Step { Kind = StepKind.Nop };   // descriptions in create scripts
        // Only literal EXEC strings, single-argument sp_executesql, sp_tablecollations and the
        // extended-property procedures are recognised. Any other procedure fails with 2812, while
        // SQL Server runs system and user procedures.
        return Step.Fail(2812, $"Could not find stored procedure '{name}'.");
    }

    /// <summary>"[dbo].[Items]" or "dbo.Items" → "dbo"."Items".</summary>
    public static string QuoteMultipart(string name)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        char close = '\0';
        foreach (char ch in name)
        {
            if (close != '\0') { if (ch == close) close = '\0'; else current.Append(ch); }
            else if (ch == '[') close = ']';
            else if (ch == '"') close = '"';
            else if (ch == '.') { parts.Add(current.ToString()); current.Clear(); }
            else if (!char.IsWhiteSpace(ch)) current.Append(ch);
        }
        parts.Add(current.ToString());
        return string.Join(".", parts.Where(p => p.Length > 0).TakeLast(2).Select(PgEmitter.Quote));
    }
}
