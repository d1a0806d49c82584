using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using DevExpress.Data.Browsing.Design;
using DevExpress.Utils;
using DevExpress.XtraReports.Design;
using DevExpress.XtraReports.Design.Commands;
using DevExpress.XtraReports.UI;
using DevExpress.Utils.Design;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.XtraReports.Native.Data;
using System.Drawing;
using DevExpress.Data;

namespace Sage.PL.Reports
{
    // IMenuCreationService: Provides form for generating custom menu commands.
    class CustomMenuCreationService : DevExpress.XtraReports.UserDesigner.IMenuCreationService
    {
        /// <summary>
        /// Designer controller supplied once by the constructor; every command and the ActiveReport
        /// property read its active panel and form.
        /// </summary>
        DevExpress.XtraReports.UserDesigner.XRDesignMdiController controller;

        // Declare a command to be used as a refreshField command button and a menu item.
        CommandID refreshFieldCommandID = new CommandID(Guid.NewGuid(), 0);

        /// <summary>
        /// Each read builds a new XtraReportSymfonia around the active panel's report, so two reads
        /// give two different wrappers. It is null while no design panel is open.
        /// </summary>
        private XtraReportSymfonia ActiveReport
        {
            get
            {
                if (controller.ActiveDesignPanel == null)
                    return null;
                return new XtraReportSymfonia(controller.ActiveDesignPanel.Report);
            }
        }
        public CustomMenuCreationService(DevExpress.XtraReports.UserDesigner.XRDesignMdiController controller)
        {
            this.controller = controller;
        }
        public void ProcessMenuItems(MenuKind menuKind, MenuItemDescriptionCollection items)
        {
            // Only the Dataset context menu gets the refresh entry; other menus are left
            // unchanged.
            if (menuKind == MenuKind.Dataset)
            {
                    // Add descriptions for the refresh menu items.
                    // Refresh menu item.
                    int i = Math.Max(0, items.ToArray().Length);

                    // i equals the current item count, so the separator and then this item are
                    // appended after the existing entries. The command ID must match the one
                    // registered in GetCustomMenuCommands.
                    MenuItemDescription refreshField = new MenuItemDescription("Refresh field list", (Image)null, refreshFieldCommandID);
                    // Add the refresh description to the end of the menu.
                    items.Insert(i++, MenuItemDescription.Separator);
                    items.Insert(i++, refreshField);
            }
        }

        /// <summary>
        /// Registers the refresh handler and its status callback under the same ID that the Dataset
        /// menu item uses.
        /// </summary>
        public MenuCommandDescription[] GetCustomMenuCommands()
        {
            // Specify the descriptions for custom commands.
            // A MenuCommandDescription takes three values in the constructor:
            // - Data about a custom command, such as its id.
            // - An event to be executed by the command.
            // - An update event, optional, to control when to enable or disable this command. If null, the command is always enabled.

            return new MenuCommandDescription[]{
                        new MenuCommandDescription (refreshFieldCommandID, OnHandlerefreshField, OnStatusrefreshField),
            };
        }

