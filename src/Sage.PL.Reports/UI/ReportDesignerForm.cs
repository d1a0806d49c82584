/*
 * Hosts a DevExpress end-user report designer window, adding a custom open-report command handler
 * and a menu creation service to its MDI controller during construction. Each time a design panel
 * loads, it gets a handler carrying the field list and property grid dock panels and
 * DynamicCompiledReport.CompiledReport. The report-taking constructor runs this setup first, then
 * opens its report.
 */
using System.Windows.Forms;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;

namespace Sage.PL.Reports.UI
{
    public class ReportDesignerForm : XRDesignForm
    {
        private System.ComponentModel.IContainer components;

        public ReportDesignerForm()
        {
            InitializeComponent();
     
            this.DesignMdiController.AddCommandHandler(new OpenReportCommandHandler(this));
            // Subscribed here so the handler is already in place when the chained constructor
            // calls OpenReport.
            this.DesignMdiController.DesignPanelLoaded += dxReportMDIcontroller_Loaded;
            this.DesignMdiController.AddService(typeof(IMenuCreationService), new CustomMenuCreationService(this.DesignMdiController));
        }

        public ReportDesignerForm(XtraReportSymfonia report)
            : this()
        {
            OpenReport(report);
        }

        private void dxReportMDIcontroller_Loaded(object sender, DesignerLoadedEventArgs e)
        {
            if (sender != null)
            {
                 var designPanel = sender as XRDesignPanel;
                 // Both lookups use as-casts, so each yields null when the dock manager holds
                 // another panel type.
                 FieldListDockPanel fieldListDockPanel = this.DesignDockManager[DesignDockPanelType.FieldList] as FieldListDockPanel;
                 PropertyGridDockPanel propertyGridDockPanel = this.DesignDockManager[DesignDockPanelType.PropertyGrid] as PropertyGridDockPanel;
                designPanel.AddCommandHandler(new ShowDesignerCommandHandler(
                    designPanel, 
                    fieldListDockPanel, 
                    propertyGridDockPanel,
                    DynamicCompiledReport.CompiledReport));
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            new FormClosingCommandHandler();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit dispose, not from a finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

    }
}
