namespace Chime.FusionCharts
{
    /// <summary>
    /// External WeirdReport classes need their GetValue methods exposed in a Chime.FusionCharts library.
    /// </summary>
    public interface IWeirdReportKludge
    {
        /// <summary>
        /// Lets this library read report fields by name without referencing report classes.
        /// </summary>
        object GetValue(string field);
    }
}
