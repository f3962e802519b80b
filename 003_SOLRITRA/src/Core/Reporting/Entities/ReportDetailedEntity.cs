using System;
using System.Collections.Generic;

namespace Core.Reporting.Entities
{
    /// <summary>
    /// Serializable because lists of this type are passed into another AppDomain by
    /// CustomReportRenderer.
    /// </summary>
    [Serializable]
    public class ReportDetailedEntity
    {
        #region Review Event Question Properties
        /// <summary>
        /// Property names are what the "DetailedReport" dataset binds to; renaming one silently
        /// empties that report field.
        /// </summary>
        public string Name { get; set; }

        public string Description { get; set; }

        public string Question { get; set; }

        /// <summary>
        /// A list rather than one string, so one question can carry several responses.
        /// </summary>
        public List<string> Responses { get; set; }
        #endregion

        #region Audit Event Question Properties
        /// <summary>
        /// Gets or sets PollName property.
        /// </summary>
        public string PollName { get; set; }

        /// <summary>
        /// Gets or sets detailed response property.
        /// </summary>
        public string ResponseText { get; set; }

        /// <summary>
        /// Gets or sets editor question property.
        /// </summary>
        public List<string> HtmlText { get; set; } // HTML file from admin editor

        /// <summary>
        /// Gets or sets question name.
        /// </summary>
        public string QuestionName { get; set; }

        /// <summary>
        /// Gets or sets LatestSubmitTime.
        /// </summary>
        public DateTimeOffset LatestSubmitTime { get; set; }

        #endregion
    }
}
