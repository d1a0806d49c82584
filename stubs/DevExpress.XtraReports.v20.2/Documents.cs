// Stand-in for the DevExpress document writers: writes and reads the plain text documents of this stand-in
// (PDF through PdfSharpCore, DOCX and XLSX through DocumentFormat.OpenXml, RTF and HTML as plain text).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace DevExpress.XtraPrinting
{
    internal enum DocumentKind { Pdf, Rtf, Docx, Xlsx, Html }

    internal static class TextDocuments
    {
        /// <summary>The pages' lines, each page followed by its watermark while one is drawn.</summary>
        public static List<string> Lines(ReportDocument document)
        {
            return document.Pages.SelectMany(page => document.Watermark == null ? page : page.Concat(new[] { document.Watermark })).ToList();
        }

        /// <summary>
        /// Draws each page's lines as plain text at fixed 16-point steps from (40, 40), with no
        /// wrapping, plus the watermark rotated across the page. The DevExpress PDF export instead
        /// renders the report's controls.
        /// </summary>
        public static void WritePdf(ReportDocument document, string openPassword, Stream stream)
        {
            var pdf = new PdfDocument();
            var font = new XFont("DejaVu Sans", 10);
            foreach (List<string> lines in document.Pages)
            {
                PdfPage page = pdf.AddPage();
                using (XGraphics graphics = XGraphics.FromPdfPage(page))
                {
                    for (int i = 0; i < lines.Count; i++)
                        graphics.DrawString(lines[i], font, XBrushes.Black, new XPoint(40, 40 + i * 16), XStringFormats.TopLeft);
                    if (!string.IsNullOrEmpty(document.Watermark))
                    {
                        var center = new XPoint(page.Width / 2, page.Height / 2);
                        graphics.RotateAtTransform(-45, center);
                        graphics.DrawString(document.Watermark, new XFont("DejaVu Sans", document.WatermarkSize), XBrushes.LightGray, center, XStringFormats.Center);
                    }
                }
            }
            if (!string.IsNullOrEmpty(openPassword))
                pdf.SecuritySettings.UserPassword = openPassword;
            pdf.Save(stream, false);
        }

        public static void Write(DocumentKind kind, List<string> lines, Stream stream)
        {
            switch (kind)
            {
                case DocumentKind.Rtf:
                    var rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}");
                    foreach (string line in lines)
                        rtf.Append(line == "\f" ? @"\page" : string.Concat(line.Select(EscapeRtf)) + @"\par").Append("\r\n");
                    WriteText(rtf.Append("}").ToString(), stream);
                    break;
                case DocumentKind.Html:
                    WriteText("<html><head><meta charset=\"utf-8\"></head><body>" + string.Concat(lines.Select(l => "<p>" + WebUtility.HtmlEncode(l) + "</p>")) + "</body></html>", stream);
                    break;
                case DocumentKind.Docx:
                    using (var word = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
                        word.AddMainDocumentPart().Document = new W.Document(new W.Body(lines.Select(l => new W.Paragraph(new W.Run(l == "\f"
                            ? (OpenXmlElement)new W.Break { Type = W.BreakValues.Page }
                            : new W.Text(l) { Space = SpaceProcessingModeValues.Preserve })))));
                    break;
                // Writes one row per line in a single column on a sheet named "Raport". The
                // DevExpress XLSX export instead places cells by the report's control layout.
                case DocumentKind.Xlsx:
                    using (var excel = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                    {
                        WorkbookPart book = excel.AddWorkbookPart();
                        WorksheetPart sheet = book.AddNewPart<WorksheetPart>();
                        sheet.Worksheet = new S.Worksheet(new S.SheetData(lines.Select(l => new S.Row(new S.Cell { DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(l)) }))));
                        book.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Raport" }));
                    }
                    break;
            }
        }

        /// <summary>Reads the paragraphs of an RTF (its first group) or DOCX document.</summary>
        public static List<string> Read(DocumentKind kind, Stream stream)
        {
            if (kind == DocumentKind.Docx)
                using (var word = WordprocessingDocument.Open(stream, false))
                    return word.MainDocumentPart.Document.Body.Elements<W.Paragraph>().Select(p => p.InnerText).ToList();
            string text = new StreamReader(stream, Encoding.UTF8, false, 1024, true).ReadToEnd();
            var paragraphs = new List<string>();
            var current = new StringBuilder();
            int depth = 0, skipFrom = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                bool skipping = skipFrom > 0 && depth >= skipFrom;
                if (c == '{')
                    depth++;
                else if (c == '}')
                {
                    if (--depth < skipFrom)
                        skipFrom = 0;
                    if (depth == 0)
                        break;
                }
                else if (c == '\\' && i + 1 < text.Length && !char.IsLetter(text[i + 1]))
                {
                    char next = text[++i];
                    if (next == '*')
                        skipFrom = depth;
                    else if (next == '\'' && i + 2 < text.Length)
                    {
                        if (!skipping)
                            current.Append((char)Convert.ToInt32(text.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else if (!skipping && next != '\r' && next != '\n')
                        current.Append(next);
                }
                else if (c == '\\')
                {
                    int start = ++i;
                    while (i < text.Length && char.IsLetter(text[i])) i++;
                    string word = text.Substring(start, i - start);
                    int numberStart = i;
                    while (i < text.Length && (char.IsDigit(text[i]) || (text[i] == '-' && i == numberStart))) i++;
                    int number = i > numberStart ? int.Parse(text.Substring(numberStart, i - numberStart)) : 0;
                    if (i >= text.Length || text[i] != ' ')
                        i--;
                    if (word == "fonttbl" || word == "colortbl" || word == "stylesheet" || word == "info")
                        skipFrom = depth;
                    else if (skipping)
                        continue;
                    else if (word == "par" || word == "page")
                    {
                        paragraphs.Add(current.ToString());
                        current.Clear();
                    }
                    else if (word == "u")
                    {
                        current.Append((char)(short)number);
                        if (i + 1 < text.Length && text[i + 1] == '?')
                            i++;
                    }
                }
                else if (!skipping && c != '\r' && c != '\n')
                    current.Append(c);
            }
            if (current.Length > 0)
                paragraphs.Add(current.ToString());
            return paragraphs;
        }

        static string EscapeRtf(char c)
        {
            if (c == '\\' || c == '{' || c == '}')
                return "\\" + c;
            return c > 127 ? "\\u" + (short)c + "?" : c.ToString();
        }

        static void WriteText(string text, Stream stream)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
