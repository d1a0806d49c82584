// Stand-in for DevExpress XtraReports 20.2 (DevExpress.XtraReports.UI): the report model, its layout files and its plain text rendering.
// A layout file (.repx) here is C# source: one class deriving from XtraReport whose constructor sets the layout up.
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DevExpress.DataAccess.Json;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Drawing;
using Newtonsoft.Json.Linq;

namespace DevExpress.XtraReports.UI
{
    public class Band : Component
    {
        public string Name { get; set; }
    }

    public class DetailBand : Band
    {
    }

    public class DetailReportBand : Band
    {
        public string DataMember { get; set; } = "";
    }

    public class XRWatermark
    {
        public string Text { get; set; } = "";
        public Font Font { get; set; } = new Font(FontFamily.GenericSansSerif, 36);
        public bool ShowBehind { get; set; } = true;
        public DirectionMode TextDirection { get; set; }
        public Color ForeColor { get; set; } = Color.Gray;
    }

    public class XtraReport : Component
    {
        const int LinesPerPage = 45;
        static readonly Dictionary<string, Type> compiledLayouts = new Dictionary<string, Type>();

        public XtraReport()
        {
            PrintingSystem = new PrintingSystemBase(Render);
        }

        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string ScriptsSource { get; set; } = "";
        public string[] ScriptReferences { get; set; } = new string[0];
        public List<Band> Bands { get; } = new List<Band>();
        public object DataSource { get; set; }
        public object Tag { get; set; }
        public XRWatermark Watermark { get; } = new XRWatermark();
        public bool DrawWatermark { get; set; }
        public PrintingSystemBase PrintingSystem { get; }
        public ExportOptions ExportOptions => PrintingSystem.ExportOptions;

        public void CreateDocument() => PrintingSystem.CreateDocument();
        public DialogResult PrintDialog() => PrintingSystem.PrintDialog();

        public void ExportToPdf(string path) => PrintingSystem.ExportToPdf(path);
        public void ExportToPdf(Stream stream) => PrintingSystem.ExportToPdf(stream);
        public void ExportToXlsx(string path) => PrintingSystem.Export(DocumentKind.Xlsx, path);
        /// <summary>
        /// The options are ignored in this stub, unlike DevExpress, which applies them to the
        /// export; the same holds for the Rtf and Docx overloads that take options.
        /// </summary>
        public void ExportToXlsx(string path, XlsxExportOptions options) => ExportToXlsx(path);
        public void ExportToXlsx(Stream stream) => PrintingSystem.ExportToXlsx(stream);
        public void ExportToRtf(Stream stream) => PrintingSystem.ExportToRtf(stream);
        public void ExportToRtf(Stream stream, RtfExportOptions options) => ExportToRtf(stream);
        public void ExportToRtf(string path, RtfExportOptions options) => PrintingSystem.Export(DocumentKind.Rtf, path);
        public void ExportToHtml(Stream stream) => PrintingSystem.ExportToHtml(stream);
        public void ExportToHtml(string path) => PrintingSystem.Export(DocumentKind.Html, path);
        public void ExportToDocx(Stream stream) => PrintingSystem.ExportToDocx(stream);
        public void ExportToDocx(Stream stream, DocxExportOptions options) => ExportToDocx(stream);
        public void ExportToDocx(string path, DocxExportOptions options) => PrintingSystem.Export(DocumentKind.Docx, path);

