/*
 * Joins DOCX streams into one rich-edit document that SaveDocument writes to disk. The first
 * stream becomes the base document, and each later stream is appended after a page break.
 */
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit;
using System.IO;

namespace Sage.PL.Reports
{
    public class DocxMergeServer : IFileMergeServer
    {
        public int ObjectToMergeCount { get; set; }
        public object ExportFormat { get; set; }
        DevExpress.XtraRichEdit.RichEditDocumentServer documentServer;
        private bool firstPage = true;
        public DocxMergeServer()
        {
            documentServer = new RichEditDocumentServer();
        }
        public void AppendDocument(MemoryStream stream, string personalData)
        {
            // firstPage is true only until the first load, so the first call replaces the empty
            // document instead of appending to it.
            if (firstPage)
            {
                documentServer.LoadDocument(stream, DocumentFormat.OpenXml);
                firstPage = false;
            }
            else
            {
                // The form feed character inserts a page break, so each appended document starts
                // on a new page.
                documentServer.Document.AppendText("\f");
                documentServer.Document.AppendDocumentContent(stream, DocumentFormat.OpenXml);
            }
        }

        /// <summary>
        /// The path is ignored; this overload behaves exactly like the two-argument one.
        /// </summary>
        public void AppendDocument(MemoryStream stream, string personalData, string path)
        {
            AppendDocument(stream, personalData);
        }

        public void SaveDocument(string path)
        {
            documentServer.SaveDocument(path, DocumentFormat.OpenXml);
        }
    }
}
