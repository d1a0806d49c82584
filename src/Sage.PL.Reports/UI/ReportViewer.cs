/*
 * A UserControl that shows reports in one DocViewer filling its area. One constructor takes a
 * single report and builds its preview at once. Another constructor only hands tabbed-viewer
 * parameters and a report dictionary to the DocViewer. The Close event is forwarded straight to
 * the DocViewer. Disposal deletes the viewer's cached report folder and every existing file listed
 * in parameters.FilesList.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;



using System.Collections.Generic;

using System.Linq;
using DevExpress.XtraEditors;
using System.Xml.XPath;
using DevExpress.XtraPrinting;

using DevExpress.XtraPrinting.Preview;

namespace Sage.PL.Reports.UI
{
    /// <summary>
    /// Class implements document viewer
    /// </summary>
    public class ReportViewer : UserControl
    {
        /// <summary>
        /// Report to show
        /// </summary>
        private XtraReportSymfonia report;

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Created in InitializeComponent, so it is set before any constructor body runs.
        /// </summary>
        private DocViewer docViewer;

        /// <summary>
        /// Document viewer.
        /// </summary>
        internal DocViewer DocumentViewer { get { return docViewer; } }

        #region Events

        /// <summary>
        /// Starts as an empty ReportParams so Dispose can read FilesList when no constructor
        /// replaced it.
        /// </summary>
        private ReportParams parameters = new ReportParams();
        /// <summary>
        /// Event which provokes when the viewer close
        /// </summary>
        public event System.EventHandler Close
        {
            // Handlers are attached directly to the inner DocViewer's Close, so raising the event
            // is up to DocViewer.
            add
            {
                if (docViewer != null)
                    docViewer.Close += value;
            }
            remove
            {
                if (docViewer != null)
                    docViewer.Close -= value;
            }
        }

        #endregion

        /// <summary>
        /// Report viewer initialization.
        /// </summary>
        internal ReportViewer()
        {
            InitializeComponent();

            Dock = DockStyle.Fill;
            // AddToPersonalFiles is set through the DocViewer type rather than this instance, so
            // every ReportViewer construction sets it to true.
            DocViewer.AddToPersonalFiles = true;
        }

        /// <summary>
        /// Report viewer initialization.
        /// </summary>
        internal ReportViewer(XtraReportSymfonia report, ReportParams repParams)
            : this()
        {
            // A null report leaves the viewer empty and keeps the default parameters, ignoring
            // repParams.
            if (report != null)
            {
                parameters = repParams;
                this.report = report;
                docViewer.IsLicensed = repParams.IsLicensed;
                docViewer.Parameters = parameters;
                // SetReport runs last, after the report, licence flag and parameters are in place.
                SetReport();
            }
        }

        /// <summary>
        /// Report viewer initialization per multiple type of reports.
        /// </summary>
        internal ReportViewer(ReportParams repParams, ReportParams tabbedViewerParameters, Dictionary<int, GeneratedReportsDict> tabbedViewerReportsDictionary) 
            : this()
        {
            // No report is set here and SetReport is not called; the DocViewer only receives the
            // parameters, the tabbed parameters and the dictionary.
            parameters = repParams;
            docViewer.Parameters = parameters;
            docViewer.TabbedViewerParams = tabbedViewerParameters;
            docViewer.TabbedViewerReportsDictionary = tabbedViewerReportsDictionary;
        }

        /// <summary>
        /// Displays preview of report.
        /// </summary>
        internal void SetReport()
        {
            // When called off the UI thread, SetReport re-runs itself through Invoke on this
            // control and returns, so the viewer is only touched on its owning thread.
            if (docViewer.InvokeRequired)
            {
                Invoke(new Action(SetReport));
                return;
            }
            docViewer.DocumentSource = report;
            docViewer.Report.CreateDocument();
        }
        /// <summary>
        /// Refreshes report in viewer
        /// </summary>
        public void RefreshViewer()
        {
            // Does nothing if no report is loaded; otherwise it regenerates the document.
            // TabbedDocViewer calls this on every tab switch.
            if (docViewer == null || docViewer.Report == null) return;
            docViewer.Report.CreateDocument();
        }

        #region Desposing methods

        /// <summary>
        /// Cleans used resources
        /// </summary>
        /// <param name="disposing">false if object will be destroyed by garbage collector otherwise true.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            // This cleanup is not gated on disposing, so it also runs on the finalizer path. The
            // cached folder is deleted recursively only when the viewer uses a cached source and
            // the folder exists.
            if (docViewer != null && docViewer.IsCachedReportSource && docViewer.CachedReportSourceFolder != null)
                if (Directory.Exists(docViewer.CachedReportSourceFolder))
                    Directory.Delete(docViewer.CachedReportSourceFolder, true);
            if (parameters.FilesList != null)
            {
                // Files are filtered to existing ones and checked again before deletion; an error
                // deleting one file is swallowed so the rest are still tried.
                foreach (var path in parameters.FilesList.Where(x => File.Exists(x)))
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                    catch
                    {
                        // Ignored.
                    }
                }
            }
            // docViewer is disposed only on the disposing path, before the base class releases the
            // control.
            if (disposing && DocumentViewer != null) docViewer.Dispose();
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer code that creates the DocViewer, docks it to fill the control and adds it to
        /// Controls.
        /// </summary>
        private void InitializeComponent()
        {
            this.docViewer = new DocViewer();
            this.SuspendLayout();
            // 
            // docViewer
            // 
            this.docViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.docViewer.Location = new System.Drawing.Point(0, 0);
            this.docViewer.Name = "docViewer";
            this.docViewer.Size = new System.Drawing.Size(928, 440);
            this.docViewer.TabIndex = 0;
            // 
            // ReportViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.docViewer);
            this.Name = "ReportViewer";
            this.Size = new System.Drawing.Size(928, 440);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
