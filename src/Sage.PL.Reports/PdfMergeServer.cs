/*
 * Merges PDF streams in one of two ways. The two-argument AppendDocument builds the result in
 * memory for SaveDocument to write. The three-argument overload instead reopens, appends to and
 * saves the file at path on every call. Both ways share the firstPage flag, so after one call of
 * either kind the other also appends rather than starting anew.
 */
using DevExpress.Pdf;
using System.IO;
using DevExpress.XtraPrinting.Export;
using DevExpress.XtraPrinting;
using System.Windows.Forms;

namespace Sage.PL.Reports
{
    public class PdfMergeServer : IFileMergeServer
    {
        public int ObjectToMergeCount { get; set; }
        public object ExportFormat { get; set; }
        PdfDocumentProcessor pdfDocumentProcessor;
        private bool firstPage = true;
        public PdfMergeServer()
        {
            pdfDocumentProcessor = new PdfDocumentProcessor();
        }
        public void AppendDocument(MemoryStream stream, string personalData)
        {
            if (firstPage)
            {
                pdfDocumentProcessor.LoadDocument(stream, true);
                firstPage = false;
            }
            else
            {
                pdfDocumentProcessor.AppendDocument(stream);
            }
        }
        public void AppendDocument(MemoryStream stream, string personalData, string path)
        {
            using (PdfDocumentProcessor processor = new PdfDocumentProcessor())
            {
                if (firstPage)
                {
                    // The first call creates a new empty PDF at path, and later calls load the
                    // file that earlier calls saved.
                    processor.CreateEmptyDocument(path);
                    firstPage = false;
                }
                else
                {
                    processor.LoadDocument(path, true);
                }
                processor.AppendDocument(stream);
                processor.SaveDocument(path);
            }
        }
        public void SaveDocument(string path)
        {
            // Nothing is written if no document has been loaded into the in-memory processor.
            if (pdfDocumentProcessor.Document != null)
            {
                pdfDocumentProcessor.SaveDocument(path);
            }
        }
    }
}
