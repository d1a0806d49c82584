// Stand-in for the DevExpress 20.2 end-user report designer (DevExpress.XtraReports.UserDesigner): a plain WinForms form
// with a design panel listing the report's bands, a preview tab, a field list with the data source's fields and its
// context menu from the IMenuCreationService, and a property grid; commands go through the ICommandHandlers added to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data.Browsing.Design;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.UserDesigner
{
    public enum ReportCommand { OpenFile, ShowDesignerTab, ShowPreviewTab }
    public enum MenuKind { Dataset, FieldList, Selection }
    public enum DesignDockPanelType { FieldList, PropertyGrid }

    public interface ICommandHandler
    {
        void HandleCommand(ReportCommand command, object[] args);
        bool CanHandleCommand(ReportCommand command, ref bool useNextHandler);
    }

    public interface IMenuCreationService
    {
        void ProcessMenuItems(MenuKind menuKind, MenuItemDescriptionCollection items);
        MenuCommandDescription[] GetCustomMenuCommands();
    }

    public delegate void DesignerLoadedEventHandler(object sender, DesignerLoadedEventArgs e);
    public delegate void CommandExecuteEventHandler(object sender, CommandExecuteEventArgs e);

    public class DesignerLoadedEventArgs : EventArgs
    {
    }

    public class CommandExecuteEventArgs : EventArgs
    {
    }

    public class MenuItemDescription
    {
        public static readonly MenuItemDescription Separator = new MenuItemDescription("-", null, null);

        public MenuItemDescription(string text, Image image, CommandID commandID)
        {
            Text = text;
            Image = image;
            CommandID = commandID;
        }

        public string Text { get; }
        public Image Image { get; }
        public CommandID CommandID { get; }
    }

    public class MenuItemDescriptionCollection : Collection<MenuItemDescription>
    {
    }

    public class MenuCommandDescription
    {
        public MenuCommandDescription(CommandID commandID, CommandExecuteEventHandler execute, EventHandler status)
        {
            CommandID = commandID;
            Execute = execute;
            Status = status;
        }

        public CommandID CommandID { get; }
        internal CommandExecuteEventHandler Execute { get; }
        internal EventHandler Status { get; }
    }

    public class XRDesignForm : Form
    {
        readonly TabControl designTabs = new TabControl { Dock = DockStyle.Fill };
        readonly TabPage designerPage = new TabPage("Projektant");
        readonly TabPage previewPage = new TabPage("Podgląd");
        readonly DocumentViewer preview = new DocumentViewer { Dock = DockStyle.Fill };

        public XRDesignForm()
        {
            Text = "Projektant raportów";
            Size = new Size(1000, 700);
            DesignMdiController = new XRDesignMdiController(this);
            var fieldList = new FieldListDockPanel(DesignMdiController) { Dock = DockStyle.Fill };
            var propertyGrid = new PropertyGridDockPanel { Dock = DockStyle.Bottom, Height = 320 };
            DesignDockManager = new XRDesignDockManager(fieldList, propertyGrid);
            previewPage.Controls.Add(preview);
            designTabs.TabPages.Add(designerPage);
            designTabs.TabPages.Add(previewPage);
            designTabs.SelectedIndexChanged += (s, e) => ShowSelectedTab();
            var side = new Panel { Dock = DockStyle.Right, Width = 320 };
            side.Controls.Add(fieldList);
            side.Controls.Add(propertyGrid);
            var file = new ToolStripMenuItem("Plik");
            file.DropDownItems.Add("Otwórz...", null, (s, e) => DesignMdiController.ExecCommand(ReportCommand.OpenFile));
            MainMenuStrip = new MenuStrip();
            MainMenuStrip.Items.Add(file);
            Controls.Add(designTabs);
            Controls.Add(side);
            Controls.Add(MainMenuStrip);
        }

        public XRDesignMdiController DesignMdiController { get; }
        public XRDesignDockManager DesignDockManager { get; }

        public void OpenReport(XtraReport report) => DesignMdiController.OpenReport(report);

        internal void ShowPanel(XRDesignPanel panel)
        {
            foreach (Control old in designerPage.Controls.Cast<Control>().ToList())
                old.Dispose();
            designerPage.Controls.Add(panel);
            designTabs.SelectedTab = designerPage;
        }

        void ShowSelectedTab()
        {
            if (designTabs.SelectedTab == designerPage)
                DesignMdiController.ExecCommand(ReportCommand.ShowDesignerTab);
            else
            {
                preview.DocumentSource = DesignMdiController.ActiveDesignPanel?.Report;
                DesignMdiController.ActiveDesignPanel?.Report.CreateDocument();
                DesignMdiController.ExecCommand(ReportCommand.ShowPreviewTab);
            }
        }
    }

    public class XRDesignMdiController
    {
        readonly XRDesignForm form;
        readonly List<ICommandHandler> handlers = new List<ICommandHandler>();
        readonly ServiceContainer services = new ServiceContainer();

        internal XRDesignMdiController(XRDesignForm form)
        {
            this.form = form;
        }

        public Form Form => form;
        public XRDesignPanel ActiveDesignPanel { get; private set; }
        public event DesignerLoadedEventHandler DesignPanelLoaded;

        public void AddCommandHandler(ICommandHandler handler) => handlers.Add(handler);
        public void AddService(Type serviceType, object serviceInstance) => services.AddService(serviceType, serviceInstance);
        internal object GetService(Type serviceType) => services.GetService(serviceType);

        /// <summary>
        /// Each call disposes the previous panel and shows only the new one, unlike DevExpress's
        /// MDI designer, which can keep several reports open in their own tabs.
        /// </summary>
        public void OpenReport(XtraReport report)
        {
            ActiveDesignPanel = new XRDesignPanel(report) { Dock = DockStyle.Fill };
            form.ShowPanel(ActiveDesignPanel);
            DesignPanelLoaded?.Invoke(ActiveDesignPanel, new DesignerLoadedEventArgs());
            ((FieldListDockPanel)form.DesignDockManager[DesignDockPanelType.FieldList]).UpdateDataSource((IDesignerHost)ActiveDesignPanel.GetService(typeof(IDesignerHost)));
            ((PropertyGridDockPanel)form.DesignDockManager[DesignDockPanelType.PropertyGrid]).SelectedObject = report;
        }

        /// <summary>Asks the active panel's handlers, then the controller's, the last added first, until one handles the command without passing it on.</summary>
        internal void ExecCommand(ReportCommand command)
        {
            var chain = (ActiveDesignPanel?.Handlers ?? new List<ICommandHandler>()).AsEnumerable().Reverse().Concat(handlers.AsEnumerable().Reverse()).ToList();
            foreach (ICommandHandler handler in chain)
            {
                bool useNextHandler = true;
                if (handler.CanHandleCommand(command, ref useNextHandler))
                {
                    handler.HandleCommand(command, new object[0]);
                    if (!useNextHandler)
                        return;
                }
            }
        }
    }

    public class XRDesignPanel : Panel
    {
        readonly DesignerHost host;

        internal XRDesignPanel(XtraReport report)
        {
            Report = report;
            host = new DesignerHost(report);
            host.AddService(typeof(IDataContextService), new DataContextServiceBase());
            // The panel only lists the report's name and bands, where DevExpress's design panel
            // offers a visual design surface.
            var bands = new ListBox { Dock = DockStyle.Fill };
            bands.Items.Add(string.IsNullOrEmpty(report.DisplayName) ? report.Name : report.DisplayName);
            foreach (Band band in report.Bands)
                bands.Items.Add("    " + band.Name + " (" + band.GetType().Name + ")");
            Controls.Add(bands);
        }

        public XtraReport Report { get; }
        internal List<ICommandHandler> Handlers { get; } = new List<ICommandHandler>();

        public void AddCommandHandler(ICommandHandler handler) => Handlers.Add(handler);
        public new object GetService(Type serviceType) => host.GetService(serviceType);
    }

    public class XRDesignDockManager
    {
        readonly Dictionary<DesignDockPanelType, DesignDockPanel> panels;

        internal XRDesignDockManager(FieldListDockPanel fieldList, PropertyGridDockPanel propertyGrid)
        {
            panels = new Dictionary<DesignDockPanelType, DesignDockPanel> { { DesignDockPanelType.FieldList, fieldList }, { DesignDockPanelType.PropertyGrid, propertyGrid } };
        }

        public DesignDockPanel this[DesignDockPanelType panelType] => panels[panelType];
    }

    public class DesignDockPanel : Panel
    {
        internal DesignDockPanel(string title, Control content)
        {
            content.Dock = DockStyle.Fill;
            Controls.Add(content);
            Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold) });
        }
    }

    /// <summary>Lists the fields of the report's data source; its context menu holds the Dataset items of the menu creation service.</summary>
    public class FieldListDockPanel : DesignDockPanel
    {
        readonly ListBox fields;
        readonly XRDesignMdiController controller;

        internal FieldListDockPanel(XRDesignMdiController controller) : this(new ListBox(), controller)
        {
        }

        FieldListDockPanel(ListBox fields, XRDesignMdiController controller) : base("Lista pól", fields)
        {
            this.fields = fields;
            this.controller = controller;
            fields.ContextMenuStrip = new ContextMenuStrip();
            fields.ContextMenuStrip.Opening += (s, e) => BuildMenu(fields.ContextMenuStrip);
        }

        public void UpdateDataSource(IDesignerHost host)
        {
            fields.Items.Clear();
            object source = (host.RootComponent as XtraReport)?.DataSource;
            if (source == null)
                return;
            Type type = source.GetType();
            Type item = source is IList && type.IsGenericType ? type.GetGenericArguments()[0] : type;
            fields.Items.Add(item.Name);
            // Only the top-level properties of the item type are listed, in a flat list, unlike
            // DevExpress's field list, which shows the data source as an expandable tree.
            foreach (var property in item.GetProperties())
                fields.Items.Add("    " + property.Name);
        }

        void BuildMenu(ContextMenuStrip menu)
        {
            menu.Items.Clear();
            var service = controller.GetService(typeof(IMenuCreationService)) as IMenuCreationService;
            if (service == null)
                return;
            var items = new MenuItemDescriptionCollection();
            service.ProcessMenuItems(MenuKind.Dataset, items);
            MenuCommandDescription[] commands = service.GetCustomMenuCommands();
            foreach (MenuItemDescription item in items)
            {
                MenuCommandDescription command = commands.FirstOrDefault(c => c.CommandID.Equals(item.CommandID));
                if (item == MenuItemDescription.Separator || command == null)
                {
                    menu.Items.Add(new ToolStripSeparator());
                    continue;
                }
                var menuCommand = new MenuCommand((s, e) => { }, item.CommandID);
                command.Status?.Invoke(menuCommand, EventArgs.Empty);
                var menuItem = new ToolStripMenuItem(item.Text, item.Image) { Enabled = menuCommand.Enabled };
                menuItem.Click += (s, e) => command.Execute(menuCommand, new CommandExecuteEventArgs());
                menu.Items.Add(menuItem);
            }
        }
    }

    public class PropertyGridDockPanel : DesignDockPanel
    {
        readonly PropertyGrid grid;

        internal PropertyGridDockPanel() : this(new PropertyGrid())
        {
        }

        PropertyGridDockPanel(PropertyGrid grid) : base("Właściwości", grid)
        {
            this.grid = grid;
        }

        internal object SelectedObject
        {
            set => grid.SelectedObject = value;
        }

        public override void Refresh()
        {
            grid.Refresh();
            base.Refresh();
        }
    }

    /// <summary>The designer host of a design panel: its container holds the report, its services the data context service.</summary>
    class DesignerHost : IDesignerHost
    {
        readonly ServiceContainer services = new ServiceContainer();

        public DesignerHost(IComponent rootComponent)
        {
            RootComponent = rootComponent;
            Container.Add(rootComponent);
            services.AddService(typeof(IDesignerHost), this);
        }

        public IContainer Container { get; } = new Container();
        public IComponent RootComponent { get; }
        /// <summary>
        /// InTransaction and Loading are always false here and the events below drop their
        /// handlers, where a working designer host tracks transactions and loading and raises these
        /// events.
        /// </summary>
        public bool InTransaction => false;
        public bool Loading => false;
        public string RootComponentClassName => RootComponent.GetType().FullName;
        public string TransactionDescription => null;

        public event EventHandler Activated { add { } remove { } }
        public event EventHandler Deactivated { add { } remove { } }
        public event EventHandler LoadComplete { add { } remove { } }
        public event DesignerTransactionCloseEventHandler TransactionClosed { add { } remove { } }
        public event DesignerTransactionCloseEventHandler TransactionClosing { add { } remove { } }
        public event EventHandler TransactionOpened { add { } remove { } }
        public event EventHandler TransactionOpening { add { } remove { } }

        public void Activate()
        {
        }

        public IComponent CreateComponent(Type componentClass) => CreateComponent(componentClass, null);

        public IComponent CreateComponent(Type componentClass, string name)
        {
            var component = (IComponent)Activator.CreateInstance(componentClass);
            Container.Add(component, name);
            return component;
        }

        /// <summary>
        /// Both overloads throw NotSupportedException here, whereas an IDesignerHost is expected to
        /// return a DesignerTransaction.
        /// </summary>
        public DesignerTransaction CreateTransaction() => throw new NotSupportedException();
        public DesignerTransaction CreateTransaction(string description) => throw new NotSupportedException();

        public void DestroyComponent(IComponent component)
        {
            Container.Remove(component);
            component.Dispose();
        }

        /// <summary>
        /// Returns null for every component, where a working designer host returns the component's
        /// designer.
        /// </summary>
        public IDesigner GetDesigner(IComponent component) => null;
        public Type GetType(string typeName) => Type.GetType(typeName);
        public object GetService(Type serviceType) => services.GetService(serviceType);
        public void AddService(Type serviceType, object serviceInstance) => services.AddService(serviceType, serviceInstance);
        public void AddService(Type serviceType, object serviceInstance, bool promote) => services.AddService(serviceType, serviceInstance, promote);
        public void AddService(Type serviceType, ServiceCreatorCallback callback) => services.AddService(serviceType, callback);
        public void AddService(Type serviceType, ServiceCreatorCallback callback, bool promote) => services.AddService(serviceType, callback, promote);
        public void RemoveService(Type serviceType) => services.RemoveService(serviceType);
        public void RemoveService(Type serviceType, bool promote) => services.RemoveService(serviceType, promote);
    }
}

namespace DevExpress.Data.Browsing.Design
{
    public interface IDataContextService
    {
    }

    /// <summary>Holds no cached data contexts in this stand-in: the field list reads the data source each time.</summary>
    public class DataContextServiceBase : IDataContextService, IDisposable
    {
        public void Dispose()
        {
        }
    }
}
