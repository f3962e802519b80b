using System;
using System.Collections.Generic;

namespace Core.Reporting.Entities
{
    /// <summary>
    /// Instances cross an AppDomain boundary as report data in CustomReportRenderer, so the type
    /// must stay serializable.
    /// </summary>
    [Serializable]
    public class ReportAggregateEntity
    {
        #region Review Event Question Properties
        /// <summary>
        /// The report binds fields by public property name, so renaming a property breaks the
        /// matching field in the report definition.
        /// </summary>
        public string Name { get; set; }

        public string Description { get; set; }

        public string Question { get; set; }

        public string Response { get; set; }
        #endregion
        #region Audit Event Question Properties
        /// <summary>
        /// Gets or sets ItemId property.
        /// </summary>
        public Guid ItemId { get; set; }

        /// <summary>
        /// Gets or sets ResponseId property.
        /// </summary>
        public Guid ResponseId { get; set; }

        /// <summary>
        /// Gets or sets CountByItemId property.
        /// </summary>
        public Int32 CountByItemId { get; set; }

        /// <summary>
        /// Gets or sets CountByResponseId property.
        /// </summary>
        public Int32 CountByResponseId { get; set; }

        /// <summary>
        /// Gets or sets Percentage property.
        /// </summary>
        public Double Percentage { get; set; }

        /// <summary>
        /// Gets or sets LastUpdateDate property.
        /// </summary>
        public DateTimeOffset LastUpdateDate { get; set; }

        #endregion
    }

    [Serializable]
    public class ReportAggregateList
    {
        public List<ReportAggregateEntity> Items { get; set; }

        /// <summary>
        /// Initializes an instance of the <b>ReportAggregateList</b> class.
        /// </summary>
        public ReportAggregateList()
        {
            // Items starts as an empty list, so a freshly built instance never exposes null.
            this.Items = new List<ReportAggregateEntity>();
        }
    }
}