        /// <summary>
        /// Rebuilds the field list. If compiling the report script yields a data source object, an
        /// empty List of that object's type becomes the report's DataSource, so its members show as
        /// fields with no rows. Otherwise only the designer's data context service is disposed
        /// before the list refresh.
        /// </summary>
        void OnHandlerefreshField(object sender, CommandExecuteEventArgs e)
        {
           /*Przeładowania listy pol*/

            if (controller.ActiveDesignPanel != null)
            {
                XRDesignPanel active = controller.ActiveDesignPanel;
                XRDesignForm frm = (XRDesignForm)controller.Form;
                DesignDockPanel outlineDockPanel = frm.DesignDockManager[DesignDockPanelType.PropertyGrid];
                // Read before the compile and the swap, so this holds the previous data source
                // that may be removed from the container below.
                var DataSource = ActiveReport.DataSource;
                FieldListDockPanel list = (FieldListDockPanel)frm.DesignDockManager[DesignDockPanelType.FieldList];

                ReportCompiler rc = new ReportCompiler();
                // Compiles the report's own script without loading a layout file; only
                // ReportDataSource is used here.
                ReportObjects ro = rc.CompileReportCode(false, false, null, null, ActiveReport, null);
                if (ro.ReportDataSource != null)
                {
                    var xtype = ro.ReportDataSource.GetType();
                    // Example: if the script's data source is an Invoice, the report gets an empty
                    // List<Invoice>.
                    var constructedListType = typeof(List<>).MakeGenericType(xtype);
                    var obj = Activator.CreateInstance(constructedListType);

                    // DataMember of each DetailReportBand is saved here and written back after the
                    // field list update. Only bands of exactly that type in Bands are saved. Add
                    // throws on a band already present, so the shared dictionary must be empty on
                    // entry; it is cleared only at the end of this path.
                    foreach (Band band in controller.ActiveDesignPanel.Report.Bands)
                    {
                        if (band.GetType() == typeof(DetailReportBand))
                        {
                            DetailReportsMembers.DataMemebrs.Add(band as DetailReportBand, (band as DetailReportBand).DataMember);
                        }
                    }
                    IDesignerHost host = (IDesignerHost)active.GetService(typeof(IDesignerHost));
                    if (DataSource != null)
                    {
                        // An old data source whose type name contains
                        // System.Collections.Generic.List stays in the container; any other is
                        // removed and the new list is added in its place.
                        if (!DataSource.GetType().ToString().Contains("System.Collections.Generic.List"))
                        {
                            host.Container.Remove(DataSource as System.ComponentModel.IComponent);
                            host.Container.Add(obj as System.ComponentModel.IComponent);
                        }
                    }
                    controller.ActiveDesignPanel.Report.DataSource = obj;
                    list.UpdateDataSource(host);

                    // Every detail band found here must have been saved by the first loop, or the
                    // indexer throws.
                    foreach (Band band in controller.ActiveDesignPanel.Report.Bands)
                        if (band.GetType() == typeof(DetailReportBand))
                            (band as DetailReportBand).DataMember = DetailReportsMembers.DataMemebrs[band as DetailReportBand];

                    DetailReportsMembers.DataMemebrs.Clear();
                    return;
                }
                // Reached only when the script declares no data source; the report's DataSource is
                // left as it is.
                IDesignerHost idh = (IDesignerHost)active.GetService(typeof(IDesignerHost));
                var dcs = (DataContextServiceBase)idh.GetService(typeof(IDataContextService));
                dcs.Dispose();
                
                list.UpdateDataSource(idh);
            }
        }

        /// <summary>
        /// The item is shown and enabled only while a design panel is open. Each status query
        /// builds a new wrapper through ActiveReport.
        /// </summary>
        void OnStatusrefreshField(object sender, EventArgs e)
        {
            (sender as MenuCommand).Supported = (sender as MenuCommand).Enabled = ActiveReport != null;
        }
    }

    /// <summary>
    /// Process-wide store shared by every designer instance. Keys are band references, so an entry
    /// matches only the same band object.
    /// </summary>
    public static class DetailReportsMembers
    {
        /// <summary>
        /// Słownik przechowujący DetailReports z ich DataMembers.
        /// Pola do raportu można brać tylko z MasterReport.
        /// Dlatego wypełniając dany DetailReport zapisuje zmieniany DataMember aby potem go odtworzyć.
        /// </summary>
        public static Dictionary<DevExpress.XtraReports.UI.DetailReportBand, string> DataMemebrs
        {
            get { return dataMembers; }
            set { dataMembers = value; }
        }
        private static Dictionary<DevExpress.XtraReports.UI.DetailReportBand, string> dataMembers = new Dictionary<DetailReportBand, string>();
    }
}
