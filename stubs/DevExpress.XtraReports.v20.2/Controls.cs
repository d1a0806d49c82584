// Stand-in for DevExpress WinForms controls 20.2 (XtraEditors' message box and dialog, XtraTab, the print preview's DocumentViewer):
// plain WinForms controls with the members Sage.PL.Reports calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Caching;
using DevExpress.XtraReports.UI;
using DevExpress.XtraTab.ViewInfo;

namespace DevExpress.XtraEditors
{
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // With Answer set, nothing is shown and Answer decides the result; DevExpress's
            // XtraMessageBox has no such hook.
            return XtraDialog.Answer != null ? XtraDialog.Answer(text, caption) : MessageBox.Show(text, caption, buttons, icon);
        }
    }

    public static class XtraDialog
    {
        /// <summary>Set only by tests: answers a dialog in the user's place, given what it shows (a message or a control) and its caption.</summary>
        public static Func<object, string, DialogResult> Answer;

        public static DialogResult Show(Control content, string caption, MessageBoxButtons buttons)
        {
            if (Answer != null)
                return Answer(content, caption);
            using (var form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(Math.Max(content.Width, 240), content.Height + 40) })
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(form.ClientSize.Width - 170, content.Height + 8) };
                var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(form.ClientSize.Width - 85, content.Height + 8) };
                form.Controls.AddRange(new Control[] { content, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog();
            }
        }
    }
}

namespace DevExpress.XtraTab
{
    public enum ClosePageButtonShowMode { Default, InAllTabPageHeaders }

    public delegate void TabPageChangedEventHandler(object sender, TabPageChangedEventArgs e);

    public class TabPageChangedEventArgs : EventArgs
    {
        public TabPageChangedEventArgs(XtraTabPage page)
        {
            Page = page;
        }

        public XtraTabPage Page { get; }
    }

    public class XtraTabPage : TabPage
    {
    }

    public class XtraTabPageCollection : IEnumerable
    {
        readonly TabControl tabs;

        internal XtraTabPageCollection(TabControl tabs)
        {
            this.tabs = tabs;
        }

        public int Count => tabs.TabPages.Count;

        public XtraTabPage Add(string text)
        {
            var page = new XtraTabPage { Text = text };
            tabs.TabPages.Add(page);
            return page;
        }

        /// <summary>Removes the page; Mono's TabControl leaves the page it selects next hidden, so that page is shown.</summary>
        public void Remove(XtraTabPage page)
        {
            tabs.TabPages.Remove(page);
            tabs.SelectedTab?.Show();
        }

        public IEnumerator GetEnumerator() => tabs.TabPages.GetEnumerator();
    }

    /// <summary>Tabs with a close button beside them that closes the selected page.</summary>
    public class XtraTabControl : UserControl, ISupportInitialize
    {
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        public XtraTabControl()
        {
            TabPages = new XtraTabPageCollection(tabs);
            var close = new Button { Text = "×", Size = new Size(22, 20), Location = new Point(Width - 22, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            close.Click += (s, e) =>
            {
                if (SelectedTabPage != null)
                    CloseButtonClick?.Invoke(this, new ClosePageButtonEventArgs(SelectedTabPage));
            };
            tabs.SelectedIndexChanged += (s, e) =>
            {
                if (SelectedTabPage != null)
                    SelectedPageChanged?.Invoke(this, new TabPageChangedEventArgs(SelectedTabPage));
            };
            Controls.Add(tabs);
            Controls.Add(close);
            close.BringToFront();
        }

        public XtraTabPageCollection TabPages { get; }
        /// <summary>
        /// Stored but ignored: this stub always shows one close button for the selected page, while
        /// DevExpress uses this mode to place close buttons in the tab headers.
        /// </summary>
        public ClosePageButtonShowMode ClosePageButtonShowMode { get; set; }

        public XtraTabPage SelectedTabPage
        {
            get => tabs.SelectedTab as XtraTabPage;
            set => tabs.SelectedTab = value;
        }

        public event TabPageChangedEventHandler SelectedPageChanged;
        public event EventHandler CloseButtonClick;

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace DevExpress.XtraTab.ViewInfo
{
    public class ClosePageButtonEventArgs : EventArgs
    {
        public ClosePageButtonEventArgs(XtraTabPage page)
        {
            Page = page;
        }

        public XtraTabPage Page { get; }
    }
}

namespace DevExpress.XtraPrinting.Preview
{
    /// <summary>Shows the text of the document source's pages; its buttons run printing system commands through the handlers added to it.</summary>
    public class DocumentViewer : UserControl, IPrintControl
    {
        readonly TextBox pages = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
        object documentSource;

        public DocumentViewer()
        {
            var tools = new ToolStrip();
            tools.Items.Add("Drukuj", null, (s, e) => PrintingSystem?.ExecCommand(PrintingSystemCommand.Print, new object[0]));
            tools.Items.Add("Eksport do RTF", null, (s, e) =>
            {
                using (var dialog = new SaveFileDialog { Filter = "Plik MS Word|*.docx", DefaultExt = "docx" })
                    if (PrintingSystem != null && dialog.ShowDialog() == DialogResult.OK)
                        PrintingSystem.ExecCommand(PrintingSystemCommand.ExportRtf, new object[] { dialog.FileName, true });
            });
            tools.Items.Add("Zamknij", null, (s, e) => PrintingSystem?.ExecCommand(PrintingSystemCommand.ClosePreview, new object[0]));
            Controls.Add(pages);
            Controls.Add(tools);
        }

        public PrintingSystemBase PrintingSystem { get; private set; }

        public object DocumentSource
        {
            get => documentSource;
            set
            {
                if (PrintingSystem != null)
                    PrintingSystem.DocumentChanged -= ShowDocument;
                documentSource = value;
                PrintingSystem = (value as XtraReport)?.PrintingSystem ?? (value as CachedReportSource)?.PrintingSystem;
                if (PrintingSystem != null)
                {
                    PrintingSystem.PrintControl = this;
                    PrintingSystem.DocumentChanged += ShowDocument;
                }
                ShowDocument(this, EventArgs.Empty);
            }
        }

        void ShowDocument(object sender, EventArgs e)
        {
            ReportDocument document = PrintingSystem?.Document;
            // Pages appear as lines of text, whereas DevExpress's DocumentViewer draws the
            // rendered pages.
            pages.Text = document == null ? "" : string.Join(Environment.NewLine, TextDocuments.Lines(document));
        }
    }
}
