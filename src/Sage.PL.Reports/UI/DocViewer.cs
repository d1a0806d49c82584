/*
 * Report preview control that fills itself from its Parameters on load, but only when it has no
 * report yet. The report is loaded either as a cached report source written under a new random
 * temp folder or as a plain report, and its document is then built. It adds an RTF export handler
 * and itself to the printing system, and turns the ClosePreview command into its Close event,
 * which hosts such as the example program use to close their window. Report reads the
 * XtraReportSymfonia back from either kind of source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Caching;
using DevExpress.XtraPrinting.Preview;

namespace Sage.PL.Reports.UI
{
    /// <summary>
    /// Podgląd raportu: przy pierwszym pokazaniu wczytuje raport z parametrów, jeśli nie ma jeszcze żadnego.
    /// </summary>
    public class DocViewer : DocumentViewer, DevExpress.XtraPrinting.ICommandHandler
    {
        public static bool AddToPersonalFiles { get; set; }

        public bool IsLicensed { get; set; }
        public ReportParams Parameters { get; set; }
        public ReportParams TabbedViewerParams { get; set; }
        public Dictionary<int, GeneratedReportsDict> TabbedViewerReportsDictionary { get; set; }
        public string CachedReportSourceFolder { get; private set; }

        public bool IsCachedReportSource
        {
            get { return DocumentSource is CachedReportSource; }
        }

        public XtraReportSymfonia Report
        {
            get { return (DocumentSource as XtraReportSymfonia) ?? ((DocumentSource as CachedReportSource)?.Report as XtraReportSymfonia); }
        }

        public event EventHandler Close;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A viewer given a DocumentSource before load keeps it; with no Parameters nothing is
            // loaded.
            if (Report == null && Parameters != null)
            {
                if (Parameters.IsCachedReportSource)
                {
                    // The folder path ends with a directory separator and is kept in
                    // CachedReportSourceFolder.
                    CachedReportSourceFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
                    CachedReportSource cache = ReportKit.LoadSingleReport(Parameters, CachedReportSourceFolder);
                    DocumentSource = cache;
                    cache?.CreateDocument();
                }
                else
                {
                    DocumentSource = ReportKit.LoadSingleReport(Parameters);
                    Report?.CreateDocument();
                }
            }
            // PrintingSystem is null when no source was set, and then neither handler is added.
            PrintingSystem?.AddCommandHandler(new ExportToRtfCommandHandler());
            PrintingSystem?.AddCommandHandler(this);
        }

        public bool CanHandleCommand(PrintingSystemCommand command, IPrintControl printControl)
        {
            return command == PrintingSystemCommand.ClosePreview;
        }

        /// <summary>
        /// Reached only for ClosePreview, as CanHandleCommand allows; handled = true keeps the
        /// command from going further.
        /// </summary>
        public void HandleCommand(PrintingSystemCommand command, object[] args, IPrintControl printControl, ref bool handled)
        {
            Close?.Invoke(this, EventArgs.Empty);
            handled = true;
        }
    }
}
