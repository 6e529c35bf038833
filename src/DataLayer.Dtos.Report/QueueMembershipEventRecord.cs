/*
 * Records one span of an expert's membership in a queue, copied from a QueueExpert row: when the
 * expert was added, when removed if at all, and whether the expert started with chats disabled.
 */
namespace DataLayer.Dtos.Report
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using DataLayer.Data;

    /// <summary>
    /// Defines a queue membership event 
    /// </summary>
    [Serializable]
    [SuppressMessage( "StyleCop.CSharp.ReadabilityRules", "SA1121:UseBuiltInTypeAlias", Justification = "Reviewed. Suppression is OK here." )]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1600:ElementsMustBeDocumented", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1121:UseBuiltInTypeAlias", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("Microsoft.Design", "CA1304:SpecifyCultureInfo", MessageId = "DateTime.ParseExact(System.String,System.String,System.IFormatProvider)", Justification = "we supply type data")]
    public class QueueMembershipEventRecord
    {
        /// <summary>
        /// Leaves every property at its default for callers or serializers that fill them in
        /// afterwards.
        /// </summary>
        public QueueMembershipEventRecord()
        {
        }

        public QueueMembershipEventRecord(QueueExpert qe)
        {
            this.AddedTimestamp = qe.AddedTimestamp;
            this.RemovedTimestamp = qe.RemovedTimestamp;
            this.ExpertID = qe.ExpertID;
            this.QueueID = qe.QueueID;
            // NoChats takes its value from the row's DisabledAtStart flag.
            this.NoChats = qe.DisabledAtStart;
        }

        public DateTime AddedTimestamp { get; set; }

        /// <summary>
        /// Nullable, and carries over null from the QueueExpert row unchanged.
        /// </summary>
        public DateTime? RemovedTimestamp { get; set; }

        public int ExpertID { get; set; }

        public int QueueID { get; set; }

        public bool NoChats { get; set; }
    }
}
