/*
 * Pairs a table name with its row count.
 */
namespace DataLayer.DTOs
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Table row count
    /// </summary>
    [Serializable]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1600:ElementsMustBeDocumented", Justification = "Reviewed. Suppression is OK here.")]
    public class RowCount
    {
        public string TableName { get; set; }

        /// <summary>
        /// A long, so counts above int.MaxValue still fit.
        /// </summary>
        public long Count { get; set; }
    }
}
