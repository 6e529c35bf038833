/*
 * Base report contract: title, chart type and a StartOnly flag.
 */
namespace Chime.ReportUtilities
{
    public interface IReport
    {
        string Title { get; }
        string ChartType { get; }
        bool StartOnly { get; }
    }
}
