// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// one translated T-SQL statement, ready to run against PostgreSQL.
namespace SqlServerStandIn;

enum StepKind { Sql, SetOption, Begin, Commit, Rollback, If, Block, Collations, InsertBulk, Nop, Error }

/// <summary>What a T-SQL statement becomes: PostgreSQL SQL or an action of the stand-in itself.</summary>
sealed class Step
{
    public StepKind Kind;
    /// <summary>PostgreSQL text; for If, the query that yields 1 when the condition holds.</summary>
    public string Sql;
    /// <summary>T-SQL parameter names bound to $1, $2, ... in order.</summary>
    public List<string> Params = new();
    /// <summary>DONE token's current command: 0xC1 SELECT, 0xC3 INSERT, 0xC4 DELETE, 0xC5 UPDATE.</summary>
    public ushort CurCmd;
    public bool IsDdl;
    /// <summary>SET option name (NOCOUNT, FMTONLY, ...) and value; error number for Error steps.</summary>
    public string Option;
    public bool On;
    public int ErrorNumber;
    /// <summary>Table (PostgreSQL-quoted) for Collations and InsertBulk; its identity column to resync after explicit ids.</summary>
    public string Table, IdentityColumn;
    public List<string> Columns;
    public Step[] Then, Else;
    /// <summary>Catalog version the step was translated against, and how to translate it again after DDL ran in the same batch.</summary>
    public int Version;
    public Func<Step> Redo;

    /// <summary>The step as it must run now: translated again when an earlier statement of its batch changed the schema.</summary>
    public Step Current(PgCatalog catalog) => Redo != null && Version != catalog.Version ? Redo() : this;

    public static Step Fail(int number, string message) => new() { Kind = StepKind.Error, ErrorNumber = number, Sql = message };
}
