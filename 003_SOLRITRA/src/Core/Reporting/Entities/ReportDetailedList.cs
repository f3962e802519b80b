/*
 * Serializable wrapper holding the rows of a detailed report.
 */
using System;
using System.Collections.Generic;

namespace Core.Reporting.Entities
{
    [Serializable]
    public class ReportDetailedList
    {
        public List<ReportDetailedEntity> Items { get; set; }

        public ReportDetailedList()
        {
            // Starts empty, so callers can add rows without a null check.
            Items = new List<ReportDetailedEntity>();
        }
    }
}
