/*
 * Tells whether the report operation with this ID has completed.
 */
using System;

namespace ChimeSH.Model.Reporting
{
    public class ReportStatusModel
    {
        public Guid OperationId { get; set; }
        public bool Completed { get; set; }
    }
}
