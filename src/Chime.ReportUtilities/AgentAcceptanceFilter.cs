/*
 * Three filter choices, Accepted, Invited and Total, with no behavior attached.
 */
namespace Chime.ReportUtilities
{
    public enum AgentAcceptanceFilter
    {
        Accepted,
        Invited,
        Total
    }
}
