/*
 * Holds one row of an aggregated poll report: a question and one response, their ids, two counts
 * and a percentage, as settable properties with no logic.
 */
using System;

namespace SOLRITRA.Core.Entities
{
    public class PollReportAggregate
    {
        public String Name { get; set; }
        public String Description { get; set; }
        public String Question { get; set; }
        public String Response { get; set; }
        public Guid ItemId { get; set; }
        public Guid ResponseId { get; set; }
        public Int32 CountByItemId { get; set; }
        public Int32 CountByResponseId { get; set; }
        public Double Percentage { get; set; }
        /// <summary>
        /// Kept as text rather than a DateTime, so its format is whatever the code filling this
        /// object writes.
        /// </summary>
        public String LastUpdateDate { get; set; }
    }
}
