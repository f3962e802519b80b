/*
 * Renders poll report entities into PDF bytes through the ReportViewer local-report engine, in two
 * ways. CustomReportRenderer builds a separate AppDomain with legacy security policy switched on,
 * creates a FullTrustReportviewer inside it through a remoting proxy, renders there and then
 * unloads the domain. PollReporting renders in the caller's domain after granting the report
 * sandbox an unrestricted permission set. Every public method returns the same triple: error text
 * (empty on success), the PDF bytes (null on failure) and the elapsed seconds as text, and the
 * data-source name passed in must match a dataset name in the report definition file at the given
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Permissions;
using Core.Reporting.Entities;
using Microsoft.Reporting.WebForms;
using NLog;

namespace Core.Reporting
{
    public class CustomReportRenderer
    {
        /// <summary>
        /// Filled through the out parameters of each render call; being static, every call from
        /// either method overwrites them.
        /// </summary>
        private static string mimeType;
        private static string fileNameExtension;

        /// <summary>
        /// Renders detailed poll rows to PDF inside a temporary AppDomain. On success Item1 is
        /// empty, Item2 holds the bytes and Item3 the seconds taken, e.g. a render finishing 2.5 s
        /// after start gives "2.5" (formatted with the current culture). On any exception Item1 is
        /// the exception text, Item2 is null and Item3 stays empty, because the timing line is
        /// skipped.
        /// </summary>
        public static Tuple<string, byte[], string> RenderDetailedReport(List<ReportDetailedEntity> polls, string reportFilePath)
        {
            var duration = string.Empty;
            var start = DateTimeOffset.Now;
            byte[] exportBytes = null;

            // Directory of this assembly, from its CodeBase URI turned into a local path; set as
            // PrivateBinPath so the new domain also probes this folder when loading assemblies.
            var path = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            var appDomainSetup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                LoaderOptimization = LoaderOptimization.MultiDomainHost,
                PrivateBinPath = path
            };

            // Turns on the .NET 4 legacy code access security policy for the new domain only,
            // leaving the caller's domain unchanged.
            appDomainSetup.SetCompatibilitySwitches(new[] { "NetFx40_LegacySecurityPolicy" });

            //Unrestricted Domain    
            var appDomain = AppDomain.CreateDomain("Full Trust", null, appDomainSetup);
            try
            {
                var fullTrustReportPath = typeof(FullTrustReportviewer).Assembly.CodeBase;
                var fullTrustReportType = typeof(FullTrustReportviewer).FullName;
                // FullTrustReportviewer derives from MarshalByRefObject, so this returns a proxy
                // and its constructor and Render run inside the new domain; the polls list crosses
                // the boundary by serialization, which needs the entity classes to be marked
                // Serializable.
                var domainObjectReport = (FullTrustReportviewer)appDomain.CreateInstanceFromAndUnwrap(fullTrustReportPath, fullTrustReportType);
                exportBytes = domainObjectReport.Render(reportFilePath, "DetailedReport", polls, "PDF", out mimeType, out fileNameExtension);

                duration = (DateTimeOffset.Now - start).TotalSeconds.ToString();
            }
            catch (Exception ex)
            {
                return new Tuple<string, byte[], string>($"{ex.ToString()}", null, duration);
            }
            finally
            {
                // Runs after both the success path and the return in the catch block, so the
                // domain and the assemblies it loaded are released after every call.
                AppDomain.Unload(appDomain);
            }

            return new Tuple<string, byte[], string>(string.Empty, exportBytes, duration);
        }

        /// <summary>
        /// Same flow as RenderDetailedReport, with the aggregate entities bound to the
        /// "AggregateReport" data source instead.
        /// </summary>
        public static Tuple<string, byte[], string> RenderAggregateReport(List<ReportAggregateEntity> polls, string reportFilePath)
        {
            var duration = string.Empty;
            var start = DateTimeOffset.Now;
            byte[] exportBytes = null;

            var path = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
            var appDomainSetup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile,
                LoaderOptimization = LoaderOptimization.MultiDomainHost,
                PrivateBinPath = path
            };

            appDomainSetup.SetCompatibilitySwitches(new[] { "NetFx40_LegacySecurityPolicy" });

            //Unrestricted Domain    
            var appDomain = AppDomain.CreateDomain("Full Trust", null, appDomainSetup);
            try
            {
                var fullTrustReportPath = typeof(FullTrustReportviewer).Assembly.CodeBase;
                var fullTrustReportType = typeof(FullTrustReportviewer).FullName;
                var domainObjectReport = (FullTrustReportviewer)appDomain.CreateInstanceFromAndUnwrap(fullTrustReportPath, fullTrustReportType);
                exportBytes =  domainObjectReport.Render(reportFilePath, "AggregateReport", polls, "PDF", out mimeType, out fileNameExtension);

                duration = (DateTimeOffset.Now - start).TotalSeconds.ToString();
            }
            catch (Exception ex)
            {
                return new Tuple<string, byte[], string>($"{ex.ToString()}", null, duration);
            }
            finally
            {
                AppDomain.Unload(appDomain);
            }

            return new Tuple<string, byte[], string>(string.Empty, exportBytes, duration);
        }
    }
    
    /// <summary>
    /// CustomReportRenderer creates this inside the temporary domain; each instance owns one
    /// ReportViewer set to local processing.
    /// </summary>
    [Serializable]
    public class FullTrustReportviewer : MarshalByRefObject
    {
        private ReportViewer fullTrustReportViewer;

        public FullTrustReportviewer()
        {
            this.fullTrustReportViewer = new ReportViewer();
            this.fullTrustReportViewer.ProcessingMode = ProcessingMode.Local;
        }

        /// <summary>
        /// Clears earlier data sources first so a reused instance never binds two sources, then
        /// points the local report at the definition file, binds the data under reportSourceName
        /// and renders with null device info. Warnings, stream ids and encoding are discarded; only
        /// the bytes, MIME type and extension come back.
        /// </summary>
        public byte[] Render(string reportPath, string reportSourceName, object reportSourceData, string exportFormat, out string mimeType, out string filenameExtension)
        {
            //clear the data source.
            this.fullTrustReportViewer.LocalReport.DataSources.Clear();

            this.fullTrustReportViewer.LocalReport.ReportPath = reportPath;
            this.fullTrustReportViewer.LocalReport.DataSources.Add(new ReportDataSource(reportSourceName, reportSourceData));

            Warning[] warnings;
            string[] streamids;
            string encoding;
            return this.fullTrustReportViewer.LocalReport.Render(exportFormat, null, out mimeType, out encoding, out filenameExtension, out streamids, out warnings);
        }
    }

    /// <summary>
    /// Renders in the calling domain rather than a separate one; each call builds its own
    /// ReportViewer, so nothing but the out-value fields is shared between calls.
    /// </summary>
    public class PollReporting
    {
        public Tuple<string, byte[], string> GetAggregateReport(List<ReportAggregateEntity> polls, string reportFilePath)
        {
            string[] streamids = null;
            byte[] exportBytes = null;
            Warning[] warnings = null;
            var duration = string.Empty;
            var start = DateTimeOffset.Now;

            var reportViewer = new ReportViewer();

            try

            {
                // Grants the local report's sandbox domain an unrestricted permission set before
                // the report is configured and rendered.
                var zone = new System.Security.PermissionSet(PermissionState.Unrestricted);
                reportViewer.LocalReport.SetBasePermissionsForSandboxAppDomain(zone);

                reportViewer.ProcessingMode = ProcessingMode.Local;
                reportViewer.LocalReport.DataSources.Clear();
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("AggregateReport", polls));
                reportViewer.LocalReport.ReportPath = reportFilePath;
                // Uses the portrait A4 device info (21 x 29.7 cm) with 0.5 cm margins and a zero
                // bottom margin; the out values land in the instance fields.
                exportBytes = reportViewer.LocalReport.Render(reportType, deviceInfoPortraint, out mimeType, out encoding, out fileNameExtension, out streamids, out warnings);
                duration = (DateTimeOffset.Now - start).TotalSeconds.ToString();
            }
            catch (Exception ex)
            {
                return new Tuple<string, byte[], string>($"{ex.ToString()}", null, duration);
            }

            return new Tuple<string, byte[], string>(string.Empty, exportBytes, duration);
        }

        public Tuple<string, byte[], string> GetDetailedReport(List<ReportDetailedEntity> polls, string reportFilePath)
        {
            string[] streamids = null;
            byte[] exportBytes = null;
            Warning[] warnings = null;
            var duration = string.Empty;
            var start = DateTimeOffset.Now;

            var reportViewer = new ReportViewer();

            try
            {
                var zone = new System.Security.PermissionSet(PermissionState.Unrestricted);
                reportViewer.LocalReport.SetBasePermissionsForSandboxAppDomain(zone);

                reportViewer.ProcessingMode = ProcessingMode.Local;
                reportViewer.LocalReport.DataSources.Clear();
                reportViewer.LocalReport.DataSources.Add(new ReportDataSource("DetailedReport", polls));
                reportViewer.LocalReport.ReportPath = reportFilePath;
                // Uses the landscape device info, where width and height are swapped to 29.7 x 21
                // cm and the side margins narrow to 0.3 cm.
                exportBytes = reportViewer.LocalReport.Render(reportType, deviceInfoLandscape, out mimeType, out encoding, out fileNameExtension, out streamids, out warnings);
                duration = (DateTimeOffset.Now - start).TotalSeconds.ToString();
            }
            catch (Exception ex)
            {
                return new Tuple<string, byte[], string>($"{ex.ToString()}", null, duration);
            }

            return new Tuple<string, byte[], string>(string.Empty, exportBytes, duration);
        }
       
        #region Private Members

        /// <summary>
        /// Shared by both getters; mimeType, encoding and fileNameExtension are overwritten by each
        /// render.
        /// </summary>
        private readonly string reportType = "PDF";
        private string mimeType;
        private string encoding;
        private string fileNameExtension;
        private readonly string deviceInfoPortraint = @"<DeviceInfo><OutputFormat>PDF</OutputFormat><PageWidth>21cm</PageWidth><PageHeight>29.7cm</PageHeight><MarginTop>0.5cm</MarginTop><MarginLeft>0.5cm</MarginLeft><MarginRight>0.5cm</MarginRight><MarginBottom>0.0cm</MarginBottom></DeviceInfo>";
        private readonly string deviceInfoLandscape = @"<DeviceInfo><OutputFormat>PDF</OutputFormat><PageWidth>29.7cm</PageWidth><PageHeight>21cm</PageHeight><MarginTop>0.5cm</MarginTop><MarginLeft>0.3cm</MarginLeft><MarginRight>0.3cm</MarginRight><MarginBottom>0.0cm</MarginBottom></DeviceInfo>";

        #endregion
    }
}
