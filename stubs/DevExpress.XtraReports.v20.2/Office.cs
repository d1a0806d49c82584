// Stand-in for DevExpress Office 20.2 (XtraRichEdit's document server, Pdf's document processor and signature) and DataAccess's JSON data source:
// the members Sage.PL.Reports calls, doing their work through PdfSharpCore, DocumentFormat.OpenXml and Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DevExpress.XtraPrinting;
using Newtonsoft.Json.Linq;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat { Undefined, PlainText, Rtf, OpenXml }

    public class RichEditDocumentServer : IDisposable
    {
        public API.Native.Document Document { get; } = new API.Native.Document();

        /// <summary>
        /// Any format other than OpenXml goes to the RTF reader, so a PlainText stream is parsed as
        /// RTF, whereas DevExpress loads it as plain text; SaveDocument likewise writes RTF for it.
        /// </summary>
        public void LoadDocument(Stream stream, DocumentFormat format)
        {
            Document.Paragraphs.Clear();
            Document.AppendDocumentContent(stream, format);
        }

        public void SaveDocument(string path, DocumentFormat format)
        {
            using (var stream = File.Create(path))
                SaveDocument(stream, format);
        }

        public void SaveDocument(Stream stream, DocumentFormat format) => TextDocuments.Write(API.Native.Document.Kind(format), Document.Paragraphs, stream);

        public void Dispose()
        {
        }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public class Document
    {
        internal List<string> Paragraphs { get; } = new List<string>();

        public void AppendText(string text) => Paragraphs.Add(text);

        public void AppendDocumentContent(Stream stream, DocumentFormat format) => Paragraphs.AddRange(TextDocuments.Read(Kind(format), stream));

        internal static DocumentKind Kind(DocumentFormat format) => format == DocumentFormat.OpenXml ? DocumentKind.Docx : DocumentKind.Rtf;
    }
}

namespace DevExpress.Pdf
{
    public class PdfDocumentProcessor : IDisposable
    {
        public PdfDocument Document { get; private set; }

        public void CreateEmptyDocument(string path) => Document = new PdfDocument();

        /// <summary>
        /// detachStream is ignored here and the file is always read fully into memory first,
        /// whereas DevExpress keeps the file open when detachStream is false.
        /// </summary>
        public void LoadDocument(string path, bool detachStream)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                LoadDocument(stream, true);
        }

        public void LoadDocument(Stream stream, bool detachStream)
        {
            Document = new PdfDocument();
            AppendDocument(stream);
        }

        /// <summary>Adds the pages of another PDF document.</summary>
        public void AppendDocument(Stream stream)
        {
            using (PdfDocument source = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
                foreach (PdfPage page in source.Pages)
                    Document.AddPage(page);
        }

        public void SaveDocument(string path) => Document.Save(path);

        public void Dispose() => Document?.Dispose();
    }

    public class PdfSignature
    {
        public PdfSignature(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        public X509Certificate2 Certificate { get; }
        public string ContactInfo { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
    }
}

namespace DevExpress.DataAccess.Json
{
    public class UriJsonSource
    {
        public UriJsonSource(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>Rows of a JSON file: the elements of its top array, or its one object.</summary>
    public class JsonDataSource
    {
        public UriJsonSource JsonSource { get; set; }
        internal List<JObject> Rows { get; private set; } = new List<JObject>();

        public void Fill()
        {
            Uri uri = JsonSource.Uri;
            JToken json = JToken.Parse(File.ReadAllText(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString));
            Rows = json is JArray array ? array.OfType<JObject>().ToList() : new List<JObject> { (JObject)json };
        }
    }
}
