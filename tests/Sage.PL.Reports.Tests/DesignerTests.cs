/*
 * Tests that open the sample layout at Repx through the report compiler, ReportWithDataSource and
 * the WinForms designer, and check the report name, the data source class and the temporary .repx
 * copies. ReportOpeningLocation.Path is a static the tests set before compiling and reset to null
 * in a finally block, so a failed assert cannot leave it set for the next test. The designer test
 * works the real UI: it clicks menu items, uses the field list's context menu and switches tabs. A
 * timer answers the modal Open dialog in the user's place. HostTest supplies the Work folder, the
 * recorded Messages and the All helper that walks controls.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraReports.UserDesigner;
using Sage.PL.Reports.UI;
using Xunit;

namespace Sage.PL.Reports.Tests
{
    public class DesignerTests : HostTest
    {
        [Fact]
        public void CompileReportCode_gives_the_report_its_data_source_class_and_export_formats()
        {
            // Set before the call and cleared in finally; tests run one at a time, so no other
            // test sees the value while it is set.
            ReportOpeningLocation.Path = Repx;
            try
            {
                ReportObjects compiled = new ReportCompiler().CompileReportCode(true, false);

                Assert.Equal("ListaPlac", compiled.Report.Name);
                Assert.Equal("Pracownik", compiled.ReportDataSource.GetType().Name);
                // The filter drops every other property, so the assert requires exactly Imie and
                // Nazwisko, in that order, among the class's properties.
                Assert.Equal(new[] { "Imie", "Nazwisko" }, compiled.ReportDataSource.GetType().GetProperties().Select(p => p.Name).Where(n => n.StartsWith("Imie") || n.StartsWith("Nazwisko")));
                Assert.IsType<PdfMergeServer>(compiled.ExportFormats.Single());
                // Compiling leaves a temporary .repx copy under RepxTemp.Path. Its name is the
                // last entry of RepxTemp.AllTemps.
                Assert.True(File.Exists(RepxTemp.Path + "\\" + RepxTemp.AllTemps.Last() + ".repx"));
            }
            finally
            {
                ReportOpeningLocation.Path = null;
            }
        }

        [Fact]
        public void GetReport_gives_the_report_a_list_of_its_data_source_class()
        {
            XtraReportSymfonia report = new ReportWithDataSource().GetReport(Repx);

            Assert.IsAssignableFrom<IList>(report.DataSource);
            // DataSource is a generic list whose single type argument is the data source class.
            Assert.Equal("Pracownik", report.DataSource.GetType().GetGenericArguments().Single().Name);
            Assert.Equal("Lista płac", report.DisplayName);
        }

        [Fact]
        public void A_layout_with_a_sub_report_and_a_script_helper_with_a_using_block_compiles()
        {
            string layout = Path.Combine(Work, "ListaSkladnikow.repx");
            // Builds a variant layout in Work. The first two replacements add a DetailReportBand
            // field and the code that creates it, using real line breaks. The last one appends to
            // Pracownik a static method with a using block, written with the escape characters
            // \r\n rather than line breaks.
            File.WriteAllText(layout, File.ReadAllText(Repx)
                .Replace("private DevExpress.XtraReports.UI.DetailBand Detail;", "private DevExpress.XtraReports.UI.DetailBand Detail;\n        private DevExpress.XtraReports.UI.DetailReportBand Skladniki;")
                .Replace("this.Detail.Name = \"Detail\";", "DevExpress.XtraReports.UI.DetailBand skladnikiDetail = new DevExpress.XtraReports.UI.DetailBand();\n            this.Skladniki = new DevExpress.XtraReports.UI.DetailReportBand();\n            this.Detail.Name = \"Detail\";")
                .Replace("public decimal Wynagrodzenie { get; set; }", "public decimal Wynagrodzenie { get; set; }\\r\\n    public static string Opis(string plik) { using (var czytnik = new System.IO.StreamReader(plik)) return czytnik.ReadToEnd(); }"));
            ReportOpeningLocation.Path = layout;
            try
            {
                Assert.Equal("Pracownik", new ReportWithDataSource().GetReport(layout).DataSource?.GetType().GetGenericArguments().Single().Name);
                Assert.Equal("Pracownik", new ReportCompiler().CompileReportCode(true, false).ReportDataSource?.GetType().Name);
            }
            finally
            {
                ReportOpeningLocation.Path = null;
            }
            // Messages collects every dialog and message box text, so an empty list means neither
            // call reported a problem.
            Assert.Empty(Messages);
        }

        [Fact]
        public void The_designer_opens_a_report_with_its_fields_refreshes_them_and_deletes_its_temporary_files_on_closing()
        {
            // A PDF export loads System.Memory, whose Span Mono's compiler then warns about while compiling the report.
            ReportKit.LoadSingleReport(Mode1()).ExportToPdf(new MemoryStream());
            var designer = new ReportDesignerForm();
            designer.Show();
            // The field list is the only ListBox inside the FieldList dock panel.
            var fields = All(designer.DesignDockManager[DesignDockPanelType.FieldList]).OfType<ListBox>().Single();

            // The timer has to start before the click, because PerformClick does not return while
            // the modal Open dialog is up; the timer's ticks run inside that dialog's message
            // loop.
            AnswerOpenFileDialog(Repx);
            ((ToolStripMenuItem)designer.MainMenuStrip.Items[0]).DropDownItems[0].PerformClick();

            Assert.Equal("ListaPlac", designer.DesignMdiController.ActiveDesignPanel.Report.Name);
            // A field appears indented by four spaces under its class name.
            Assert.Contains("    Wynagrodzenie", fields.Items.Cast<string>());

            // Replacing the script with a different class lets the refresh below show whether the
            // list is rebuilt from the current script.
            designer.DesignMdiController.ActiveDesignPanel.Report.ScriptsSource = "[DataSourceDefinition(typeof(Osoba))] public class Osoba { public string Pesel { get; set; } }";
            fields.ContextMenuStrip.Show(fields, System.Drawing.Point.Empty);
            fields.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Refresh field list").PerformClick();
            // Closes the menu shown above so it does not stay open for the rest of the test.
            fields.ContextMenuStrip.Close();
            Assert.Equal(new[] { "Osoba", "    Pesel" }, fields.Items.Cast<string>());

            TabControl tabs = All(designer).OfType<TabControl>().First();
            tabs.SelectedIndex = 1;
            // Clearing the list by hand and switching back to the first tab checks that the tab
            // switch rebuilds the list from the script.
            fields.Items.Clear();
            tabs.SelectedIndex = 0;
            Assert.Equal(new[] { "Osoba", "    Pesel" }, fields.Items.Cast<string>());

            string[] temporary = RepxTemp.AllTemps.Select(t => RepxTemp.Path + "\\" + t + ".repx").ToArray();
            // At least two temporary copies must exist, and every one must be on disk, before
            // closing.
            Assert.True(temporary.Length >= 2 && temporary.All(File.Exists));
            designer.Close();
            // Closing the designer must delete every temporary file and empty the list of
            // temporaries.
            Assert.DoesNotContain(temporary, File.Exists);
            Assert.Empty(RepxTemp.AllTemps);
        }

        /// <summary>Answers the next file dialog in the user's place: types the path and presses Open.</summary>
        static void AnswerOpenFileDialog(string path)
        {
            var timer = new Timer() { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // Polls every 200 ms until a form titled "Open" exists; until then each tick does
                // nothing.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Open");
                if (dialog == null)
                    return;
                // Disposing on the first hit means the timer answers only one dialog.
                timer.Dispose();
                // The editable combo box (DropDown style) is the dialog's file-name box.
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                All(dialog).OfType<Button>().First(b => b.Text == "Open").PerformClick();
            };
            timer.Start();
        }
    }
}
