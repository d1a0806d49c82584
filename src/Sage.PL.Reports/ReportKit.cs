/*
 * Loads DevExpress reports from parameters, applies PDF signing and password options, exports
 * reports to files or streams, and distributes one PDF per employee. Distribution is either an
 * upload (personal files or HSYS) or mail over SMTP, Microsoft Graph or a local mail client. Each
 * distribution loop gets its report from LoadSingleReport, clears PDF security, re-applies the
 * configured signature (and, for mail, the password), exports to a temporary path and hands the
 * file to a sender. Static fields carry state through a mailing run: BreakSendingEmails stops the
 * loop, EmailsToSendCounter tells senders whether items remain, and FilesToDelete collects temp
 * files for the finally block. Flags in ReloadSettings make configuration load once until they are
 * set again.
 */
using DevExpress.Pdf;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DevExpress.XtraPrinting.Caching;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Sage.PL.Reports.Properties;
using Sage.PL.Reports.UI;

namespace Sage.PL.Reports
{
    /// <summary>
    /// All members are static, so the abort flag, counter and delete list below are shared by every
    /// caller in the process.
    /// </summary>
    public class ReportKit
    {
        /// <summary>
        /// Abort flag for the mailing loops in SendSecuredPdfs, checked at the top of each
        /// iteration. The missing-address prompt, a cancelled password prompt and the SMTP and
        /// Graph senders set it, and so does the mail-client check before it throws. Each run
        /// resets it after that check. When it is true at the end of a run, the final success
        /// message is not shown.
        /// </summary>
        public static bool BreakSendingEmails = false;

        /// <summary>
        /// Viewer handed to each EmailHelper when mail goes through the local client;
        /// SendSecuredPdfs creates it per run and sets it back to null in its finally block.
        /// </summary>
        private static DocViewer DocView;

        /// <summary>
        /// Number of items still to process after the current one. SendSecuredPdfs sets it to the
        /// item count and decrements it before handling an item, so with three items it reads 2,
        /// then 1, then 0. Zero means the current item is the last, and prompts then skip asking
        /// whether to abort the rest.
        /// </summary>
        public static int EmailsToSendCounter = 0;

        /// <summary>
        /// Temporary export files collected during a mailing run. CheckAndDeleteFromList removes
        /// them in the run's finally block, after all mail, including local-client messages, has
        /// been handed off.
        /// </summary>
        public static List<string> FilesToDelete = new List<string>();

        /// <summary>
        /// Finds a certificate by serial number in the current user's personal store and wraps the
        /// first match in a PdfSignature with contact, location and reason from application
        /// settings. Every failure surfaces as one Exception carrying the resource message, whether
        /// the store cannot be opened, nothing matches or construction throws. Callers therefore
        /// cannot tell these causes apart.
        /// </summary>
        public static PdfSignature GetDigitalSignature(string serialNumber)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open throw instead of creating a missing store; the catch
                // below turns that into the signature error.
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection col = store.Certificates;
                col.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                // The last argument, true, limits matches to certificates that pass validation, so
                // an expired or untrusted certificate with the right serial number counts as not
                // found.
                X509Certificate2Collection toFind = col.Find(X509FindType.FindBySerialNumber, serialNumber, true);

                // This throw is caught at once by the catch below and replaced with an identical
                // message, so both paths look the same to the caller.
                if (toFind.Count == 0)
                {
                    throw new Exception(Resources.PdfDigitalSignatureError);
                }

                // If several valid certificates share the serial number, the first one in the
                // collection's order is used.
                PdfSignature digitalSignature = new PdfSignature(toFind[0])
                {
                    ContactInfo = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureContact,
                    Location = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureLocation,
                    Reason = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureReason
                };

