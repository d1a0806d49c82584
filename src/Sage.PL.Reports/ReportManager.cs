/*
 * Static entry points that build DevExpress reports and send them to a viewer, a tabbed viewer,
 * the print dialog or an exported file. Initialize runs a warm-up sequence: it loads an mso.dll
 * library located through the registry, prepares the report compiler's dependency list, exports an
 * empty report to PDF in memory, and builds and disposes a throwaway viewer.
 * GetReportTabbedViewerControl splits one ReportParams into per-tab copies and gives each to a
 * ReportViewer that shares the tabbed viewer's ReportsDictionary. PrintReport and
 * ReportHiddenActions pass every FilesList entry to ReportKit.CheckAndDelete in a finally block,
 * whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DevExpress.Utils.Serializing;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Caching;
using DevExpress.XtraPrinting.Drawing;
using DevExpress.XtraReports.UI;
using Sage.PL.Reports.UI;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.Parameters;
using System.Security.Authentication;
using System.Net.Http;
using Sage.PL.Reports.Interfaces;
using Newtonsoft.Json;

namespace Sage.PL.Reports
{
    public class ReportManager
    {
        /// <summary>
        /// Win32 import that returns IntPtr.Zero when the library cannot be loaded;
        /// LoadMapiAssembly uses that result to decide whether to try the next older version.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        public int TabsCount { get; set; }
        public static string ServerName { get; set; }
        public static string DBName { get; set; }

        /// <summary>
        /// Looks through the registry for version subkeys, newest first, and loads the first
        /// registered Win32 path that ends in mso.dll and exists on disk. Every failure is
        /// swallowed, including a missing key (OpenSubKey then yields null), so initialization goes
        /// on without the library.
        /// </summary>
        private static void LoadMapiAssembly()
        {
            try
            {
                const string versionPathRegKey = "TypeLib\\{2DF8D04C-5BFA-101B-BDE5-00AA0044DE52}\\";
                const string windowsPathRegKey = "\\0\\Win32";
                // Keeps only numeric-looking subkey names such as 16.0, so that names like x64
                // never reach float.Parse below.
                Regex floatNumberRegex = new Regex(@"^[0-9]*(?:\.[0-9]*)?$");

                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(versionPathRegKey);

                // Sorts by numeric value with the invariant culture. For example, 8.0, 16.0 and
                // 2.1 are ordered 16.0, 8.0, 2.1; a descending string sort would give 8.0, 2.1,
                // 16.0.
                List<string> versions = key.GetSubKeyNames().Where(x => floatNumberRegex.IsMatch(x)).OrderByDescending(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                if (versions?.Count > 0)
                {
                    string winPath = String.Empty;
                    for (int i = 0; i < versions.Count; i++)
                    {
                        // Reads the default value of the version's 0\Win32 subkey. A missing key
                        // or value gives null or an empty string, and that version is skipped.
                        winPath = (string)Microsoft.Win32.Registry.GetValue(key.Name + "\\" + versions[i] + windowsPathRegKey, "", string.Empty);
                        if (!String.IsNullOrEmpty(winPath) && winPath.EndsWith("mso.dll", StringComparison.InvariantCultureIgnoreCase) && File.Exists(winPath))
                        {
                            // The working directory is moved to the library's folder before
                            // loading, so the Windows loader can find dependent DLLs there. The
                            // process keeps this directory afterwards.
                            Directory.SetCurrentDirectory(new FileInfo(winPath).Directory.FullName);
                            // Stops at the first version that loads; a failed load falls through
                            // to the next older version.
                            if (LoadLibrary(winPath) != IntPtr.Zero)
                                break;
                        }
                    }


                }
                key.Close();
            }
            catch (Exception)
            {
            }

        }
        
        public static void Initialize()
        {
            LoadMapiAssembly();
            ReportCompiler compiler = new ReportCompiler();
            compiler.PrepareDependenceList(null);
            
            XtraReportSymfonia report = new XtraReportSymfonia();
            // The PDF is written to a memory stream that is disposed at once, so the export runs
            // without producing a file.
            using (MemoryStream ms = new MemoryStream())
            {
                report.ExportToPdf(ms);
            }
            Form form = new Form();
            form.Size = new Size(10, 10);
            form.Visible = false;
            form.ShowInTaskbar = false;
            // The viewer is built with an empty ReportParams and disposed immediately, so only its
            // construction runs.
            ReportViewer viewer = new ReportViewer(report,new ReportParams());
            viewer.Dispose();
        }

        /// <summary>
        /// Plain viewer with no tabbed parent: the parent parameters and the shared dictionary are
        /// both null.
        /// </summary>
        public static ReportViewer GetReportViewerControl(ReportParams parameters)
        {
            return GetReportViewerControl(parameters, null, null);
        }

        /// <summary>
        /// The tabbed viewer passes its original parameters and its ReportsDictionary here, so
        /// every tab's viewer works against the same dictionary.
        /// </summary>
        public static ReportViewer GetReportViewerControl(ReportParams parameters, ReportParams tabbedViewerParameters, Dictionary<int, GeneratedReportsDict> tabbedViewerReportsDictionary)
        {
            return new ReportViewer(parameters,tabbedViewerParameters, tabbedViewerReportsDictionary);
        }

        /// <summary>
        /// Resolves each listed DevExpress spreadsheet and document assembly through
        /// ReportCompiler.LoadLocationAssembly. The ContainsKey check skips a repeated name. The
        /// name-to-path map is local and is discarded on return.
        /// </summary>
        private static void LoadAssemblies()
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            ArrayList assemblyList = new ArrayList();
            assemblyList.Add("DevExpress.XtraSpreadsheet.v20.2");
            assemblyList.Add("DevExpress.Spreadsheet.v20.2.Core");
            assemblyList.Add("DevExpress.Docs.v20.2");

            foreach (String assName in assemblyList)
            {
                if (!dict.ContainsKey(assName))
                {
                    String assemblyPath = ReportCompiler.LoadLocationAssembly(assName);
                    if (!string.IsNullOrEmpty(assemblyPath))
                        dict.Add(assName, assemblyPath);
                }
            }
        }

        /// <summary>
        /// Builds one tab per item, using the first source that is set: a non-empty FilesList, then
        /// ReportObject, then viewControlParametr. If none is set, the viewer is returned with no
        /// tabs. FilesList must not be null, because its Count is read first.
        /// </summary>
        public static TabbedDocViewer GetReportTabbedViewerControl(ReportParams parameters)
        {
            LoadAssemblies();

            TabbedDocViewer viewer = new TabbedDocViewer(parameters);
            viewer.Dock = DockStyle.Fill;
            if (parameters.FilesList.Count > 0)
            {
                for (int i = 0; i < parameters.FilesList.Count; i++)
                {
                    // Each tab starts from its own copy of the parent, and the per-tab fields are
                    // then overwritten. A value set on the parent wins over the per-index arrays.
                    // For tab index 2, with EmployeeName empty and TabNames {A, B, C}, the name is
                    // C; if EmployeeName is set, every tab shares it. An index past the end of an
                    // array gives an empty string, 0 or null.
                    ReportParams reportParams = new ReportParams(parameters, false);
                    reportParams.FilesList = new List<string>() { parameters.FilesList[i] };
                    reportParams.EmployeeName = !string.IsNullOrEmpty(parameters.EmployeeName) ? parameters.EmployeeName : parameters.TabNames != null && parameters.TabNames.Count() > i ? parameters.TabNames[i] : string.Empty;
                    reportParams.EmployeeID = parameters.EmployeeID != 0 ? parameters.EmployeeID : parameters.EmployeeIDs != null && parameters.EmployeeIDs.Count() > i ? parameters.EmployeeIDs[i] : 0;
                    // The path-name pair always takes its name from TabNames[i], even when
                    // EmployeeName overrides the tab caption.
                    reportParams.PathsAndNamesDict = new List<PathsAndNames>() { new PathsAndNames() { Path = parameters.FilesList[i], Name = parameters.TabNames != null && parameters.TabNames.Count() > i ? parameters.TabNames[i] : string.Empty } };
                    reportParams.ReportPath = !string.IsNullOrEmpty(parameters.ReportPath) ? parameters.ReportPath : parameters.ReportPaths != null && parameters.ReportPaths.Count() > i ? parameters.ReportPaths[i] : string.Empty;
                    reportParams.XtraReport = parameters.XtraReport != null ? parameters.XtraReport : parameters.XtraReports != null && parameters.XtraReports.Count() > i ? parameters.XtraReports[i] : null;

                    // The tab caption is the resolved EmployeeName, so it is empty when neither
                    // EmployeeName nor TabNames supplies one.
                    DevExpress.XtraTab.XtraTabPage page = viewer.tab_reports.TabPages.Add(reportParams.EmployeeName);
                    ReportViewer reportViewer = GetReportViewerControl(reportParams, parameters, viewer.ReportsDictionary);
                    page.Controls.Add(reportViewer);
                }
            }
            else if(parameters.ReportObject != null)
            {
                // Only a List<T> is split into tabs. An array is not a generic type, and other
                // generic IList types have a different generic definition, so both produce no
                // tabs.
                if (parameters.ReportObject is IList
                && parameters.ReportObject.GetType().IsGenericType
                && parameters.ReportObject.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>)))
                {
                    IList reportObjects = parameters.ReportObject as IList;
                    if (reportObjects != null && reportObjects.Count > 0)
                    {
                        for (int i = 0; i < reportObjects.Count; i++)
                        {
                            ReportParams reportParams = new ReportParams(parameters, false);
                            // Each element is wrapped in a new one-item List<object>, so each
                            // tab's ReportObject is still a list.
                            reportParams.ReportObject = new List<object>() { reportObjects[i] };
                            reportParams.EmployeeName = !string.IsNullOrEmpty(parameters.EmployeeName) ? parameters.EmployeeName : parameters.TabNames != null && parameters.TabNames.Count() > i ? parameters.TabNames[i] : string.Empty;
                            reportParams.EmployeeID = parameters.EmployeeID != 0 ? parameters.EmployeeID : parameters.EmployeeIDs != null && parameters.EmployeeIDs.Count() > i ? parameters.EmployeeIDs[i] : 0;

                            DevExpress.XtraTab.XtraTabPage page = viewer.tab_reports.TabPages.Add(reportParams.EmployeeName);
                            ReportViewer reportViewer = GetReportViewerControl(reportParams, parameters, viewer.ReportsDictionary);
                            page.Controls.Add(reportViewer);
                        }
                    }
                }
            }
            else if(parameters.viewControlParametr != null)
            {
                if (parameters.viewControlParametr is IList
                && parameters.viewControlParametr.GetType().IsGenericType
                && parameters.viewControlParametr.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(List<>)))
                {
                    IList viewControls = parameters.viewControlParametr as IList;
                    if (viewControls != null && viewControls.Count > 0)
                    {
                        for (int i = 0; i < viewControls.Count; i++)
                        {
                            ReportParams reportParams = new ReportParams(parameters, false);
                            // Unlike the ReportObject branch, the element is assigned directly
                            // without wrapping, and FooterText is copied explicitly.
                            reportParams.viewControlParametr = viewControls[i];
                            reportParams.FooterText = parameters.FooterText;
                            reportParams.EmployeeName = !string.IsNullOrEmpty(parameters.EmployeeName) ? parameters.EmployeeName : parameters.TabNames != null && parameters.TabNames.Count() > i ? parameters.TabNames[i] : string.Empty;
                            reportParams.EmployeeID = parameters.EmployeeID != 0 ? parameters.EmployeeID : parameters.EmployeeIDs != null && parameters.EmployeeIDs.Count() > i ? parameters.EmployeeIDs[i] : 0;

                            DevExpress.XtraTab.XtraTabPage page = viewer.tab_reports.TabPages.Add(reportParams.EmployeeName);
                            ReportViewer reportViewer = GetReportViewerControl(reportParams, parameters, viewer.ReportsDictionary);
                            page.Controls.Add(reportViewer);
                        }
                    }
                }
            }

            return viewer;
        }

        /// <summary>
        /// Returns true only when the user confirms the print dialog with OK; a null report gives
        /// false. Exceptions from loading or printing reach the caller, but the finally block still
        /// runs the FilesList cleanup.
        /// </summary>
        public static bool PrintReport(ReportParams parameters)
        {
            bool successed = false;
            try
            {
                var report = ReportKit.LoadSingleReport(parameters);
                if (report != null)
                    successed = report.PrintDialog() == DialogResult.OK;
            }
            finally
            {
                if (parameters != null && parameters.FilesList != null)
                {
                    foreach (string file in parameters.FilesList)
                    {
                        ReportKit.CheckAndDelete(file);
                    }
                }
            }
            return successed;
        }

        /// <summary>
        /// Returns null unless parameters is non-null and either XtraReport is set or ReportPath
        /// names an existing file. A supplied XtraReport is used as is and takes precedence over
        /// the path. Any exception inside also yields null.
        /// </summary>
        internal static XtraReportSymfonia LoadReport(ReportParams parameters)
        {
            if (parameters != null
            && (File.Exists(parameters.ReportPath) || parameters.XtraReport != null))
            {
                try
                {
                    var report = parameters.XtraReport != null ? parameters.XtraReport : new XtraReportSymfonia();
                    if (parameters.XtraReport == null)
                        report.LoadLayout(parameters.ReportPath);

                    // Only Mode 1 with a ReportObject binds that object as the data source. Every
                    // other case, including Mode 1 with a null ReportObject, takes the branch
                    // below.
                    if (parameters.Mode == 1 && parameters.ReportObject != null)
                        report.DataSource = parameters.ReportObject;

                    else
                    {
                        // Only Mode 0 creates a missing FilesList. In any other mode the list must
                        // already exist; otherwise the Add throws and the catch returns null.
                        if (parameters.Mode == 0 && parameters.FilesList == null)
                            parameters.FilesList = new List<string>();
                        // FooterText is appended to the caller's FilesList, and that same list
                        // becomes the report's Tag. Calling this twice with the same parameters
                        // therefore appends the footer twice.
                        parameters.FilesList.Add(parameters.FooterText);
                        report.ViewControlParametr = parameters.viewControlParametr;
                        report.Footer = parameters.FooterText;
                        report.Tag = parameters.FilesList;
                    }

                    // Unlicensed use draws a light gray 170-point DEMO watermark diagonally, in
                    // front of the content because ShowBehind is false.
                    if (!parameters.IsLicensed)
                    {
                        report.Watermark.Text = "DEMO";
                        report.Watermark.Font = new Font(report.Watermark.Font.FontFamily, 170);
                        report.Watermark.ShowBehind = false;
                        report.Watermark.TextDirection = DirectionMode.ForwardDiagonal;
                        report.Watermark.ForeColor = Color.LightGray;

                        report.DrawWatermark = true;
                    }

                    return report;
                }
                catch
                {
                    // ref 63251
                }
            }

            return null;
        }

        /// <summary>
        /// Shows an empty designer modally and disposes it once the dialog closes.
        /// </summary>
        public void ShowDesigner()
        {
            ReportDesignerForm form = new ReportDesignerForm();
            form.ShowDialog();
            form.Dispose();
        }
        /// <summary>
        /// A null report skips the dialog, but the form is still created and disposed.
        /// </summary>
        public void ShowDesigner(XtraReportSymfonia report)
        {
            ReportDesignerForm form = new ReportDesignerForm();
            if (report != null)
            {
                form.OpenReport(report);
                form.ShowDialog();
            }
            form.Dispose();
        }

        public List<string> ReportXmls = new List<string>();
        public enum EnumRepxActionSendTo
        {
            PERSONAL_FILES,
            HSYS
        }

        /// <summary>
        /// Runs the chosen action, defaulting to a DOCX export, and returns true whenever it
        /// returns. Exceptions are shown in an error message box instead of propagating. The
        /// finally block reads parameters, so parameters must not be null. PREVIEW, TABBEDPREVIEW
        /// and SNEDTOPERSONALFILES have no case and only trigger the cleanup.
        /// </summary>
        public static bool ReportHiddenActions(ReportParams parameters, EnumRepxActions action = EnumRepxActions.EXPORTDOCX)
        {
            try
            {
                XtraReportSymfonia report;

                switch (action)
                {
                    case EnumRepxActions.PRINT:
                        // The print result is discarded.
                        PrintSingleReport(parameters);
                        break;


                    case EnumRepxActions.EXPORTDOCX:
                        {
                            report = ReportKit.LoadSingleReport(parameters);
                            string filePath = ReportKit.FilePathFromDialog(report, parameters, "docx", "Plik MS Word | *.docx");

                            // An empty or null path skips the export, but the report is disposed
                            // either way.
                            if (!String.IsNullOrEmpty(filePath))
                            {
                                try
                                {

                                    // The first attempt uses table layout with floating pictures;
                                    // if it throws, the export is retried with null options.
                                    report.ExportToDocx(filePath, new DocxExportOptions() { TableLayout = true, AllowFloatingPictures = true });

                                }
                                catch (Exception)
                                {

                                    report.ExportToDocx(filePath, null);
                                }



                                // The exported file is opened in its default application only for
                                // a single employee, meaning EmployeeIDs is null or has fewer than
                                // two entries.
                                if (parameters.EmployeeIDs == null || parameters.EmployeeIDs.Length < 2)
                                {
                                    System.Diagnostics.Process.Start(filePath);
                                }
                            }
                            report.Dispose();
                            break;
                        }




                    case EnumRepxActions.EXPORTPDF:
                        {
                            report = ReportKit.LoadSingleReport(parameters);
                            string exportPdfHybridNkpCacheFilesPath = "";
                            string filePath = ReportKit.FilePathFromDialog(report, parameters, "pdf", "Plik PDF|*.pdf");
                            // Cached path: the document is built into file-based storage in a
                            // fresh random folder under the temp path, exported from that source's
                            // printing system, and the folder is then deleted.
                            if (parameters.IsCachedReportSource && report != null)
                            {
                                exportPdfHybridNkpCacheFilesPath = System.IO.Path.GetTempPath() + "\\cache" + System.IO.Path.GetRandomFileName();
                                CachedReportSource src = new CachedReportSource(report, new FileDocumentStorage(exportPdfHybridNkpCacheFilesPath));
                                src.Report = report;
                                src.CreateDocument();

                                // The open password is cleared and the certificate set to null, so
                                // this export is written without password protection or a
                                // signature.
                                src.PrintingSystem.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = "";
                                src.PrintingSystem.ExportOptions.Pdf.SignatureOptions.Certificate = null;

                                if (!String.IsNullOrEmpty(filePath))
                                {
                                    src.PrintingSystem.ExportToPdf(filePath);
                                }

                                if (exportPdfHybridNkpCacheFilesPath != null && Directory.Exists(exportPdfHybridNkpCacheFilesPath))
                                {
                                    Directory.Delete(exportPdfHybridNkpCacheFilesPath, true);
                                }
                                report.Dispose();
                            }
                            else
                            {
                                if (!String.IsNullOrEmpty(filePath))
                                {
                                    report.ExportToPdf(filePath);
                                }
                                report.Dispose();
                            }
                            break;
                        }



                    case EnumRepxActions.EXPORTXLSX:
                        {
                            report = ReportKit.LoadSingleReport(parameters);
                            string filePath = ReportKit.FilePathFromDialog(report, parameters, "xlsx", "Plik MS Excel|*.xlsx");
                            // XLSX export uses null options. As with the other exports, an empty
                            // path skips the file but still disposes the report.
                            if (!String.IsNullOrEmpty(filePath))
                            {
                                report.ExportToXlsx(filePath, null);
                            }
                            report.Dispose();
                            break;
                        }


                    case EnumRepxActions.SENDSAFETYBYEMAIL:
                        ReportKit.SendSecuredPdfs(parameters);
                        break;
                    
                }
            }
            catch (Exception ex)
            {

                // The user sees the exception text, and the caller still gets true.
                XtraMessageBox.Show(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // FilesList may be null here; the null-conditional Count then makes the comparison
                // false and skips the cleanup.
                if (parameters.FilesList?.Count() > 0)
                {
                    foreach (var item in parameters.FilesList)
                    {
                        ReportKit.CheckAndDelete(item);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns true whether or not a path was chosen. The RTF export runs through
        /// ReportKit.ExportFile with the ExportRtf command.
        /// </summary>
        public static bool ExportSingleReportToRTF(ReportParams parameters)
        {
            XtraReportSymfonia report = ReportKit.LoadSingleReport(parameters);
            string filePath = ReportKit.FilePathFromDialog(report, parameters, "rtf", "Plik RTF|*.rtf");
            if (!String.IsNullOrEmpty(filePath))
                ReportKit.ExportFile(report, PrintingSystemCommand.ExportRtf, filePath);

            return true;
        }

        private static string SetFilePath(XtraReportSymfonia report, ReportParams parameters)
        {

            return String.Empty;

        }
        /// <summary>
        /// Same dialog-result rule as PrintReport, but without the FilesList cleanup.
        /// </summary>
        public static bool PrintSingleReport(ReportParams parameters)
        {
            XtraReportSymfonia report = ReportKit.LoadSingleReport(parameters);
            return (report != null && report.PrintDialog() == DialogResult.OK);
        }
        public enum EnumRepxActions
        {
            PRINT,
            SENDSAFETYBYEMAIL,
            EXPORTDOCX,
            EXPORTPDF,
            EXPORTXLSX,
            PREVIEW,
            TABBEDPREVIEW,
            SNEDTOPERSONALFILES
        }
    }
}
