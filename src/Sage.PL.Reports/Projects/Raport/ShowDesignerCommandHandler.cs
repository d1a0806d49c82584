/*
 * Designer command handler that claims only the show-designer-tab command. It puts back the
 * compiled report's data source when the panel's report has none, then reloads the field list from
 * the panel's designer host and refreshes the property grid. For that command the chain stops
 * here; every other command is passed on.
 */
using System.ComponentModel.Design;
using DevExpress.XtraReports.UserDesigner;

namespace Sage.PL.Reports
{
    /// <summary>
    /// Po pokazaniu zakładki projektanta przywraca raportowi źródło danych skompilowanego raportu i odświeża listę pól oraz właściwości.
    /// </summary>
    public class ShowDesignerCommandHandler : ICommandHandler
    {
        private XRDesignPanel panel;
        private FieldListDockPanel fieldList;
        private PropertyGridDockPanel propertyGrid;
        private XtraReportSymfonia compiledReport;

        public ShowDesignerCommandHandler(XRDesignPanel panel, FieldListDockPanel fieldList, PropertyGridDockPanel propertyGrid, XtraReportSymfonia compiledReport)
        {
            this.panel = panel;
            this.fieldList = fieldList;
            this.propertyGrid = propertyGrid;
            this.compiledReport = compiledReport;
        }

        public void HandleCommand(ReportCommand command, object[] args)
        {
            // An existing data source is kept; with no compiled report nothing is restored before
            // the field list is rebuilt.
            if (panel.Report.DataSource == null && compiledReport != null)
                panel.Report.DataSource = compiledReport.DataSource;
            fieldList.UpdateDataSource((IDesignerHost)panel.GetService(typeof(IDesignerHost)));
            propertyGrid.Refresh();
        }

        public bool CanHandleCommand(ReportCommand command, ref bool useNextHandler)
        {
            // useNextHandler is false only for ShowDesignerTab and the return value is its
            // inverse, so this handler claims exactly that command and ends the chain there.
            useNextHandler = !(command == ReportCommand.ShowDesignerTab);
            return !useNextHandler;
        }
    }
}