        /// <summary>Writes the layout as C# source: a namespace, then the report class, whose opening brace is the file's second '{'.</summary>
        public void SaveLayout(string path)
        {
            string className = string.IsNullOrEmpty(Name) ? "XtraReport1" : Name;
            var fields = new StringBuilder();
            var setup = new StringBuilder();
            foreach (Band band in Bands)
            {
                string type = "DevExpress.XtraReports.UI." + band.GetType().Name;
                fields.AppendLine($"        private {type} {band.Name};");
                setup.AppendLine($"            this.{band.Name} = new {type}();");
                setup.AppendLine($"            this.{band.Name}.Name = {Literal(band.Name)};");
                if (band is DetailReportBand detailReport)
                    setup.AppendLine($"            this.{band.Name}.DataMember = {Literal(detailReport.DataMember)};");
            }
            string bands = string.Join(", ", Bands.Select(b => "this." + b.Name));
            File.WriteAllText(path,
                "namespace Reports\r\n{\r\n" +
                $"    public class {className} : DevExpress.XtraReports.UI.XtraReport\r\n    {{\r\n" +
                fields +
                $"\r\n        public {className}()\r\n        {{\r\n" +
                setup +
                $"            this.Bands.AddRange(new DevExpress.XtraReports.UI.Band[] {{ {bands} }});\r\n" +
                $"            this.Name = {Literal(Name)};\r\n" +
                $"            this.DisplayName = {Literal(DisplayName)};\r\n" +
                $"            this.ScriptsSource = {Literal(ScriptsSource)};\r\n" +
                $"            this.ScriptReferences = new string[] {{ {string.Join(", ", ScriptReferences.Select(Literal))} }};\r\n" +
                "        }\r\n    }\r\n}\r\n");
        }

        public void LoadLayout(string path)
        {
            using (var stream = File.OpenRead(path))
                LoadLayout(stream);
        }

        public void LoadLayout(Stream stream)
        {
            XtraReport layout = Create(new StreamReader(stream).ReadToEnd());
            Name = layout.Name;
            DisplayName = layout.DisplayName;
            ScriptsSource = layout.ScriptsSource;
            ScriptReferences = layout.ScriptReferences;
            Bands.Clear();
            Bands.AddRange(layout.Bands);
        }

        public static XtraReport FromFile(string path, bool loadState) => Create(File.ReadAllText(path));

        static XtraReport Create(string source)
        {
            Type type;
            lock (compiledLayouts)
            {
                if (!compiledLayouts.TryGetValue(source, out type))
                {
                    var parameters = new CompilerParameters { GenerateInMemory = true };
                    parameters.ReferencedAssemblies.Add("System.dll");
                    parameters.ReferencedAssemblies.Add(typeof(XtraReport).Assembly.Location);
                    CompilerResults results = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
                    if (results.Errors.HasErrors)
                        throw new InvalidOperationException("Nieprawidłowy plik układu raportu: " + string.Join("; ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ErrorText)));
                    type = results.CompiledAssembly.GetTypes().First(t => typeof(XtraReport).IsAssignableFrom(t));
                    compiledLayouts[source] = type;
                }
            }
            return (XtraReport)Activator.CreateInstance(type);
        }

        static string Literal(string text)
        {
            return "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t") + "\"";
        }

        /// <summary>Plain rendering: the title, one line per data row, the watermark on every page while it is drawn.</summary>
        internal ReportDocument Render()
        {
            // The layout's bands and controls play no part in this stub: each data row becomes one
            // line of its property values, and pages are cut every 45 lines, whereas DevExpress
            // lays out the bands' controls to the page size.
            var lines = new List<string> { string.IsNullOrEmpty(DisplayName) ? Name : DisplayName };
            IEnumerable rows = DataSource is JsonDataSource json ? json.Rows : DataSource as IEnumerable;
            if (rows != null && !(rows is string))
                foreach (object row in rows)
                    lines.Add(row is JObject item
                        ? string.Join(", ", item.Properties().Select(p => p.Value.ToString()))
                        : string.Join(", ", row.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => Convert.ToString(p.GetValue(row)))));
            var document = new ReportDocument { Watermark = DrawWatermark ? Watermark.Text : null, WatermarkSize = Watermark.Font.Size };
            for (int i = 0; i < lines.Count; i += LinesPerPage)
                document.Pages.Add(lines.Skip(i).Take(LinesPerPage).ToList());
            return document;
        }
    }
}
