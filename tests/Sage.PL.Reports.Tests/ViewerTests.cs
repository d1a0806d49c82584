/*
 * Tests for the report viewer controls. Each test gets a single or tabbed viewer from
 * ReportManager or builds one directly, shows it through the base class's Show, and reads the
 * rendered text back with Shown. The assertions check the employee rows, the DEMO watermark, one
 * tab per employee, the lifetime of the cached document folder, refresh when tabs are switched,
 * tab closing, and RTF export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using DevExpress.XtraTab;
using Sage.PL.Reports.UI;
using Sage.PL.Reports.Example;
using Xunit;

namespace Sage.PL.Reports.Tests
{
    /// <summary>
    /// Parameters come from the base class helpers: Mode1 supplies report objects and Mode0
    /// supplies data file names. Disposing what Show returns ends each using block, including when
    /// an assertion fails.
    /// </summary>
    public class ViewerTests : HostTest
    {
        [Fact]
        public void The_report_viewer_shows_the_employees_rows_under_the_demo_watermark()
        {
            ReportViewer viewer = ReportManager.GetReportViewerControl(Mode1());
            using (Show(viewer))
            {
                string shown = Shown(viewer);
                Assert.Contains("Lista płac", shown);
                Assert.Contains("1, Anna, Kowalska", shown);
                Assert.Contains("2, Jan, Nowak", shown);
                Assert.Contains("DEMO", shown);
            }
        }

        [Fact]
        public void A_report_handed_to_the_viewer_is_shown()
        {
            var viewer = new ReportViewer(ReportKit.LoadSingleReport(Mode1()), new ReportParams());
            using (Show(viewer))
                Assert.Contains("2, Jan, Nowak", Shown(viewer));
        }

        [Fact]
        public void A_cached_viewer_keeps_its_document_in_a_folder_of_its_own_until_it_is_disposed()
        {
            ReportParams parameters = Mode1();
            parameters.IsCachedReportSource = true;
            ReportViewer viewer = ReportManager.GetReportViewerControl(parameters);
            using (Show(viewer))
            {
                Assert.Contains("2, Jan, Nowak", Shown(viewer));
                // While the viewer is shown, the cache folder must already hold at least one file,
                // counting subfolders.
                Assert.NotEmpty(Directory.GetFiles(viewer.DocumentViewer.CachedReportSourceFolder, "*", SearchOption.AllDirectories));
                viewer.Dispose();
                // The folder path is read after Dispose, so the property must still return it;
                // only the folder itself has to be gone.
                Assert.False(Directory.Exists(viewer.DocumentViewer.CachedReportSourceFolder));
            }
        }

        [Theory]
        [InlineData("data files")]
        [InlineData("report objects")]
        [InlineData("view-control parameters")]
        public void The_tabbed_viewer_has_a_tab_per_employee(string input)
        {
            // The "data files" case loads two JSON files through Mode0. The other two cases use
            // Mode1's report objects.
            ReportParams parameters = input == "data files" ? Mode0("pracownik1.json", "pracownik2.json") : Mode1();
            if (input == "view-control parameters")
            {
                // Moves the objects into viewControlParametr and clears ReportObject, so the
                // viewer can only find them there.
                parameters.viewControlParametr = parameters.ReportObject;
                parameters.ReportObject = null;
            }
            TabbedDocViewer viewer = ReportManager.GetReportTabbedViewerControl(parameters);
            using (Show(viewer))
            {
                // Compared as a sequence, so the tab order matters as well as the names.
                Assert.Equal(new[] { "Anna Kowalska", "Jan Nowak" }, viewer.tab_reports.TabPages.Cast<XtraTabPage>().Select(p => p.Text));
                Assert.Contains("Lista płac", Shown(viewer.tab_reports.SelectedTabPage));
            }
        }

        [Fact]
        public void Switching_tabs_refreshes_the_viewer_and_closing_the_last_tab_closes_the_tabbed_viewer()
        {
            TabbedDocViewer viewer = ReportManager.GetReportTabbedViewerControl(Mode1());
            int closed = 0;
            viewer.Close += (s, e) => closed++;
            using (Show(viewer))
            {
                XtraTabPage anna = viewer.tab_reports.SelectedTabPage;
                XtraTabPage jan = viewer.tab_reports.TabPages.Cast<XtraTabPage>().Last();
                viewer.tab_reports.SelectedTabPage = jan;
                // Pumps pending messages so the tab control's selection handling runs before the
                // page is read.
                Application.DoEvents();
                Assert.Contains("2, Jan, Nowak", Shown(jan));
                // Jan's page must not mention Anna, so each tab renders only its own employee.
                Assert.DoesNotContain("Anna", Shown(jan));

                // Changes the data behind Anna's hidden viewer. The new surname can only appear if
                // reselecting the tab rebuilds the document.
                anna.Controls.OfType<ReportViewer>().Single().DocumentViewer.Report.DataSource = new List<Pracownik>() { new Pracownik() { ID = 1, Imie = "Anna", Nazwisko = "Kowalska-Zmieniona" } };
                viewer.tab_reports.SelectedTabPage = anna;
                Application.DoEvents();
                Assert.Contains("Kowalska-Zmieniona", Shown(anna));

                // Exactly one Button lives directly inside the tab control, and it closes the
                // selected tab.
                Button close = viewer.tab_reports.Controls.OfType<Button>().Single();
                close.PerformClick();
                // With one tab left, Close is not raised and a visible page stays selected.
                Assert.Equal(0, closed);
                Assert.True(viewer.tab_reports.SelectedTabPage.Visible);
                close.PerformClick();
                // Closing the last tab raises Close exactly once and leaves no pages.
                Assert.Equal(1, closed);
                Assert.Equal(0, viewer.tab_reports.TabPages.Count);
            }
        }

        [Fact]
        public void InitializeReportParams_adds_a_tab_per_xml_data_file()
        {
            ReportParams parameters = new ReportParams()
            {
                ReportPath = Repx,
                FilesList = new List<string>() { Copy(Path.Combine(Data, "pracownik1.xml")), Copy(Path.Combine(Data, "pracownik2.xml")) },
                TabNames = new[] { "Anna Kowalska", "Jan Nowak" }
            };
            // Never shown, so the test calls Dispose itself at the end.
            var viewer = new TabbedDocViewer();

            viewer.InitializeReportParams(parameters);

            Assert.Equal(new[] { "Anna Kowalska", "Jan Nowak" }, viewer.tab_reports.TabPages.Cast<XtraTabPage>().Select(p => p.Text));
            // One loaded XML string per file is expected to contain a Pracownik element, giving
            // two.
            Assert.Equal(2, viewer.ReportXmls.Count(x => x.Contains("<Pracownik>")));
            viewer.Dispose();
        }

        [Fact]
        public void The_viewers_export_to_rtf_writes_a_word_file_and_its_close_command_closes_it()
        {
            ReportViewer viewer = ReportManager.GetReportViewerControl(Mode1());
            int closed = 0;
            viewer.Close += (s, e) => closed++;
            string word = Path.Combine(Work, "lista.docx");
            using (Show(viewer))
            {
                // Exports straight to the path, with no dialog involved in the test.
                viewer.DocumentViewer.PrintingSystem.ExecCommand(PrintingSystemCommand.ExportRtf, new object[] { word, false });
                // ClosePreview must reach the viewer's Close event; the count is checked after the
                // block.
                viewer.DocumentViewer.PrintingSystem.ExecCommand(PrintingSystemCommand.ClosePreview, new object[0]);
            }

            // Read after the viewer is disposed, so the export must already be complete on disk.
            string text = Text(word);
            Assert.Contains("1, Anna, Kowalska", text);
            Assert.Contains("DEMO", text);
            Assert.Equal(1, closed);
        }
    }
}
