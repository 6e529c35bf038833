/*
 * Holds one chart's display settings: its controller, title, chart type, category and a start-only
 * flag, all set once by the constructor.
 */
namespace Chime.ReportUtilities
{
    public class ChartController
    {
        public string Controller { get; set; }
        public string Title { get; set; }
        public string ChartType { get; set; }
        public string Category { get; set; }
        public bool StartOnly { get; set; }

        public ChartController(string controller, string title, string chartType, ReportCategory? category, bool startOnly)
        {
            Controller = controller;
            Title = title;
            ChartType = chartType;
            // A null category becomes an empty string here.
            Category = category.ToString();
            StartOnly = startOnly;
        }
    }
}
