// Stand-in for DevExpress XtraPrinting 20.2: the printing system of a report (its export options, exports and commands),
// the document cache, and the e-mail sender. Printers and mail clients are not rebuilt: printing asks a plain dialog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using Newtonsoft.Json;

namespace DevExpress.XtraPrinting
{
    public enum PrintingSystemCommand { None, Print, ClosePreview, ExportRtf, ExportPdf, ExportXlsx, ExportHtm, ExportDocx }
    public enum SaveMode { UsingSaveFileDialog, UsingDefaultPath }
    public enum ActionAfterExport { AskUser, Open, None }
    public enum ChangingPermissions { None, InsertingDeletingRotating, FillingSigning, CommentingFillingSigning, AnyExceptExtractingPages }
    public enum PrintingPermissions { None, LowResolution, HighResolution }
    public enum RtfExportMode { SingleFile, SingleFilePageByPage }

    public interface IPrintControl
    {
    }

    public interface ICommandHandler
    {
        void HandleCommand(PrintingSystemCommand command, object[] args, IPrintControl printControl, ref bool handled);
        bool CanHandleCommand(PrintingSystemCommand command, IPrintControl printControl);
    }

    public class PdfPermissionsOptions
    {
        public bool EnableCopying { get; set; } = true;
        public ChangingPermissions ChangingPermissions { get; set; } = ChangingPermissions.AnyExceptExtractingPages;
        public PrintingPermissions PrintingPermissions { get; set; } = PrintingPermissions.HighResolution;
    }

    public class PdfPasswordSecurityOptions
    {
        public string OpenPassword { get; set; } = "";
        public PdfPermissionsOptions PermissionsOptions { get; } = new PdfPermissionsOptions();
    }

    /// <summary>Kept with the report; the plain PDF export does not sign.</summary>
    public class PdfSignatureOptions
    {
        public string ContactInfo { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }

    public class PdfExportOptions
    {
        public PdfPasswordSecurityOptions PasswordSecurityOptions { get; } = new PdfPasswordSecurityOptions();
        public PdfSignatureOptions SignatureOptions { get; } = new PdfSignatureOptions();
    }

    public class PrintPreviewOptions
    {
        public SaveMode SaveMode { get; set; }
        public string DefaultDirectory { get; set; } = "";
        public string DefaultFileName { get; set; } = "";
        public ActionAfterExport ActionAfterExport { get; set; }
        public bool ShowOptionsBeforeExport { get; set; } = true;
    }

    public class Recipient
    {
        public string Address { get; set; }
        public string ContactName { get; set; }
    }

    public class EmailOptions
    {
        public List<Recipient> Recipients { get; } = new List<Recipient>();
        public List<Recipient> AdditionalRecipients { get; } = new List<Recipient>();
        public string Subject { get; set; } = "";
        public string Body { get; set; } = "";
        public void AddRecipient(Recipient recipient) => Recipients.Add(recipient);
    }

    public class ExportOptions
    {
        public PdfExportOptions Pdf { get; } = new PdfExportOptions();
        public PrintPreviewOptions PrintPreview { get; } = new PrintPreviewOptions();
        public EmailOptions Email { get; } = new EmailOptions();
    }

    public class DocxExportOptions
    {
        public bool TableLayout { get; set; }
        public bool AllowFloatingPictures { get; set; }
    }

    public class RtfExportOptions
    {
        public RtfExportMode ExportMode { get; set; }
    }

    public class XlsxExportOptions
    {
    }

    /// <summary>A rendered document: pages of text lines and the watermark drawn on each of them.</summary>
    public class ReportDocument
    {
        public List<List<string>> Pages { get; set; } = new List<List<string>>();
        public string Watermark { get; set; }
        public float WatermarkSize { get; set; }
    }

    public class PrintingSystemBase
    {
        readonly Func<ReportDocument> render;
        readonly List<ICommandHandler> handlers = new List<ICommandHandler>();

        internal PrintingSystemBase(Func<ReportDocument> render)
        {
            this.render = render;
        }

        public ExportOptions ExportOptions { get; } = new ExportOptions();

        /// <summary>The document last created, which a viewer shows.</summary>
        internal ReportDocument Document { get; private set; }
        internal IPrintControl PrintControl { get; set; }
        internal event EventHandler DocumentChanged;

