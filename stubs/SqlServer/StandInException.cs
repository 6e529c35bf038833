// Stand-in replacing Microsoft SQL Server for this project's local runs and tests:
// an error the stand-in reports itself, with a SQL Server error number.
namespace SqlServerStandIn;

/// <summary>An error the stand-in itself reports, with the SQL Server error number.</summary>
sealed class StandInException : Exception
{
    public int Number { get; }
    public StandInException(int number, string message) : base(message) => Number = number;
}
