/*
 * A UserControl holding an XtraTabControl with one closable tab per report file.
 * InitializeReportParams pairs each path in FilesList with the TabNames entry at the same index,
 * keeps each file's text in ReportXmls, and adds a tab holding a viewer control from
 * ReportManager. Selecting a tab refreshes the ReportViewer on it. Closing a tab disposes it, and
 * Close is raised once no tabs remain. OnClose disposes the viewers and drops the parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using DevExpress.XtraTab;
using DevExpress.XtraTab.ViewInfo;

namespace Sage.PL.Reports.UI
{
    public partial class TabbedDocViewer : System.Windows.Forms.UserControl
    {
        private System.ComponentModel.IContainer components;

        public DevExpress.XtraTab.XtraTabControl tab_reports;

        /// <summary>
        /// Created only by the constructor that takes parameters; the parameterless constructor
        /// leaves it null.
        /// </summary>
        public Dictionary<int, GeneratedReportsDict> ReportsDictionary { get; set; } 

        public event EventHandler Close;

        /// <summary>
        /// Chains to the parameterless constructor so the tab control exists before the parameters
        /// are stored.
        /// </summary>
        public TabbedDocViewer(ReportParams param) : this()
        {
            this.parameters = param;
            ReportsDictionary = new Dictionary<int, GeneratedReportsDict>();
        }

        public ReportParams parameters = new ReportParams();

        /// <summary>
        /// Holds the raw text of each report file, in the same order as the tabs.
        /// </summary>
        public List<string> ReportXmls = new List<string>();

        public TabbedDocViewer()
        {
            InitializeComponent();            
        }

        public void InitializeReportParams(ReportParams param)
        {
            this.parameters = param;

            // FilesList must have at least one entry, and its first file must be well-formed XML,
            // or XDocument.Load throws before any tab is added.
            var nodes = XDocument.Load(param.FilesList[0]).XPathSelectElements("/Raport/Pracownik");           
            // Replaces any earlier list on param, so a second call drops the old pairs, while tabs
            // and ReportXmls keep being appended to.
            param.PathsAndNamesDict = new List<PathsAndNames>();
            
            // TabNames needs at least as many entries as FilesList: with three files and two
            // names, the access at i = 2 throws.
            for (int i=0; i < param.FilesList.Count; i++)
			{
                PathsAndNames newPathsAndNames = new PathsAndNames();
                newPathsAndNames.Path = param.FilesList[i];
                newPathsAndNames.Name = param.TabNames[i];
                param.PathsAndNamesDict.Add(newPathsAndNames);
                
			}
           
            foreach (var item in param.PathsAndNamesDict)
            {                
                var content = File.ReadAllText(item.Path);
                ReportXmls.Add(content);
                // TabPages.Add returns the new page, and each tab gets its own control from
                // ReportManager, all built from the same param.
                tab_reports.TabPages.Add(item.Name).Controls.Add(ReportManager.GetReportViewerControl(param));
                
            }
        }

        /// <summary>
        /// Disposes each ReportViewer hosted in a tab, then nulls parameters and ReportsDictionary;
        /// the tab pages themselves stay in the control.
        /// </summary>
        public void OnClose() 
        {
            if (tab_reports.TabPages.Count > 0)
            {
                foreach (var page in tab_reports.TabPages)
                {
                    foreach (System.Windows.Forms.Control control in ((DevExpress.XtraTab.XtraTabPage)page).Controls)
                    {
                        if (control is ReportViewer)
                        {
                            control.Dispose();
                        }
                    }                    
                }
            }

            parameters = null;
            this.ReportsDictionary = null;
        }

        private void SelectedPageChangedHandler(object sender, TabPageChangedEventArgs e)
        {
            foreach (System.Windows.Forms.Control control in e.Page.Controls)
            {
                // Each switch rebuilds the newly selected report's document through RefreshViewer.
                if (control is ReportViewer)
                {
                    if (control != null)
                        (control as ReportViewer).RefreshViewer();
                }
            }            
        }        

        private void TabCloseButtonClickHandler(object sender, EventArgs e)
        {
            XtraTabPage page = ((ClosePageButtonEventArgs)e).Page;
            // Removes the page and disposes it, which also disposes its child controls, so a
            // hosted ReportViewer runs its own file cleanup.
            tab_reports.TabPages.Remove(page);
            page.Dispose();
            // Close is raised only when the last tab has been closed, with this control as the
            // sender.
            if (tab_reports.TabPages.Count == 0)
                Close?.Invoke(this, EventArgs.Empty);
        }

        #region Disposing Methods

        /// <summary>
        /// Releases the unmanaged resources used by the control and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Designer code that shows a close button on every tab header and wires the
        /// selection-change and close-button handlers.
        /// </summary>
        private void InitializeComponent()
        {
            this.tab_reports = new DevExpress.XtraTab.XtraTabControl();
            ((System.ComponentModel.ISupportInitialize)(this.tab_reports)).BeginInit();
            this.SuspendLayout();
            // 
            // tab_reports
            // 
            this.tab_reports.ClosePageButtonShowMode = DevExpress.XtraTab.ClosePageButtonShowMode.InAllTabPageHeaders;
            this.tab_reports.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tab_reports.Location = new System.Drawing.Point(0, 0);
            this.tab_reports.Name = "tab_reports";
            this.tab_reports.Size = new System.Drawing.Size(893, 385);
            this.tab_reports.TabIndex = 1;
            this.tab_reports.SelectedPageChanged += new DevExpress.XtraTab.TabPageChangedEventHandler(this.SelectedPageChangedHandler);
            this.tab_reports.CloseButtonClick += new System.EventHandler(this.TabCloseButtonClickHandler);
            // 
            // TabbedDocViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tab_reports);
            this.Name = "TabbedDocViewer";
            this.Size = new System.Drawing.Size(893, 385);
            ((System.ComponentModel.ISupportInitialize)(this.tab_reports)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
