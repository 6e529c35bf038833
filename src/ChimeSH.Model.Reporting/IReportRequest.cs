/*
 * Common shape of queued requests: the untyped task the manager polls.
 */
using System.Threading.Tasks;

namespace ChimeSH.Model.Reporting
{
    public interface IReportRequest
    {
        Task Task { get; }
    }
}
