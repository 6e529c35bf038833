/*
 * Request body naming a report operation by ID, plus a file name.
 */
using System;

namespace ChimeSH.Model.Reporting
{
    public class ReportRequestModel
    {
        public Guid OperationId { get; set; }
        public string Filename { get; set; }
    }
}
