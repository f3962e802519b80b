// Stand-in for Microsoft.Reporting.WebForms (the report viewer, not served): a report renderer is
// not rebuilt here. LocalReport takes its report path and data sources, and Render refuses (a missing template
// is named as missing), so the callers report the failure as they do for any rendering error.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;

namespace Microsoft.Reporting.WebForms
{
    public enum ProcessingMode
    {
        Local,
        Remote
    }

    public class ReportViewer
    {
        public ProcessingMode ProcessingMode { get; set; }

        public LocalReport LocalReport { get; } = new LocalReport();
    }

    public class LocalReport
    {
        public string ReportPath { get; set; }

        public Collection<ReportDataSource> DataSources { get; } = new Collection<ReportDataSource>();

        public void SetBasePermissionsForSandboxAppDomain(PermissionSet permissions)
        {
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            if (!File.Exists(ReportPath))
                throw new FileNotFoundException($"The report template {ReportPath} is missing.", ReportPath);
            throw new NotSupportedException($"Rendering the report {ReportPath} as {format} needs the report viewer, which is not available here.");
        }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    public class Warning
    {
        public string Message { get; set; }
    }
}