                return digitalSignature;
            }
            catch (Exception)
            {
                throw new Exception(Resources.PdfDigitalSignatureError);
            }
        }

        /// <summary>
        /// Uses the same certificate lookup as GetDigitalSignature but returns nothing. It stores
        /// the certificate and its contact, location and reason in the cached source's PDF export
        /// options, so the next PDF export from this printing system is signed. Nothing is exported
        /// here.
        /// </summary>
        public static void AddDigitalSignatureToPdfCachedReportSource(CachedReportSource report, string serialNumber)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection col = store.Certificates;
                col.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                X509Certificate2Collection toFind = col.Find(X509FindType.FindBySerialNumber, serialNumber, true);

                if (toFind.Count == 0)
                {
                    throw new Exception(Resources.PdfDigitalSignatureError);
                }

                X509Certificate2 certificate = toFind[0];

                report.PrintingSystem.ExportOptions.Pdf.SignatureOptions.ContactInfo = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureContact;
                report.PrintingSystem.ExportOptions.Pdf.SignatureOptions.Location = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureLocation;
                report.PrintingSystem.ExportOptions.Pdf.SignatureOptions.Reason = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureReason;
                report.PrintingSystem.ExportOptions.Pdf.SignatureOptions.Certificate = certificate;

            }
            catch (Exception)
            {
                throw new Exception(Resources.PdfDigitalSignatureError);
            }
        }

        /// <summary>
        /// Report counterpart of the cached-source version: writes the certificate and settings
        /// into report.ExportOptions.Pdf.SignatureOptions. SendReportTo and the mailing loops call
        /// it after clearing the certificate, so it must run before ExportFile for the PDF to carry
        /// the signature.
        /// </summary>
        public static void AddDigitalSignatureToPdfReport(ref XtraReportSymfonia report, string serialNumber)
        {
            try
            {
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                X509Certificate2Collection col = store.Certificates;
                col.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
                X509Certificate2Collection toFind = col.Find(X509FindType.FindBySerialNumber, serialNumber, true);

                if (toFind.Count == 0)
                {
                    throw new Exception(Resources.PdfDigitalSignatureError);
                }

                X509Certificate2 certificate = toFind[0];

                report.ExportOptions.Pdf.SignatureOptions.ContactInfo = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureContact;
                report.ExportOptions.Pdf.SignatureOptions.Location = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureLocation;
                report.ExportOptions.Pdf.SignatureOptions.Reason = Sage.PL.Reports.Properties.Settings.Default.PdfDigitalSignatureReason;
                report.ExportOptions.Pdf.SignatureOptions.Certificate = certificate;
            }
            catch (Exception)
            {
                throw new Exception(Resources.PdfDigitalSignatureError);
            }
        }

        /// <summary>
        /// Encrypts the next PDF export with the employee's password from
        /// parameters.MailEmployeeParameters, which must be non-null. Readers may copy content and
        /// print at high resolution but may not change the document. SendSecuredPdfs calls this
        /// only after making sure the password is not empty.
        /// </summary>
        public static void AddPasswordToPdfReport(ref XtraReportSymfonia report, ReportParams parameters)
        {
            report.ExportOptions.Pdf.PasswordSecurityOptions.PermissionsOptions.EnableCopying = true;
            report.ExportOptions.Pdf.PasswordSecurityOptions.PermissionsOptions.ChangingPermissions = ChangingPermissions.None;
            report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = parameters.MailEmployeeParameters.Password;
            report.ExportOptions.Pdf.PasswordSecurityOptions.PermissionsOptions.PrintingPermissions = PrintingPermissions.HighResolution;
        }

        /// <summary>
        /// Deletes the file if it exists. A file held open elsewhere, or a path without delete
        /// rights, still throws, and callers decide whether to swallow that.
        /// </summary>
        public static void CheckAndDelete(string fileName)
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }

        /// <summary>
        /// Tries to remove every collected temp file; a failure on one file is swallowed so the
        /// rest are still tried. The list is then replaced, so files that could not be deleted are
        /// not retried later.
        /// </summary>
        public static void CheckAndDeleteFromList()
        {
            foreach (string file in FilesToDelete)
            {
                try
                {
                    CheckAndDelete(file);
                }
                catch (Exception)
                { }
            }

            FilesToDelete = new List<string>();
        }

        /// <summary>
        /// Asks the user for a target path, then exports there and opens the result. A cancelled
        /// dialog or a null report does nothing. The preview's save mode, default directory and
        /// default file name are captured first and restored after the export, so later preview
        /// saves keep their former defaults.
        /// </summary>
        public static void ExportFile(XtraReportSymfonia report, PrintingSystemCommand exportCommand, SaveFileDialog dialog)
        {
            if (report != null && dialog.ShowDialog() == DialogResult.OK)
            {
                SaveMode prevSaveMode = report.PrintingSystem.ExportOptions.PrintPreview.SaveMode;
                string prevDir = report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory;
                string prevFileName = report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName;

                SetExportParameters(report);
                // Directory and name without extension come from the dialog path, and
                // UsingDefaultPath makes the printing system use them without asking.
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory = Path.GetDirectoryName(dialog.FileName);
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = Path.GetFileNameWithoutExtension(dialog.FileName);
                report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;
                report.PrintingSystem.ExportOptions.PrintPreview.ActionAfterExport = ActionAfterExport.Open;

                // Without an explicit command the dialog's filter index picks one: 1 RTF, 2 PDF, 3
                // XLSX, 4 HTML; any other index leaves None.
                if (exportCommand == PrintingSystemCommand.None)
                {
                    //To actual settings
                    if (dialog.FilterIndex == 1)
                    {
                        exportCommand = PrintingSystemCommand.ExportRtf;
                    }
                    else if (dialog.FilterIndex == 2)
                    {
                        exportCommand = PrintingSystemCommand.ExportPdf;
                    }
                    else if (dialog.FilterIndex == 3)
                    {
                        exportCommand = PrintingSystemCommand.ExportXlsx;
                    }
                    else if (dialog.FilterIndex == 4)
                    {
                        exportCommand = PrintingSystemCommand.ExportHtm;
                    }
                }

                // The filename overload decides the written format from the extension of the
                // chosen path.
                ExportFile(report, exportCommand, dialog.FileName);

                //To prev settings
                report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = prevSaveMode;
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory = prevDir;
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = prevFileName;
            }
        }

        /// <summary>
        /// Exports to a known path without a dialog, capturing and restoring the preview defaults
        /// as the dialog overload does. The action defaults to opening the file; it is stored in
        /// the options and also passed on. The format again comes from the file extension.
        /// </summary>
        public static void ExportFile(XtraReportSymfonia report, string fileName, ActionAfterExport action = ActionAfterExport.Open)
        {
            if (report != null)
            {
                SaveMode prevSaveMode = report.PrintingSystem.ExportOptions.PrintPreview.SaveMode;
                string prevDir = report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory;
                string prevFileName = report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName;

                SetExportParameters(report);
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory = Path.GetDirectoryName(fileName);
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = Path.GetFileNameWithoutExtension(fileName);
                report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;
                report.PrintingSystem.ExportOptions.PrintPreview.ActionAfterExport = action;

                ExportFile(report, PrintingSystemCommand.None, fileName, action);

                //To prev settings
                report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = prevSaveMode;
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory = prevDir;
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = prevFileName;
            }
        }

        /// <summary>
        /// Writes a cached report into a stream the caller owns, in the format named by the
        /// command. The stream is rewound before and after writing, so the caller can read the
        /// result from the start. A null source or stream does nothing, and an unlisted command
        /// writes nothing but still rewinds.
        /// </summary>
        public static void ExportFile(CachedReportSource cachedReport, PrintingSystemCommand exportCommand, Stream stream)
        {
            if (cachedReport != null && stream != null)
            {
                stream.Seek(0, SeekOrigin.Begin);

                SetExportParameters(cachedReport);

                switch (exportCommand)
                {
                    case PrintingSystemCommand.ExportPdf:
                        cachedReport.PrintingSystem.ExportToPdf(stream);
                        break;
                    case PrintingSystemCommand.ExportXlsx:
                        cachedReport.PrintingSystem.ExportToXlsx(stream);
                        break;
                    case PrintingSystemCommand.ExportRtf:
                        cachedReport.PrintingSystem.ExportToRtf(stream);
                        break;
                    case PrintingSystemCommand.ExportHtm:
                        cachedReport.PrintingSystem.ExportToHtml(stream);
                        break;
                    case PrintingSystemCommand.ExportDocx:
                        // DOCX first tries table layout with floating pictures. If that export
                        // throws, the position is reset to 0 and the default DOCX options are
                        // used, so the caller still gets a document.
                        try
                        {
                            cachedReport.PrintingSystem.ExportToDocx(stream, new DevExpress.XtraPrinting.DocxExportOptions { TableLayout = true, AllowFloatingPictures = true });
                        }
                        catch
                        {
                            stream.Position = 0;
                            cachedReport.PrintingSystem.ExportToDocx(stream);
                        }
                        break;
                    default:
                        break;
                }

                stream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Same as the cached-source overload but exports through the report object itself; the
        /// format switch, DOCX fallback and rewinding behave the same way.
        /// </summary>
        public static void ExportFile(XtraReportSymfonia report, PrintingSystemCommand exportCommand, Stream stream)
        {
            if (report != null && stream != null)
            {
                stream.Seek(0, SeekOrigin.Begin);

                SetExportParameters(report);

                switch (exportCommand)
                {
                    case PrintingSystemCommand.ExportPdf:
                        report.ExportToPdf(stream);
                        break;
                    case PrintingSystemCommand.ExportXlsx:
                        report.ExportToXlsx(stream);
                        break;
                    case PrintingSystemCommand.ExportRtf:
                        report.ExportToRtf(stream);
                        break;
                    case PrintingSystemCommand.ExportHtm:
                        report.ExportToHtml(stream);
                        break;
                    case PrintingSystemCommand.ExportDocx:
                        try
                        {
                            report.ExportToDocx(stream, new DevExpress.XtraPrinting.DocxExportOptions { TableLayout = true, AllowFloatingPictures = true });
                        }
                        catch
                        {
                            stream.Position = 0;
                            report.ExportToDocx(stream);
                        }
                        break;
                    default:
                        break;
                }

                stream.Seek(0, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Writes the report to fileName in the format chosen by its extension, compared after
        /// ToLower, so .PDF and .pdf behave alike. It handles .rtf, .docx, .pdf, .xlsx, .html and
        /// .htm; any other extension writes nothing and raises no error. A null report is ignored.
        /// </summary>
        public static void ExportFile(XtraReportSymfonia report, PrintingSystemCommand exportCommand, string fileName, ActionAfterExport action = ActionAfterExport.AskUser)
        {
            if (report != null)
            {
                string fileExt = Path.GetExtension(fileName);

                if (fileExt.ToLower() == ".rtf")
                {
                    DevExpress.XtraPrinting.RtfExportOptions options = new DevExpress.XtraPrinting.RtfExportOptions();
                    // SingleFile mode puts the whole report into one continuous RTF document
                    // rather than exporting it page by page.
                    options.ExportMode = DevExpress.XtraPrinting.RtfExportMode.SingleFile;
                    report.ExportToRtf(fileName, options);
                }
                else if (fileExt.ToLower() == ".docx")
                {
                    // DOCX goes through RTF: the report is exported as RTF into memory, loaded
                    // into a rich-edit document server, and saved from there as OpenXml to the
                    // target path.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        DevExpress.XtraRichEdit.RichEditDocumentServer rtfSrv = new DevExpress.XtraRichEdit.RichEditDocumentServer();

                        DevExpress.XtraPrinting.RtfExportOptions options = new DevExpress.XtraPrinting.RtfExportOptions();
                        options.ExportMode = DevExpress.XtraPrinting.RtfExportMode.SingleFile;
                        report.ExportToRtf(ms, options);
                        rtfSrv.SaveDocument(ms, DevExpress.XtraRichEdit.DocumentFormat.Rtf);

                        // The stream position is at the end after writing, so it is rewound before
                        // loading; loading from the end would find no content.
                        ms.Position = 0;
                        rtfSrv.LoadDocument(ms, DevExpress.XtraRichEdit.DocumentFormat.Rtf);

                        // OpenXml is the rich-edit format identifier for .docx output.
                        rtfSrv.SaveDocument(fileName, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);
                    }
                }
                else if (fileExt.ToLower() == ".pdf")
                {
                    report.ExportToPdf(fileName);
                }
                else if (fileExt.ToLower() == ".xlsx")
                {
                    report.ExportToXlsx(fileName);
                }
                else if (fileExt.ToLower() == ".html" || fileExt.ToLower() == ".htm")
                {
                    report.ExportToHtml(fileName);
                }
            }
        }

        /// <summary>
        /// Resolves where a report should be saved, trying three places in order. First comes the
        /// explicit path in Nazwa_pliku_wynikowego, if it is longer than two characters and its
        /// directory exists. Next comes ExportPath joined with a generated name plus the given
        /// extension, if that directory exists. Otherwise a save dialog opens at ExportPath. A
        /// cancelled dialog returns an empty string, so callers must check for it.
        /// </summary>
        public static string FilePathFromDialog(XtraReportSymfonia report, ReportParams parameters, string fileExtension, string fileFilter)
        {
            bool prepareByDefaultDir = false;

            if (parameters.Nazwa_pliku_wynikowego != null && parameters.Nazwa_pliku_wynikowego.Length > 2)
            {
                try
                {
                    // An invalid path makes FileInfo throw; the empty catch turns that into a
                    // fall-through to the default-directory rule. The explicit path is returned
                    // unchanged, and its extension is not checked.
                    FileInfo fi = new FileInfo(parameters.Nazwa_pliku_wynikowego);
                    if (System.IO.Directory.Exists(fi.Directory.FullName))
                    {
                        return parameters.Nazwa_pliku_wynikowego;
                    }
                }
                catch { }
            }

            {
                if (!prepareByDefaultDir)
                {
                    string defaultDir = parameters.ExportPath;
                    // addEmployeeName is false, so the middle slot of the generated name is empty.
                    // A report named Summary becomes "Summary", two spaces, the timestamp, then
                    // "." and the extension.
                    string defaultFileName = GenerateDefaultFileName(report, parameters, false) + "." + fileExtension;
                    string directory = Path.Combine(defaultDir, defaultFileName);
                    // With an existing ExportPath the generated path is returned without a dialog;
                    // the file itself need not exist yet.
                    if (System.IO.Directory.Exists(defaultDir))
                    {
                        return directory;
                    }

                    // The dialog proposes a newly generated name without extension, and the given
                    // filter supplies the file types offered.
                    SaveFileDialog dialog = new SaveFileDialog() { InitialDirectory = parameters.ExportPath, Filter = fileFilter, FileName = GenerateDefaultFileName(report, parameters, false) };
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        return dialog.FileName;
                    }

                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Builds "&lt;report&gt; &lt;employee&gt; &lt;timestamp&gt;" and trims outer spaces. The
        /// report part is DisplayName, or Name when DisplayName is empty. The employee part is
        /// EmployeeName; if that is empty and TabNames holds exactly one entry, that entry is used,
        /// and otherwise the part is empty. It is also empty when addEmployeeName is false. A null
        /// report or null param yields an empty string.
        /// </summary>
        public static string GenerateDefaultFileName(XtraReportSymfonia report, ReportParams param = null, bool addEmployeeName = true)
        {
            if (report != null)
            {
                if (param == null)
                {
                    return String.Empty;
                }

                string fileRaportName = String.IsNullOrEmpty(report.DisplayName) ? report.Name : report.DisplayName;
                string fileEmployeeName = param != null && !string.IsNullOrEmpty(param.EmployeeName) ? param.EmployeeName : ((param.TabNames != null && param.TabNames.Length == 1) ? param.TabNames[param.TabNames.Length - 1] : String.Empty);

                // The timestamp keeps five digits of the fraction of a second. A time of
                // 10:15:30.1234567 ends "_10153012345", so names made within the same second still
                // differ.
                return String.Format("{0} {1} {2}", fileRaportName, addEmployeeName ? fileEmployeeName : String.Empty, DateTime.Now.ToString("yyyyMMdd_HHmmssfffff")).Trim();
            }
            else
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Refreshes the static LoadedDigitalSignatureConfiguration only when ReloadSettings asks
        /// for it. It copies server, database, both signing switches, serial number and subject
        /// from the stored settings for the given server and database. The flag is then cleared, so
        /// later calls return at once and keep the loaded values whatever arguments they pass. If
        /// Get throws, the flag stays set and the next call tries again.
        /// </summary>
        public static void GetDigitalSignatureConfiguration(string serverName, string dbName)
        {
            if (ReloadSettings.ReloadDigitalSignatureConfiguration)
            {
                ReportParams parameters = new ReportParams
                {
                    DigitalSignatureSettings = new DigitalSignatureSettings()
                };

                DigitalSignatureConfiguration settings = parameters.DigitalSignatureSettings.Get(serverName, dbName);

                LoadedDigitalSignatureConfiguration.ServerName = settings.ServerName;
                LoadedDigitalSignatureConfiguration.DBName = settings.DBName;
                LoadedDigitalSignatureConfiguration.Signed = settings.Signed;
                LoadedDigitalSignatureConfiguration.PersonalFilesSigned = settings.PersonalFilesSigned;
                LoadedDigitalSignatureConfiguration.SerialNumber = settings.SerialNumber;
                LoadedDigitalSignatureConfiguration.Subject = settings.Subject;

                ReloadSettings.ReloadDigitalSignatureConfiguration = false;
            }
        }

        /// <summary>
        /// Loads mail security parameters into the given ReportParams only while the reload flag is
        /// set. Later calls leave parameters.MailSecureParameters untouched, so a fresh
        /// ReportParams passed after the first load gets nothing assigned here.
        /// </summary>
        public static void GetMailSecureParameters(ReportParams parameters)
        {
            if (ReloadSettings.ReloadMailSecureParameters)
            {
                parameters.MailSecureParameters = parameters.GetMailSecureParametersRP();
                ReloadSettings.ReloadMailSecureParameters = false;
            }
        }
        /// <summary>
        /// Same reload-once gate without a caller object: the loader runs on a new ReportParams and
        /// the flag is cleared. A later call that passes a ReportParams will not load again until
        /// the flag is set once more.
        /// </summary>
        public static void GetMailSecureParameters()
        {
            if (ReloadSettings.ReloadMailSecureParameters)
            {
                ReportParams parameters = new ReportParams();
                parameters.GetMailSecureParametersRP();
                ReloadSettings.ReloadMailSecureParameters = false;
            }
        }

        /// <summary>
        /// Builds a report ready for export, using the in-memory XtraReport if set and otherwise
        /// the layout file at ReportPath. Returns null when neither is available. At most one data
        /// binding is applied, checked in this order: file list, object list, view parameter.
        /// </summary>
        public static XtraReportSymfonia LoadSingleReport(ReportParams parameters)
        {
            XtraReportSymfonia report;

            if (File.Exists(parameters.ReportPath) || parameters.XtraReport != null)
            {
                try
                {
                    // A supplied XtraReport is used as is, so the binding and watermark below
                    // change the caller's own object; a layout read from disk is wrapped in a new
                    // instance.
                    report = parameters.XtraReport != null ? parameters.XtraReport : new XtraReportSymfonia(XtraReportSymfonia.FromFile(parameters.ReportPath, true));

                    // File-list binding: FooterText is appended to the caller's FilesList itself
                    // before that list goes into Tag, so each call adds one entry. Callers here
                    // pass a fresh one-file list, which becomes {file, footer}.
                    if (parameters.Mode == 0 && parameters.FilesList != null && parameters.FilesList.Count > 0 && parameters.viewControlParametr == null)
                    {
                        parameters.FilesList.Add(parameters.FooterText);
                        report.Tag = parameters.FilesList;
                    }
                    else if (parameters.Mode == 1 && parameters.ReportObject != null)
                    {
                        // Only a real List<T> binds, because the generic definition must be List<>
                        // itself; arrays and other collection types leave DataSource unset.
                        // SendSecuredPdfs and GetRaportFromParams rely on this by wrapping a
                        // single row in a List<object>.
                        if (parameters.ReportObject is IList && parameters.ReportObject.GetType().IsGenericType && parameters.ReportObject.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                        {
                            report.DataSource = parameters.ReportObject;
                        }
                    }
                    else if (parameters.viewControlParametr != null)
                    {
                        report.ViewControlParametr = parameters.viewControlParametr;
                    }

                    // Unlicensed use stamps a large light-gray DEMO watermark diagonally across
                    // the pages. It is drawn in front of the content (ShowBehind false) at font
                    // size 170 in the existing font family.
                    if (!parameters.IsLicensed)
                    {
                        report.Watermark.Text = "DEMO";
                        report.Watermark.Font = new System.Drawing.Font(report.Watermark.Font.FontFamily, 170);
                        report.Watermark.ShowBehind = false;
                        report.Watermark.TextDirection = DevExpress.XtraPrinting.Drawing.DirectionMode.ForwardDiagonal;
                        report.Watermark.ForeColor = System.Drawing.Color.LightGray;
                        report.DrawWatermark = true;
                    }

                    return report;
                }
                catch
                {
                    throw;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads and binds the report as the other overload does, then wraps it in a
        /// CachedReportSource whose pages are stored on disk. The storage path is
        /// CachedReportSourceFolder joined directly to a random file name, so the folder must end
        /// with a directory separator. "C:\cache" without one would yield a sibling path such as
        /// "C:\cacheab12cd34.xyz".
        /// </summary>
        public static CachedReportSource LoadSingleReport(ReportParams parameters, string CachedReportSourceFolder)
        {
            CachedReportSource cache;
            XtraReportSymfonia report;

            if (File.Exists(parameters.ReportPath) || parameters.XtraReport != null)
            {
                try
                {
                    string guid = CachedReportSourceFolder + Path.GetRandomFileName();

                    if (parameters.XtraReport != null)
                    {
                        report = parameters.XtraReport;
                        cache = new CachedReportSource(report, new FileDocumentStorage(guid));
                        cache.Report = parameters.XtraReport;
                    }
                    else
                    {
                        report = new XtraReportSymfonia(XtraReportSymfonia.FromFile(parameters.ReportPath, true));
                        cache = new CachedReportSource(report, new FileDocumentStorage(guid));
                        cache.Report = report;
                    }

                    if (parameters.Mode == 0 && parameters.FilesList != null && parameters.FilesList.Count > 0 && parameters.viewControlParametr == null)
                    {
                        parameters.FilesList.Add(parameters.FooterText);
                        report.Tag = parameters.FilesList;
                    }
                    else if (parameters.Mode == 1 && parameters.ReportObject != null)
                    {
                        if (parameters.ReportObject is IList && parameters.ReportObject.GetType().IsGenericType && parameters.ReportObject.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                        {
                            report.DataSource = parameters.ReportObject;
                        }
                    }
                    else if (parameters.viewControlParametr != null)
                    {
                        report.ViewControlParametr = parameters.viewControlParametr;
                    }

                    if (!parameters.IsLicensed)
                    {
                        report.Watermark.Text = "DEMO";
                        report.Watermark.Font = new System.Drawing.Font(report.Watermark.Font.FontFamily, 170);
                        report.Watermark.ShowBehind = false;
                        report.Watermark.TextDirection = DevExpress.XtraPrinting.Drawing.DirectionMode.ForwardDiagonal;
                        report.Watermark.ForeColor = System.Drawing.Color.LightGray;
                        report.DrawWatermark = true;
                    }

                    return cache;
                }
                catch
                {
                    throw;
                }
            }
            return null;
        }

        /// <summary>
        /// Uploads one report to the employee's personal files; this target needs no file
        /// identifier.
        /// </summary>
        public static bool SendReportToPersonalFiles(XtraReportSymfonia report, ReportParams repParams, out string errorMsg)
        {
            return SendReportTo(ReportManager.EnumRepxActionSendTo.PERSONAL_FILES, report, repParams, String.Empty, out errorMsg);
        }

        /// <summary>
        /// Uploads one report to HSYS under the given file identifier.
        /// </summary>
        public static bool SendReportToHSYS(XtraReportSymfonia report, ReportParams repParams, string fileIdentifier, out string errorMsg)
        {
            return SendReportTo(ReportManager.EnumRepxActionSendTo.HSYS, report, repParams, fileIdentifier, out errorMsg);
        }

        /// <summary>
        /// Exports one report to a PDF in the temp directory and uploads it to the chosen target,
        /// returning true only when the upload call reports success. Failures never throw: missing
        /// permission, a failed upload or any exception gives false with errorMsg naming the
        /// employee. A target other than these two skips the checks, exports the file and returns
        /// false with errorMsg null.
        /// </summary>
        public static bool SendReportTo(ReportManager.EnumRepxActionSendTo enumRepxActionSendTo, XtraReportSymfonia report, ReportParams repParams, string fileIdentifier, out string errorMsg)
        {
            errorMsg = null;

            try
            {
                if (enumRepxActionSendTo == ReportManager.EnumRepxActionSendTo.PERSONAL_FILES)
                {
                    if (!repParams.CheckPermissionsToSendPersonalFiles())
                    {
                        errorMsg = $"Dokument pracownika {repParams.EmployeeName} nie został dodany. Brak uprawnień do e-Teczki.";
                        return false;
                    }
                }

                if (enumRepxActionSendTo == ReportManager.EnumRepxActionSendTo.HSYS)
                {
                    if (!repParams.CheckPermissionsToHSYS())
                    {
                        errorMsg = $"Dokument pracownika {repParams.EmployeeName} nie został dodany. Brak uprawnień do e-Teczki.";
                        return false;
                    }
                }

                // Signature settings load once per reload, and PersonalFilesSigned decides signing
                // for both targets here. Both callers in this file clear the certificate first, so
                // an unsigned configuration produces an unsigned PDF.
                GetDigitalSignatureConfiguration(ReportManager.ServerName, ReportManager.DBName);
                if (LoadedDigitalSignatureConfiguration.PersonalFilesSigned)
                {
                    AddDigitalSignatureToPdfReport(ref report, LoadedDigitalSignatureConfiguration.SerialNumber);
                }

                // The export location comes from the report's own preview options, set here to the
                // user's temp directory; the naming logic below reads it back from there.
                report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory = Path.GetTempPath();

                // Base name is the report name (RaportName, or DisplayName when that is empty), a
                // dash and the employee name, for example "Summary - E1".
                string filename = (string.IsNullOrEmpty(repParams.RaportName) ? report.DisplayName : repParams.RaportName) + " - " + repParams.EmployeeName;

                string oryginalFilename = filename;
                int counter = 0;

                // An existing file with the target name is deleted and its name reused. If
                // deletion throws, a counter is appended to the original name and the check
                // repeats. A locked "Summary - E1.pdf" leads to "Summary - E10.pdf", then "Summary
                // - E11.pdf".
                while (File.Exists(Path.Combine(report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory, filename + ".pdf")))
                {
                    try
                    {
                        File.Delete(Path.Combine(report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory, filename + ".pdf"));
                        break;
                    }
                    catch (Exception)
                    {
                        filename = oryginalFilename + counter++;
                        // Plik używany przez inną aplikację
                    }
                }

                report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = filename;

                // The full path is rebuilt from the options just set, and its .pdf extension is
                // what makes ExportFile write a PDF.
                string fileName = Path.Combine(report.PrintingSystem.ExportOptions.PrintPreview.DefaultDirectory, report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName + ".pdf");
                ExportFile(report, PrintingSystemCommand.ExportPdf, fileName);

                bool success = false;

                if (enumRepxActionSendTo == ReportManager.EnumRepxActionSendTo.PERSONAL_FILES)
                {
                    // The upload receives the temporary path, the employee id, the report name and
                    // whether the file was signed; a false result becomes an error message, not an
                    // exception.
                    success = repParams.SendPdfFileToPersonalFilesRP(fileName, repParams.EmployeeID, repParams.RaportName, LoadedDigitalSignatureConfiguration.PersonalFilesSigned);
                    if (!success)
                    {
                        errorMsg = $"Dokument pracownika {repParams.EmployeeName} nie został dodany do e-Teczki.";
                    }
                }
                else if (enumRepxActionSendTo == ReportManager.EnumRepxActionSendTo.HSYS)
                {
                    success = repParams.SendPdfFileToHSYSRP(fileName, repParams.EmployeeID, fileIdentifier);
                    if (!success)
                    {
                        errorMsg = $"Dokument pracownika {repParams.EmployeeName} nie został dodany do Symfonia HR.";
                    }
                }

                return success;
            }
            catch (Exception ex)
            {
                // Exceptions become messages per target. For personal files, a message containing
                // both "ExternalId" and the employee-not-found text has "ExternalId" removed and
                // gets instructions appended for synchronizing the employee again.
                if (enumRepxActionSendTo == ReportManager.EnumRepxActionSendTo.PERSONAL_FILES)
                {
                    string exMsg = ex.Message;
                    if (exMsg.IndexOf("ExternalId") >= 0 && exMsg.IndexOf("Nie znaleziono pracownika") >= 0)
                    {
                        exMsg = exMsg.Replace("ExternalId", "");
                        exMsg = $"{exMsg}{Environment.NewLine}Należy ponownie zsynchronizować pracownika z e-Teczką.{Environment.NewLine}Synchronizacja: Okno pracownicy > Menu kontekstowe > Synchronizacja z e-Teczką";
                    }
                    errorMsg = $"Dokument pracownika {repParams.EmployeeName} nie został dodany do e-Teczki: {exMsg}";
                    return false;
                }

                else if (enumRepxActionSendTo == ReportManager.EnumRepxActionSendTo.HSYS)
                {
                    // HSYS errors keep the exception text unchanged and fall through to the shared
                    // return false.
                    string exMsg = ex.Message;
                    errorMsg = $"Dokument pracownika {repParams.EmployeeName} nie został dodany do Symfonia HR: {exMsg}";
                }

                return false;
            }
        }

        /// <summary>
        /// Uploads one report per FilesList entry to personal files. FilesList, TabNames and, when
        /// EmployeeID is 0, EmployeeIDs are read by the same index and must be at least as long as
        /// FilesList. The permission check runs once and throws on failure. Errors from single
        /// items are collected, processing continues, and all errors are shown together at the end.
        /// </summary>
        public static void SendToPersonalFiles(ReportParams parameters)
        {
            try
            {
                if (!parameters.CheckPermissionsToSendPersonalFiles())
                {
                    throw new Exception("Brak uprawnień do e-Teczki.");
                }

                List<string> errorMsg = new List<string>();
                int iteration = parameters.FilesList.Count;

                for (int i = 0; i < iteration; i++)
                {
                    // Each item gets its own ReportParams with a one-file list, so
                    // LoadSingleReport binds only that file plus the footer. A non-zero EmployeeID
                    // applies to every item; zero takes the id from EmployeeIDs[i].
                    ReportParams repParams = new ReportParams(parameters, false)
                    {
                        FilesList = new List<string>() { parameters.FilesList[i] },
                        EmployeeName = parameters.TabNames[i],
                        EmployeeID = parameters.EmployeeID != 0 ? parameters.EmployeeID : parameters.EmployeeIDs[i],
                        PathsAndNamesDict = new List<PathsAndNames>() { new PathsAndNames() { Path = parameters.FilesList[i], Name = parameters.TabNames[i] } }
                    };

                    XtraReportSymfonia report = LoadSingleReport(repParams);

                    // PDF password and certificate are cleared so uploads are not encrypted, and
                    // SendReportTo adds a signature again if configured. Turning off the options
                    // dialog and using the default path keep the export silent.
                    report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = string.Empty;
                    report.ExportOptions.Pdf.SignatureOptions.Certificate = null;
                    report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
                    report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;
                    string msg = null;

                    if (!SendReportToPersonalFiles(report, repParams, out msg))
                    {
                        if (msg != null)
                        {
                            errorMsg.Add(msg);
                        }
                    }
                }

                // No message is shown when there was nothing to upload. The singular or plural
                // success text depends on the item count, not on how many succeeded, and the error
                // list replaces it when any error was collected.
                if (iteration > 0)
                {
                    ShowFilesMessage(errorMsg, (iteration == 1 ? Resources.DocumentAddedToPersonalFiles : Resources.DocumentsAddedToPersonalFiles));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Uploads one report per item to HSYS. The item count comes from the first matching
        /// source: a non-empty FilesList in Mode 0, else ReportObject when it is a List&lt;T&gt;,
        /// else viewControlParametr when it is a List&lt;T&gt;. With none of these there are zero
        /// items and no message.
        /// </summary>
        public static void SendToHSYS(ReportParams parameters)
        {
            try
            {
                if (!parameters.CheckPermissionsToHSYS())
                {
                    throw new Exception("Brak uprawnień do e-Teczki.");
                }

                List<string> errorMsg = new List<string>();
                int iteration = 0;

                if (parameters.Mode == 0 && parameters.FilesList?.Count > 0)
                {
                    iteration = parameters.FilesList.Count;
                }
                else if (parameters.ReportObject is IList && parameters.ReportObject.GetType().IsGenericType && parameters.ReportObject.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                {
                    iteration = ((IList)parameters.ReportObject).Count;
                }
                else if (parameters.viewControlParametr != null && parameters.viewControlParametr is IList && parameters.viewControlParametr.GetType().IsGenericType && parameters.viewControlParametr.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                {
                    iteration = ((IList)parameters.viewControlParametr).Count;
                }

                for (int i = 0; i < iteration; i++)
                {
                    XtraReportSymfonia report;
                    ReportParams repParams;

                    string fileIdentifier;

                    // GetRaportFromParams applies its own conditions; an item it cannot build is
                    // skipped and adds no error.
                    if (!GetRaportFromParams(parameters, i, out report, out repParams, out fileIdentifier))
                    {
                        continue;
                    }

                    string msg = null;

                    if (!SendReportToHSYS(report, repParams, fileIdentifier, out msg))
                    {
                        if (msg != null)
                        {
                            errorMsg.Add(msg);
                        }
                    }
                }

                if (iteration > 0)
                {
                    ShowFilesMessage(errorMsg, (iteration == 1 ? Resources.DocumentAddedToHSYS : Resources.DocumentsAddedToHSYS));
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the parameters and report for item i, returning false when no source applies.
        /// Mode 0 copies the file-list pattern of SendToPersonalFiles. Mode 1 wraps the i-th
        /// ReportObject row in a new List&lt;object&gt;, so LoadSingleReport binds exactly one row.
        /// Otherwise the i-th element of viewControlParametr becomes the item's own parameter.
        /// FileIdentifiers must run parallel to the item source.
        /// </summary>
        private static bool GetRaportFromParams(ReportParams parameters, int i, out XtraReportSymfonia report, out ReportParams reportParams, out string fileIdentifier)
        {
            report = null;
            reportParams = null;
            fileIdentifier = string.Empty;

            if (parameters.Mode == 0 && parameters.FilesList?.Count > 0)
            {
                reportParams = new ReportParams(parameters, false)
                {
                    FilesList = new List<string>() { parameters.FilesList[i] },
                    EmployeeName = parameters.TabNames[i],
                    EmployeeID = parameters.EmployeeID != 0 ? parameters.EmployeeID : parameters.EmployeeIDs[i],
                    PathsAndNamesDict = new List<PathsAndNames>() { new PathsAndNames() { Path = parameters.FilesList[i], Name = parameters.TabNames[i] } },
                };
            }
            else if (parameters.Mode == 1 && parameters.ReportObject != null)
            {
                if (parameters.ReportObject is IList && parameters.ReportObject.GetType().IsGenericType && parameters.ReportObject.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                {
                    IList list = (IList)parameters.ReportObject;
                    reportParams = new ReportParams(parameters, false);
                    List<object> tmp = new List<object>();
                    // An index past the end leaves the wrapper empty, so the report binds no rows
                    // instead of throwing; TabNames and EmployeeIDs below are still indexed
                    // directly.
                    if (list != null && list.Count > i)
                    {
                        tmp.Add(list[i]);
                    }
                    reportParams.ReportObject = tmp;
                    reportParams.EmployeeName = parameters.TabNames[i];
                    reportParams.EmployeeID = parameters.EmployeeIDs[i];
                }
            }
            else if (parameters.viewControlParametr != null && parameters.viewControlParametr is IList && parameters.viewControlParametr.GetType().IsGenericType && parameters.viewControlParametr.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
            {
                IList list = (IList)parameters.viewControlParametr;
                reportParams = new ReportParams(parameters, false);
                reportParams.viewControlParametr = list[i];
                reportParams.EmployeeName = parameters.TabNames[i];
                reportParams.EmployeeID = parameters.EmployeeIDs[i];
            }

            // Each built item gets the same plain export state as in SendToPersonalFiles: no
            // password, no certificate, no options dialog and saving to the default path.
            if (reportParams != null)
            {
                report = LoadSingleReport(reportParams);

                report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = string.Empty;
                report.ExportOptions.Pdf.SignatureOptions.Certificate = null;
                report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
                report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;

                fileIdentifier = parameters.FileIdentifiers[i];

                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows all collected errors, one per line, in an error box, or the success text when the
        /// list is empty.
        /// </summary>
        public static void ShowFilesMessage(List<string> errorMsg, string text)
        {
            if (errorMsg.Count != 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(String.Join("\n", errorMsg), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(text, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Mails one PDF per employee, optionally signed and password-protected. With SMTP or
        /// Microsoft Graph each item is sent at once; otherwise it is queued and handed to the
        /// local mail client after the loop. The three item sources match SendToHSYS and share one
        /// per-item sequence: load, clear PDF security, look up the address, skip or abort on a
        /// missing address, name, sign, set password, export, send. Errors end the run with a
        /// message box, and the finally block deletes the temp files.
        /// </summary>
        public static void SendSecuredPdfs(ReportParams parameters)
        {
            try
            {
                // Mail settings load once per reload; the checks below read the static
                // MailSecureParameters flags.
                GetMailSecureParameters(parameters);

                // Without SMTP or Graph, the local client path needs a COM program registered
                // under this ProgID. If it is missing the run stops through the catch below, which
                // shows the message, and the finally block still runs.
                if (!MailSecureParameters.IsSMTP && !MailSecureParameters.IsMSGraphOauth && Type.GetTypeFromProgID("Outlook.Application") == null)
                {
                    BreakSendingEmails = true;
                    throw new Exception(Resources.NoOutlookMessage);
                }

                DocView = new DocViewer();

                // Each run exports into its own randomly named folder under the temp directory, so
                // file names from different runs cannot collide.
                string defaultDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                if (!Directory.Exists(defaultDir))
                {
                    Directory.CreateDirectory(defaultDir);
                }

                // Reset after the mail-client check, so an abort left over from a previous run
                // does not stop this one.
                BreakSendingEmails = false;

                // Queue of items for the local mail client, filled only when neither SMTP nor
                // Graph is used.
                List<ReportParams> repParams = new List<ReportParams>();

                if (parameters.Mode == 0 && parameters.FilesList?.Count > 0)
                {
                    EmailsToSendCounter = parameters.FilesList.Count;

                    for (int i = 0; i < parameters.FilesList.Count; ++i)
                    {
                        // Checked before each item, so an abort chosen during one item takes
                        // effect from the next.
                        if (BreakSendingEmails)
                        {
                            break;
                        }

                        EmailsToSendCounter--;

                        // Unlike SendToPersonalFiles, the employee id here always comes from
                        // EmployeeIDs[i].
                        ReportParams reportParams = new ReportParams(parameters, false)
                        {
                            FilesList = new List<string>() { parameters.FilesList[i] },
                            EmployeeName = parameters.TabNames[i],
                            EmployeeID = parameters.EmployeeIDs[i],
                            PathsAndNamesDict = new List<PathsAndNames>() { new PathsAndNames() { Path = parameters.FilesList[i], Name = parameters.TabNames[i] } }
                        };

                        XtraReportSymfonia report = LoadSingleReport(reportParams);

                        // If the loaded report has no data source but the listed file exists, the
                        // file is read as JSON and bound; any failure is ignored and the report
                        // continues without data.
                        if (report.DataSource == null && File.Exists(parameters.FilesList[i]))
                        {
                            try
                            {
                                DevExpress.DataAccess.Json.JsonDataSource ds = new DevExpress.DataAccess.Json.JsonDataSource();
                                // RelativeOrAbsolute lets a relative path pass as a Uri as well as
                                // an absolute one.
                                var uri = new Uri(parameters.FilesList[i], UriKind.RelativeOrAbsolute);
                                ds.JsonSource = new DevExpress.DataAccess.Json.UriJsonSource(uri);
                                ds.Fill();
                                report.DataSource = ds;
                            }
                            catch (Exception)
                            {

                            }

                        }

                        // Security options are cleared so that only the signature and password
                        // applied below for this employee end up in the PDF.
                        report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = string.Empty;
                        report.ExportOptions.Pdf.SignatureOptions.Certificate = null;

                        // The employee's address and stored password are looked up by employee id.
                        reportParams.MailEmployeeParameters = reportParams.GetEmployeeMailRP(reportParams.EmployeeID);

                        // Mail settings are reloaded mid-run whenever the flag has been set again,
                        // so a change made during the run applies to the following items.
                        if (ReloadSettings.ReloadMailSecureParameters)
                        {
                            parameters.MailSecureParameters = parameters.GetMailSecureParametersRP();
                            ReloadSettings.ReloadMailSecureParameters = false;
                        }

                        // An empty address only matters for SMTP and Graph; the local client path
                        // carries on and leaves the address to the client.
                        if (MailSecureParameters.IsSMTP || MailSecureParameters.IsMSGraphOauth)
                        {
                            if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.EmailEmployee))
                            {
                                // When items remain, the user may abort the rest (Yes) or skip
                                // only this one (No). On the last item there is nothing to abort,
                                // so only a notice is shown. Every branch skips the item.
                                if (EmailsToSendCounter > 0)
                                {
                                    if (DevExpress.XtraEditors.XtraMessageBox.Show("Brak adresu email dla pracownika " + reportParams.EmployeeName + ", wiadomość nie zostanie wysłana." + "\r\n" + "Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                    {
                                        BreakSendingEmails = true;
                                        continue;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    DevExpress.XtraEditors.XtraMessageBox.Show("Brak adresu email dla pracownika " + reportParams.EmployeeName + ", wiadomość nie zostanie wysłana.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    continue;
                                }
                            }
                        }

                        // The report's preview defaults are saved here and restored after sending.
                        SaveMode saveMode = report.PrintingSystem.ExportOptions.PrintPreview.SaveMode;
                        string filename = report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName;

                        report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
                        // The file name includes the employee, for example "Summary E1
                        // <timestamp>.pdf" inside the run folder, so each item gets its own file.
                        report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = ReportKit.GenerateDefaultFileName(report, reportParams);
                        report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;

                        string fileName = Path.Combine(defaultDir, report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName + ".pdf");
                        PrintingSystemCommand command = PrintingSystemCommand.ExportPdf;

                        // Signature settings load only on the first item after a reload; later
                        // items reuse them.
                        GetDigitalSignatureConfiguration(ReportManager.ServerName, ReportManager.DBName);

                        if (LoadedDigitalSignatureConfiguration.Signed)
                        {
                            ReportKit.AddDigitalSignatureToPdfReport(ref report, LoadedDigitalSignatureConfiguration.SerialNumber);
                        }

                        // When passwords are required and none is stored, the user is asked for
                        // one. Cancel sets the abort flag, and since the password stays empty this
                        // item is skipped as well. OK with an empty entry skips only this item.
                        if (MailSecureParameters.IsPassword)
                        {
                            if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.Password))
                            {
                                PasswordInput input = new PasswordInput(reportParams.EmployeeName);

                                if (DevExpress.XtraEditors.XtraDialog.Show(input, "Podaj hasło", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                {
                                    reportParams.MailEmployeeParameters.Password = input.GetPassword();
                                }
                                else
                                {
                                    BreakSendingEmails = true;
                                }
                            }

                            if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.Password))
                            {
                                continue;
                            }

                            // Reached only with a non-empty password.
                            ReportKit.AddPasswordToPdfReport(ref report, reportParams);
                        }

                        // The .pdf extension of fileName makes ExportFile write a PDF.
                        ExportFile(report, command, fileName);

                        if (MailSecureParameters.IsSMTP)
                        {
                            SendBySmtp(new string[] { fileName }, reportParams);
                        }
                        else if (MailSecureParameters.IsMSGraphOauth)
                        {
                            // Task.Run moves the asynchronous send to the thread pool, and Wait
                            // blocks until it completes, so items are still sent one after
                            // another. SendByMSGraph handles its own errors and retry prompts.
                            System.Threading.Tasks.Task.Run(async () => await SendByMSGraph(new string[] { fileName }, reportParams)).Wait();
                        }
                        else
                        {
                            // For the local client, the attachment path and the report's email
                            // options are kept for the loop that runs after all items are
                            // exported.
                            reportParams.MailAttachmentPath = fileName;
                            reportParams.EmailOptions = report.PrintingSystem.ExportOptions.Email;
                            repParams.Add(reportParams);
                        }

                        report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = saveMode;
                        report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = filename;

                        // Registered for deletion for every sent or queued item; deletion happens
                        // only in the finally block, after queued messages have been handed to the
                        // local client. Items skipped earlier never exported a file.
                        FilesToDelete.Add(fileName);
                    }
                }
                else if (parameters.Mode == 1 && parameters.ReportObject != null)
                {
                    // Object-list source: one report per row, each bound to a single-row
                    // List<object>. The steps match the file branch, except that there is no JSON
                    // fallback.
                    if (parameters.ReportObject is IList && parameters.ReportObject.GetType().IsGenericType && parameters.ReportObject.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                    {
                        IList list = (IList)parameters.ReportObject;
                        EmailsToSendCounter = list.Count;

                        for (int i = 0; i < list.Count; ++i)
                        {
                            if (BreakSendingEmails)
                            {
                                break;
                            }

                            EmailsToSendCounter--;

                            ReportParams reportParams = new ReportParams(parameters, false);
                            List<object> tmp = new List<object>();
                            tmp.Add(list[i]);
                            reportParams.ReportObject = tmp;
                            reportParams.EmployeeName = parameters.TabNames[i];
                            reportParams.EmployeeID = parameters.EmployeeIDs[i];

                            XtraReportSymfonia report = LoadSingleReport(reportParams);

                            report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = string.Empty;
                            report.ExportOptions.Pdf.SignatureOptions.Certificate = null;
                            reportParams.MailEmployeeParameters = reportParams.GetEmployeeMailRP(reportParams.EmployeeID);

                            if (ReloadSettings.ReloadMailSecureParameters)
                            {
                                parameters.MailSecureParameters = parameters.GetMailSecureParametersRP();
                                ReloadSettings.ReloadMailSecureParameters = false;
                            }

                            if (MailSecureParameters.IsSMTP || MailSecureParameters.IsMSGraphOauth)
                            {
                                if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.EmailEmployee))
                                {
                                    if (EmailsToSendCounter > 0)
                                    {
                                        if (DevExpress.XtraEditors.XtraMessageBox.Show("Brak adresu email dla pracownika " + reportParams.EmployeeName + ", wiadomość nie zostanie wysłana." + "\r\n" + "Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                        {
                                            BreakSendingEmails = true;
                                            continue;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        DevExpress.XtraEditors.XtraMessageBox.Show("Brak adresu email dla pracownika " + reportParams.EmployeeName + ", wiadomość nie zostanie wysłana.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        continue;
                                    }
                                }
                            }

                            SaveMode saveMode = report.PrintingSystem.ExportOptions.PrintPreview.SaveMode;
                            string filename = report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName;

                            report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
                            report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = ReportKit.GenerateDefaultFileName(report, reportParams);
                            report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;

                            string fileName = Path.Combine(defaultDir, report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName + ".pdf");
                            PrintingSystemCommand command = PrintingSystemCommand.ExportPdf;

                            GetDigitalSignatureConfiguration(ReportManager.ServerName, ReportManager.DBName);

                            if (LoadedDigitalSignatureConfiguration.Signed)
                            {
                                ReportKit.AddDigitalSignatureToPdfReport(ref report, LoadedDigitalSignatureConfiguration.SerialNumber);
                            }

                            if (MailSecureParameters.IsPassword)
                            {
                                if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.Password))
                                {
                                    PasswordInput input = new PasswordInput(reportParams.EmployeeName);

                                    if (DevExpress.XtraEditors.XtraDialog.Show(input, "Podaj hasło", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                    {
                                        reportParams.MailEmployeeParameters.Password = input.GetPassword();
                                    }
                                    else
                                    {
                                        BreakSendingEmails = true;
                                    }
                                }

                                if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.Password))
                                {
                                    continue;
                                }

                                ReportKit.AddPasswordToPdfReport(ref report, reportParams);
                            }

                            ExportFile(report, command, fileName);

                            if (MailSecureParameters.IsSMTP)
                            {
                                SendBySmtp(new string[] { fileName }, reportParams);
                            }
                            else if (MailSecureParameters.IsMSGraphOauth)
                            {
                                System.Threading.Tasks.Task.Run(async () => await SendByMSGraph(new string[] { fileName }, reportParams)).Wait();
                            }
                            else
                            {
                                reportParams.MailAttachmentPath = fileName;
                                reportParams.EmailOptions = report.PrintingSystem.ExportOptions.Email;
                                repParams.Add(reportParams);
                            }

                            report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = saveMode;
                            report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = filename;

                            FilesToDelete.Add(fileName);
                        }
                    }
                }
                else if (parameters.viewControlParametr != null && parameters.viewControlParametr is IList && parameters.viewControlParametr.GetType().IsGenericType && parameters.viewControlParametr.GetType().GetGenericTypeDefinition().IsAssignableFrom(typeof(System.Collections.Generic.List<>)))
                {
                    // View-parameter source: each list element becomes the item's own
                    // viewControlParametr; the per-item steps are the same as above.
                    IList list = (IList)parameters.viewControlParametr;
                    // An empty list sends nothing and leaves the counter at its previous value.
                    if (list != null && list.Count > 0)
                    {
                        EmailsToSendCounter = list.Count;

                        for (int i = 0; i < list.Count; ++i)
                        {
                            if (BreakSendingEmails)
                            {
                                break;
                            }

                            EmailsToSendCounter--;

                            ReportParams reportParams = new ReportParams(parameters, false)
                            {
                                viewControlParametr = list[i],
                                EmployeeName = parameters.TabNames[i],
                                EmployeeID = parameters.EmployeeIDs[i]
                            };

                            XtraReportSymfonia report = LoadSingleReport(reportParams);

                            report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = string.Empty;
                            report.ExportOptions.Pdf.SignatureOptions.Certificate = null;
                            reportParams.MailEmployeeParameters = reportParams.GetEmployeeMailRP(reportParams.EmployeeID);

                            if (ReloadSettings.ReloadMailSecureParameters)
                            {
                                parameters.MailSecureParameters = parameters.GetMailSecureParametersRP();
                                ReloadSettings.ReloadMailSecureParameters = false;
                            }

                            if (MailSecureParameters.IsSMTP || MailSecureParameters.IsMSGraphOauth)
                            {
                                if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.EmailEmployee))
                                {
                                    if (EmailsToSendCounter > 0)
                                    {
                                        if (DevExpress.XtraEditors.XtraMessageBox.Show("Brak adresu email dla pracownika " + reportParams.EmployeeName + ", wiadomość nie zostanie wysłana." + "\r\n" + "Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                                        {
                                            BreakSendingEmails = true;
                                            continue;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        DevExpress.XtraEditors.XtraMessageBox.Show("Brak adresu email dla pracownika " + reportParams.EmployeeName + ", wiadomość nie zostanie wysłana.", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        continue;
                                    }
                                }
                            }

                            SaveMode saveMode = report.PrintingSystem.ExportOptions.PrintPreview.SaveMode;
                            string filename = report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName;

                            report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
                            report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = ReportKit.GenerateDefaultFileName(report, reportParams);
                            report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = SaveMode.UsingDefaultPath;

                            string fileName = Path.Combine(defaultDir, report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName + ".pdf");
                            PrintingSystemCommand command = PrintingSystemCommand.ExportPdf;

                            GetDigitalSignatureConfiguration(ReportManager.ServerName, ReportManager.DBName);

                            if (LoadedDigitalSignatureConfiguration.Signed)
                            {
                                ReportKit.AddDigitalSignatureToPdfReport(ref report, LoadedDigitalSignatureConfiguration.SerialNumber);
                            }

                            if (MailSecureParameters.IsPassword)
                            {
                                if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.Password))
                                {
                                    PasswordInput input = new PasswordInput(reportParams.EmployeeName);

                                    if (DevExpress.XtraEditors.XtraDialog.Show(input, "Podaj hasło", MessageBoxButtons.OKCancel) == DialogResult.OK)
                                    {
                                        reportParams.MailEmployeeParameters.Password = input.GetPassword();
                                    }
                                    else
                                    {
                                        BreakSendingEmails = true;
                                    }
                                }

                                if (string.IsNullOrEmpty(reportParams.MailEmployeeParameters.Password))
                                {
                                    continue;
                                }

                                ReportKit.AddPasswordToPdfReport(ref report, reportParams);
                            }

                            ExportFile(report, command, fileName);

                            if (MailSecureParameters.IsSMTP)
                            {
                                SendBySmtp(new string[] { fileName }, reportParams);
                            }
                            else if (MailSecureParameters.IsMSGraphOauth)
                            {
                                System.Threading.Tasks.Task.Run(async () => await SendByMSGraph(new string[] { fileName }, reportParams)).Wait();
                            }
                            else
                            {
                                reportParams.MailAttachmentPath = fileName;
                                reportParams.EmailOptions = report.PrintingSystem.ExportOptions.Email;
                                repParams.Add(reportParams);
                            }

                            report.PrintingSystem.ExportOptions.PrintPreview.SaveMode = saveMode;
                            report.PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = filename;

                            FilesToDelete.Add(fileName);
                        }
                    }
                }

                // After the loop, queued items go one by one to a new EmailHelper sharing this
                // run's viewer; the SMTP and Graph paths have already sent everything.
                if (!MailSecureParameters.IsSMTP && !MailSecureParameters.IsMSGraphOauth)
                {
                    foreach (ReportParams item in repParams)
                    {
                        EmailHelper MAPI = new EmailHelper(DocView);
                        MAPI.SendMailWithLocalClient(new[] { item.MailAttachmentPath }, item.EmailOptions, item);
                    }

                    // This text says messages were prepared, since the local client is left to
                    // send them.
                    string result = "Przygotowywanie wiadomości e-mail zakończyło się.";
                    if (!BreakSendingEmails) //jeżeli wysylka maili przerwana to nie pokazuje się komunikat MessageBoxIcon.Information
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(result, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    // This text says messages were sent, matching the direct SMTP and Graph paths.
                    string result = "Wysyłanie wiadomości e-mail zakończyło się.";
                    if (!BreakSendingEmails) //jeżeli wysylka maili przerwana to nie pokazuje się komunikat MessageBoxIcon.Information
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show(result, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the missing-client abort, ends the whole run with its
                // message; items already sent stay sent.
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success and failure alike: it drops the viewer and deletes every temp
                // file collected so far. CheckAndDeleteFromList swallows per-file delete errors
                // itself; this catch reports anything else.
                try
                {
                    DocView = null;
                    CheckAndDeleteFromList();
                }
                catch (Exception ex)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Turns off the export options dialog so exports run without user interaction; a null
        /// source is ignored.
        /// </summary>
        public static void SetExportParameters(CachedReportSource report)
        {
            if (report != null)
            {
                report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
            }
        }

        /// <summary>
        /// Report counterpart with the same effect.
        /// </summary>
        public static void SetExportParameters(XtraReportSymfonia report)
        {
            if (report != null)
            {
                report.PrintingSystem.ExportOptions.PrintPreview.ShowOptionsBeforeExport = false;
            }
        }

        /// <summary>
        /// Removes the PDF open password and signing certificate so the next PDF export is plain;
        /// the report must not be null.
        /// </summary>
        public static void ClearExportOptions(ref XtraReportSymfonia report)
        {
            report.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = "";
            report.ExportOptions.Pdf.SignatureOptions.Certificate = null;
        }

        /// <summary>
        /// Same for a cached source, through its printing system's options.
        /// </summary>
        public static void ClearExportOptions(ref CachedReportSource report)
        {
            report.PrintingSystem.ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword = "";
            report.PrintingSystem.ExportOptions.Pdf.SignatureOptions.Certificate = null;
        }

        /// <summary>
        /// Sends one message through the Microsoft Graph send-mail endpoint from settings to the
        /// employee's address. The given files are attached, and subject and body come from
        /// MailSecureParameters. The user can retry failed attempts; declining, or a failure before
        /// the send loop, may set BreakSendingEmails. Exceptions are handled here and not passed to
        /// the caller.
        /// </summary>
        public static async System.Threading.Tasks.Task SendByMSGraph(string[] files, ReportParams parameters)
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                List<JObject> attachmentList = new List<JObject>();

                foreach (string file in files)
                {
                    // Each file is read whole and base64-encoded into the JSON, which adds a third
                    // to its size: a 300 KB PDF becomes about 400 KB of request body.
                    string fileContent = Convert.ToBase64String(File.ReadAllBytes(file));
                    JObject attachmentData = new JObject();
                    attachmentData["name"] = Path.GetFileName(file);
                    // The @odata.type marks each entry as a file attachment in the Graph message
                    // schema.
                    attachmentData["@odata.type"] = "#microsoft.graph.fileAttachment";
                    attachmentData["contentBytes"] = fileContent;

                    attachmentList.Add(attachmentData);
                }

                // The anonymous objects serialize to {message:{subject, body, toRecipients,
                // attachments}, saveToSentItems}; the Text content type sends the body as plain
                // text.
                var requestData = new
                {
                    message = new
                    {
                        subject = MailSecureParameters.MailTitle,
                        body = new
                        {
                            contentType = "Text",
                            content = MailSecureParameters.MailBody
                        },
                        toRecipients = new[]
                        {
                            new
                            {
                                emailAddress = new
                                {
                                    address = parameters.MailEmployeeParameters.EmailEmployee
                                }
                            }
                        },
                        attachments = attachmentList
                    },
                    saveToSentItems = "true"
                };

                string sendMailEndpoint = Settings.Default.MSGraphSendMailEndpoint;
                // Serialized once, so every retry posts an identical body.
                var jsonRequestData = JsonConvert.SerializeObject(requestData);
                bool sendMail = true;

                while (sendMail)
                {
                    try
                    {

                        // A new request is built per attempt because an HttpRequestMessage cannot
                        // be sent twice, and a token for the Mail.Send scope is requested again
                        // each time.
                        var requestMessage = new HttpRequestMessage(HttpMethod.Post, sendMailEndpoint);
                        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", parameters.GetAccessTokenRP("Mail.Send"));
                        requestMessage.Content = new StringContent(jsonRequestData, Encoding.UTF8, "application/json");

                        HttpResponseMessage responseMessage = await httpClient.SendAsync(requestMessage);
                        // Any 4xx or 5xx status is turned into an exception so it reaches the
                        // retry prompt; other statuses end the loop as success.
                        if ((int)responseMessage.StatusCode >= 400 && (int)responseMessage.StatusCode < 600)
                        {
                            throw new HttpRequestException();
                        }
                        sendMail = false;
                    }
                    catch (Exception)
                    {
                        // Yes loops back and sends the same body again with a newly requested
                        // token; No stops retrying for this employee.
                        if (DevExpress.XtraEditors.XtraMessageBox.Show("Wysłanie wiadomości do pracownika " + parameters.EmployeeName + " nie powiodło się!\r\nPonowić wysyłkę?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            sendMail = false;

                            //ustawienie przerwania wysylki dla wszystkich kolejnych pracowników na liście, jeżeli jest to aktualny ostatni
                            if (EmailsToSendCounter > 0)
                            {
                                if (DevExpress.XtraEditors.XtraMessageBox.Show("Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    BreakSendingEmails = true;
                                }
                            }
                            else
                            {
                                BreakSendingEmails = true;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Reached for failures outside the send loop, such as reading an attachment file
                // or building the request. The error is shown; when items remain it is shown again
                // and followed by the abort question.
                string mailNotSentWithError = "Wysyłanie wiadomości e-mail nie powiodło się.";
                DevExpress.XtraEditors.XtraMessageBox.Show(mailNotSentWithError, "", MessageBoxButtons.OK, MessageBoxIcon.Error);

                //ustawienie przerwania wysylki dla wszystkich kolejnych pracowników na liście, jeżeli jest to aktualny ostatni
                if (EmailsToSendCounter > 0)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(mailNotSentWithError, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (DevExpress.XtraEditors.XtraMessageBox.Show("Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        BreakSendingEmails = true;
                        return;
                    }
                }
                else
                {
                    BreakSendingEmails = true;
                }
            }
        }

        /// <summary>
        /// Sends one message over SMTP with the given files attached, to the employee, with a blind
        /// copy to the sender when ToSend is set. Host, port, SSL, credentials and sender come from
        /// MailSecureParameters. Nothing happens when secured mail is not allowed. Setup and send
        /// errors are reported in message boxes, may set BreakSendingEmails, and are handled here
        /// rather than passed on.
        /// </summary>
        public static void SendBySmtp(string[] files, ReportParams parameters)
        {
            if (MailSecureParameters.IsSecuredMailAllowed)
            {
                System.Net.Mail.SmtpClient client = null;
                System.Net.Mail.MailMessage mail = null;
                // Records that setup failed on a malformed employee address, which selects a
                // different error text.
                bool empFormatMailTo = false;

                try
                {
                    // Order matters: assigning UseDefaultCredentials resets Credentials, so it
                    // must come before the explicit login set next.
                    client = new System.Net.Mail.SmtpClient
                    {
                        Host = MailSecureParameters.HOST,
                        Port = (int)MailSecureParameters.PORT,
                        EnableSsl = MailSecureParameters.IsSSL,
                        DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new System.Net.NetworkCredential(MailSecureParameters.MailUser, MailSecureParameters.MailPassword),
                    };

                    mail = new System.Net.Mail.MailMessage
                    {
                        From = new System.Net.Mail.MailAddress(MailSecureParameters.MailAddress, MailSecureParameters.Name),
                        Subject = MailSecureParameters.MailTitle,
                        Body = MailSecureParameters.MailBody
                    };

                    foreach (string file in files)
                    {
                        // Each file is attached as application/pdf. The attachments keep their
                        // files open until the message is disposed, which the cleanup below relies
                        // on.
                        System.Net.Mail.Attachment attachment = new System.Net.Mail.Attachment(file, @"application/pdf");
                        mail.Attachments.Add(attachment);
                    }
                    // Recipients are rebuilt from scratch. An empty address adds nobody, leaving
                    // at most the blind copy.
                    mail.To.Clear();
                    if (!string.IsNullOrEmpty(parameters.MailEmployeeParameters.EmailEmployee))
                    {
                        try
                        {
                            // A malformed address throws FormatException; the flag is set before
                            // rethrowing into the setup catch below.
                            mail.To.Add(new System.Net.Mail.MailAddress(parameters.MailEmployeeParameters.EmailEmployee, parameters.EmployeeName));
                        }
                        catch (FormatException)
                        {
                            empFormatMailTo = true;
                            throw;
                        }
                    }

                    if (MailSecureParameters.ToSend)
                    {
                        // The sender's own address receives a blind copy.
                        mail.Bcc.Add(MailSecureParameters.MailAddress);
                    }
                }
                catch (Exception)
                {
                    // The text is assembled from pieces so one template covers both causes. For a
                    // format error it reads "Błędny format adresu email dla pracownika E1,
                    // wiadomość nie zostanie wysłana." Otherwise it reads "Wysyłanie poczty dla
                    // pracownika E1 nie powiodło się. Wiadomość nie zostanie wysłana." followed by
                    // a hint about mail and firewall settings.
                    string errorMessage = (empFormatMailTo ? "Błędny format adresu email dla pracownika " : "Wysyłanie poczty dla pracownika ") + parameters.EmployeeName + (empFormatMailTo ? ", w" : " nie powiodło się. W") + "iadomość nie zostanie wysłana." + (empFormatMailTo ? "" : "\nSprawdź ustawienia poczty i zapory sieciowej lub skontaktuj się z administratorem.");
                    if (EmailsToSendCounter > 0)
                    {
                        if (DevExpress.XtraEditors.XtraMessageBox.Show($"{errorMessage}" + "\r\n" + "Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                        {
                            BreakSendingEmails = true;
                        }
                    }
                    else
                    {
                        DevExpress.XtraEditors.XtraMessageBox.Show($"{errorMessage}", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    // Disposing releases the attachment files so the run's finally block can
                    // delete them; returning here means nothing is sent to this employee.
                    mail?.Dispose();
                    return;
                }

                // The send loop repeats for as long as the user answers Yes to the retry question.
                bool sendMail = true;

                while (sendMail)
                {
                    try
                    {
                        client.Send(mail);
                        sendMail = false;
                    }
                    catch (Exception ex)
                    {
                        string eM;
                        // Connection, protocol and secure-channel failures, reported as a
                        // WebException inside an SmtpException, get an extra hint to check mail
                        // and firewall settings.
                        if (ex.InnerException != null && ex is System.Net.Mail.SmtpException && ex.InnerException is System.Net.WebException &&
                            (((System.Net.WebException)ex.InnerException).Status == System.Net.WebExceptionStatus.ConnectFailure ||
                            ((System.Net.WebException)ex.InnerException).Status == System.Net.WebExceptionStatus.ProtocolError ||
                            ((System.Net.WebException)ex.InnerException).Status == System.Net.WebExceptionStatus.SecureChannelFailure))
                        {
                            eM = "Wysłanie wiadomości do pracownika " + parameters.EmployeeName + " nie powiodło się! \nSprawdź ustawienia poczty i zapory sieciowej lub skontaktuj się z administratorem. \r\nPonowić wysyłkę?";
                        }
                        else
                        {
                            eM = "Wysłanie wiadomości do pracownika " + parameters.EmployeeName + " nie powiodło się!\r\nPonowić wysyłkę?";
                        }

                        // Yes sends the same message object again; No stops retrying for this
                        // employee.
                        if (DevExpress.XtraEditors.XtraMessageBox.Show(eM, "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                        {
                            sendMail = false;
                            //ustawienie przerwania wysylki dla wszystkich kolejnych pracowników na liście, jeżeli jest to aktualny ostatni
                            if (EmailsToSendCounter > 0)
                            {
                                if (DevExpress.XtraEditors.XtraMessageBox.Show("Czy przerwać wysyłanie wiadomości?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    BreakSendingEmails = true;
                                }
                            }
                            else
                            {
                                BreakSendingEmails = true;
                            }
                        }
                    }
                }
                // Releases the attachment file handles after success or a declined retry, so the
                // temp PDF can be deleted at the end of the run.
                mail.Dispose();
            }
        }
    }
}
