/*
 * Tests of exporting, printing, merging and PDF signing through ReportManager and ReportKit. They
 * use HostTest's sample data: Mode1 keeps the employee list in memory, and Mode0 uses copies of
 * per-employee JSON files that the library deletes. Each output file is read back as text with
 * Text or Pdf to check for employee rows and the DEMO watermark, and Messages shows which dialogs
 * came up. The Trusted helper installs the test certificate in the user's store and in Mono's
 * trust folder, and returns a Cleanup that undoes both when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using Sage.PL.Reports.Properties;
using Sage.PL.Reports.Example;
using Xunit;
using static Sage.PL.Reports.ReportManager;

namespace Sage.PL.Reports.Tests
{
    public class ExportTests : HostTest
    {
        [Fact]
        public void Initialize_prepares_the_report_engine()
        {
            ReportManager.Initialize();
        }

        /// <summary>
        /// The cached report source is tried only with PDF; DOCX and XLSX run uncached.
        /// </summary>
        [Theory]
        [InlineData(EnumRepxActions.EXPORTPDF, "pdf", false)]
        [InlineData(EnumRepxActions.EXPORTPDF, "pdf", true)]
        [InlineData(EnumRepxActions.EXPORTDOCX, "docx", false)]
        [InlineData(EnumRepxActions.EXPORTXLSX, "xlsx", false)]
        public void ReportHiddenActions_exports_every_employee_under_the_demo_watermark(EnumRepxActions action, string extension, bool cached)
        {
            ReportParams parameters = Mode1();
            parameters.Nazwa_pliku_wynikowego = Path.Combine(Work, "lista." + extension);
            parameters.IsCachedReportSource = cached;

            // ReportHiddenActions returns true when the export succeeded.
            Assert.True(ReportManager.ReportHiddenActions(parameters, action));

            string text = Text(parameters.Nazwa_pliku_wynikowego);
            // Each employee becomes a comma-separated row: ID, first name, surname, then the role
            // text.
            Assert.Contains("1, Anna, Kowalska, Księgowa", text);
            Assert.Contains("2, Jan, Nowak, Magazynier", text);
            Assert.Contains("DEMO", text);
            Assert.Empty(Messages);
        }

        [Fact]
        public void A_single_report_without_employee_ids_is_opened_after_its_docx_export()
        {
            ReportParams parameters = Mode1();
            // Null EmployeeIDs make the library open the exported file afterwards, which is where
            // the expected message comes from.
            parameters.EmployeeIDs = null;
            parameters.Nazwa_pliku_wynikowego = Path.Combine(Work, "lista.docx");

            ReportManager.ReportHiddenActions(parameters, EnumRepxActions.EXPORTDOCX);

            // Windows opens the file; Mono refuses Process.Start on a document (see README).
            Assert.Equal(new[] { "Access denied" }, Messages);
        }

        [Fact]
        public void ExportFile_writes_the_file_that_its_name_asks_for()
        {
            XtraReportSymfonia report = ReportKit.LoadSingleReport(Mode1());
            string pdf = Path.Combine(Work, "lista.pdf"), html = Path.Combine(Work, "lista.html");

            // One overload picks the format from the file name's extension; the other takes an
            // explicit export command.
            ReportKit.ExportFile(report, pdf, ActionAfterExport.None);
            ReportKit.ExportFile(report, PrintingSystemCommand.ExportHtm, html);

            Assert.Contains("2, Jan, Nowak", Text(pdf));
            Assert.Contains("2, Jan, Nowak", File.ReadAllText(html));
        }

        [Fact]
        public void A_licensed_report_has_no_watermark_and_the_cache_folder_is_removed()
        {
            ReportParams parameters = Mode1();
            parameters.IsLicensed = true;
            parameters.IsCachedReportSource = true;
            parameters.Nazwa_pliku_wynikowego = Path.Combine(Work, "lista.pdf");
            // Counts the *cache* folders in the temp directory beforehand, so the check below
            // shows the cached export left no cache folder behind.
            int caches = Directory.GetDirectories(Path.GetTempPath(), "*cache*").Length;

            ReportManager.ReportHiddenActions(parameters, EnumRepxActions.EXPORTPDF);

            Assert.Contains("Anna, Kowalska", Text(parameters.Nazwa_pliku_wynikowego));
            Assert.DoesNotContain("DEMO", Text(parameters.Nazwa_pliku_wynikowego));
            Assert.Equal(caches, Directory.GetDirectories(Path.GetTempPath(), "*cache*").Length);
        }

        [Fact]
        public void An_export_error_is_shown_and_the_data_files_are_still_deleted()
        {
            ReportParams parameters = Mode0("pracownik1.json");
            // The layout does not exist, so the export fails. The test then checks that exactly
            // one message was shown and the copied data file is gone.
            parameters.ReportPath = Path.Combine(Work, "brak.repx");
            parameters.Nazwa_pliku_wynikowego = Path.Combine(Work, "lista.pdf");

            ReportManager.ReportHiddenActions(parameters, EnumRepxActions.EXPORTPDF);

            Assert.Single(Messages);
            Assert.False(File.Exists(parameters.FilesList[0]));
        }

        [Fact]
        public void ExportSingleReportToRTF_writes_the_report_to_an_rtf_file()
        {
            ReportParams parameters = Mode1();
            parameters.Nazwa_pliku_wynikowego = Path.Combine(Work, "lista.rtf");

            Assert.True(ReportManager.ExportSingleReportToRTF(parameters));

            string rtf = File.ReadAllText(parameters.Nazwa_pliku_wynikowego);
            Assert.StartsWith(@"{\rtf1", rtf);
            Assert.Contains("2, Jan, Nowak, Magazynier", rtf);
            Assert.Contains("DEMO", rtf);
        }

        [Fact]
        public void PrintReport_returns_the_print_dialogs_answer_and_deletes_the_data_files()
        {
            ReportParams accepted = Mode0("pracownik1.json");
            // Reply becomes the answer of the print dialog shown through XtraDialog, and
            // PrintReport returns true for OK and false for Cancel.
            Reply = (content, caption) => DialogResult.OK;
            Assert.True(ReportManager.PrintReport(accepted));

            ReportParams cancelled = Mode0("pracownik2.json");
            Reply = (content, caption) => DialogResult.Cancel;
            Assert.False(ReportManager.PrintReport(cancelled));

            // Both calls show the print prompt once, so two messages start with the page-count
            // text.
            Assert.Equal(2, Messages.Count(m => m.StartsWith("Drukować dokument (1 str.)")));
            Assert.False(File.Exists(accepted.FilesList[0]) || File.Exists(cancelled.FilesList[0]));
        }

        [Theory]
        [InlineData(PrintingSystemCommand.ExportPdf, "pdf")]
        [InlineData(PrintingSystemCommand.ExportDocx, "docx")]
        public void Merge_servers_join_the_employees_exports_into_one_file(PrintingSystemCommand command, string extension)
        {
            // The cast is needed so the conditional has one type, IFileMergeServer.
            IFileMergeServer merger = command == PrintingSystemCommand.ExportPdf ? (IFileMergeServer)new PdfMergeServer() : new DocxMergeServer();
            ReportParams all = Mode1();
            foreach (Pracownik employee in (List<Pracownik>)all.ReportObject)
            {
                using (var stream = new MemoryStream())
                {
                    // Each export holds one employee. The stream is disposed right after
                    // AppendDocument, so the test expects the merger to have read it by then.
                    ReportKit.ExportFile(ReportKit.LoadSingleReport(new ReportParams(all, false) { ReportObject = new List<Pracownik>() { employee } }), command, stream);
                    merger.AppendDocument(stream, employee.Nazwisko);
                }
            }
            string merged = Path.Combine(Work, "razem." + extension);

            merger.SaveDocument(merged);

            string text = Text(merged);
            // IndexOf returns -1 when text is missing, so this comparison alone would pass with
            // Anna absent (-1 < any found index). The next assert closes that gap.
            Assert.True(text.IndexOf("Anna, Kowalska") < text.IndexOf("Jan, Nowak"));
            Assert.True(text.IndexOf("Anna, Kowalska") >= 0);
        }

        [Fact]
        public void GetDigitalSignatureConfiguration_takes_the_configuration_of_this_server_and_database_once()
        {
            // Two entries: "inny" is unsigned, and "serwer" is signed with a serial number and
            // subject.
            Settings.Default.DigitalSignatureConfiguration = "[{\"ServerName\":\"inny\",\"DBName\":\"Kadry\",\"Signed\":false},"
                + "{\"ServerName\":\"serwer\",\"DBName\":\"Kadry\",\"Signed\":true,\"PersonalFilesSigned\":true,\"SerialNumber\":\"01AB\",\"Subject\":\"CN=Kadry\"}]";
            try
            {
                ReportKit.GetDigitalSignatureConfiguration("serwer", "Kadry");
                Assert.True(LoadedDigitalSignatureConfiguration.Signed && LoadedDigitalSignatureConfiguration.PersonalFilesSigned);
                Assert.Equal("01AB", LoadedDigitalSignatureConfiguration.SerialNumber);

                // Still "serwer": the configuration is kept after the first load and not re-read
                // for another server until a reload is requested.
                ReportKit.GetDigitalSignatureConfiguration("inny", "Kadry");
                Assert.Equal("serwer", LoadedDigitalSignatureConfiguration.ServerName);

                ReloadSettings.ReloadDigitalSignatureConfiguration = true;
                // With the reload flag set, a server that has no entry gives an unsigned
                // configuration.
                ReportKit.GetDigitalSignatureConfiguration("nieznany", "Kadry");
                Assert.False(LoadedDigitalSignatureConfiguration.Signed);
            }
            finally
            {
                // Settings.Default is shared, so the configuration is cleared for the tests that
                // follow.
                Settings.Default.DigitalSignatureConfiguration = "";
            }
        }

        [Fact]
        public void The_signature_certificate_is_found_by_serial_number_in_the_users_store()
        {
            // PersistKeySet keeps the private key when the certificate is added to the store, and
            // signing needs that key.
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "podpis.pfx"), "test", X509KeyStorageFlags.PersistKeySet);
            using (Trusted(certificate))
            {
                Assert.Equal(certificate.Thumbprint, ReportKit.GetDigitalSignature(certificate.SerialNumber).Certificate.Thumbprint);
                XtraReportSymfonia report = ReportKit.LoadSingleReport(Mode1());
                ReportKit.AddDigitalSignatureToPdfReport(ref report, certificate.SerialNumber);
                Assert.Equal(certificate.Thumbprint, report.ExportOptions.Pdf.SignatureOptions.Certificate.Thumbprint);

                // An unknown serial number throws a plain Exception carrying the resource message;
                // adding a signature with it throws as well.
                Exception unknown = Assert.Throws<Exception>(() => ReportKit.GetDigitalSignature("00DEADBEEF"));
                Assert.Equal(Resources.PdfDigitalSignatureError, unknown.Message);
                Assert.Throws<Exception>(() => ReportKit.AddDigitalSignatureToPdfReport(ref report, "00DEADBEEF"));
            }
        }

        /// <summary>
        /// Adds the certificate to the current user's store, and trusts it: Mono checks a valid certificate
        /// against the machine's trusted roots in /usr/share/.mono/new-certs/Trust (named by OpenSSL's subject hash).
        /// </summary>
        static IDisposable Trusted(X509Certificate2 certificate)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            // PEM form: Base64 with line breaks between the BEGIN and END certificate markers.
            string pem = "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n";
            string pemFile = Path.GetTempFileName();
            File.WriteAllText(pemFile, pem);
            // openssl prints the subject hash. Mono names its trusted-root files by that hash plus
            // ".0".
            var openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", "x509 -noout -subject_hash -in " + pemFile) { RedirectStandardOutput = true, UseShellExecute = false });
            string trusted = "/usr/share/.mono/new-certs/Trust/" + openssl.StandardOutput.ReadToEnd().Trim() + ".0";
            openssl.WaitForExit();
            // Writes the trust file only when none exists, and records that, so cleanup deletes
            // only a file this helper wrote.
            bool added = !File.Exists(trusted);
            if (added)
                File.WriteAllText(trusted, pem);
            // The cleanup removes the certificate from the store, closes the store, deletes the
            // PEM file and, when this helper wrote it, the trust file.
            return new Cleanup(() =>
            {
                store.Remove(certificate);
                store.Close();
                File.Delete(pemFile);
                if (added)
                    File.Delete(trusted);
            });
        }

        /// <summary>
        /// Turns an action into IDisposable so a using block runs it; each Dispose call runs the
        /// action again.
        /// </summary>
        class Cleanup : IDisposable
        {
            readonly Action action;
            public Cleanup(Action action) { this.action = action; }
            public void Dispose() => action();
        }
    }
}