        internal void CreateDocument()
        {
            Document = render();
            DocumentChanged?.Invoke(this, EventArgs.Empty);
        }

        internal DialogResult PrintDialog()
        {
            ReportDocument document = render();
            return XtraMessageBox.Show($"Drukować dokument ({document.Pages.Count} str.)?", "Drukowanie", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
        }

        public void AddCommandHandler(ICommandHandler handler) => handlers.Add(handler);

        /// <summary>Runs a command through the handlers added last first, until one handles it; printing is the default.</summary>
        public void ExecCommand(PrintingSystemCommand command, object[] args)
        {
            bool handled = false;
            for (int i = handlers.Count - 1; i >= 0 && !handled; i--)
                if (handlers[i].CanHandleCommand(command, PrintControl))
                    handlers[i].HandleCommand(command, args, PrintControl, ref handled);
            // A command that no handler takes, other than Print, does nothing in this stub,
            // whereas DevExpress carries out the command itself, such as exporting or closing the
            // preview.
            if (!handled && command == PrintingSystemCommand.Print)
                PrintDialog();
        }

        public void ExportToPdf(string path) => Export(DocumentKind.Pdf, path);
        public void ExportToPdf(Stream stream) => Export(DocumentKind.Pdf, stream);
        public void ExportToXlsx(Stream stream) => Export(DocumentKind.Xlsx, stream);
        public void ExportToRtf(Stream stream) => Export(DocumentKind.Rtf, stream);
        public void ExportToHtml(Stream stream) => Export(DocumentKind.Html, stream);
        public void ExportToDocx(Stream stream) => Export(DocumentKind.Docx, stream);
        /// <summary>
        /// The DOCX options are ignored in this stub, unlike DevExpress, which applies settings
        /// such as table layout and floating pictures to the exported file.
        /// </summary>
        public void ExportToDocx(Stream stream, DocxExportOptions options) => ExportToDocx(stream);

        internal void Export(DocumentKind kind, string path)
        {
            using (var stream = File.Create(path))
                Export(kind, stream);
        }

        void Export(DocumentKind kind, Stream stream)
        {
            ReportDocument document = render();
            // Only the open password reaches the PDF writer here, so the permission options are
            // not applied, unlike DevExpress.
            if (kind == DocumentKind.Pdf)
                TextDocuments.WritePdf(document, ExportOptions.Pdf.PasswordSecurityOptions.OpenPassword, stream);
            else
                TextDocuments.Write(kind, TextDocuments.Lines(document), stream);
        }
    }
}

namespace DevExpress.XtraPrinting.Caching
{
    public class FileDocumentStorage
    {
        public FileDocumentStorage(string directory)
        {
            Directory = directory;
        }

        internal string Directory { get; }
    }

    /// <summary>Keeps a report's document in files of its storage folder; its printing system exports what is stored there.</summary>
    public class CachedReportSource
    {
        readonly string documentFile;

        public CachedReportSource(XtraReport report, FileDocumentStorage storage)
        {
            Report = report;
            documentFile = Path.Combine(storage.Directory, "document.json");
            PrintingSystem = new PrintingSystemBase(Load);
        }

        public XtraReport Report { get; set; }
        public PrintingSystemBase PrintingSystem { get; }

        public void CreateDocument()
        {
            Store();
            PrintingSystem.CreateDocument();
        }

        void Store()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(documentFile));
            File.WriteAllText(documentFile, JsonConvert.SerializeObject(Report.Render()));
        }

        ReportDocument Load()
        {
            if (!File.Exists(documentFile))
                Store();
            return JsonConvert.DeserializeObject<ReportDocument>(File.ReadAllText(documentFile));
        }
    }
}

namespace DevExpress.XtraPrinting.Export
{
    /// <summary>MAPI is a Windows mail client, which this machine has not: sending through it fails.</summary>
    public class EmailSender
    {
        public EmailSender(Control control)
        {
        }

        public void SendViaMAPI(string[] files, EmailOptions options, IntPtr handle)
        {
            throw new NotSupportedException("Brak klienta poczty MAPI.");
        }
    }
}

namespace DevExpress.XtraPrinting.Drawing
{
    public enum DirectionMode { Horizontal, ForwardDiagonal, Vertical, BackwardDiagonal }
}
