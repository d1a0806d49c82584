// Example host program for Sage.PL.Reports: it does the host's part (its callbacks, its data files) and runs the one job named by its first argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DevExpress.XtraPrinting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sage.PL.Reports;
using Sage.PL.Reports.UI;

namespace Sage.PL.Reports.Example
{
    /// <summary>
    /// One employee record of a list file: JsonConvert maps the JSON keys ID, Imie, Nazwisko,
    /// Stanowisko and Wynagrodzenie onto these properties by name, and Merge reads the report
    /// object back as a list of them.
    /// </summary>
    public class Pracownik
    {
        public int ID { get; set; }
        public string Imie { get; set; }
        public string Nazwisko { get; set; }
        public string Stanowisko { get; set; }
        public decimal Wynagrodzenie { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Local ports the mail callback points the library at: SmtpPort becomes
        /// MailSecureParameters.PORT and GraphPort goes into the Graph sendMail endpoint, both on
        /// 127.0.0.1.
        /// </summary>
        const int SmtpPort = 2525;
        const int GraphPort = 8025;
        /// <summary>
        /// Working folder under the system temp path, created in Main; it receives the data-file
        /// copies handed to the library and the copies made by Keep, and it serves as ExportPath.
        /// </summary>
        static readonly string Output = Path.Combine(Path.GetTempPath(), "Sage.PL.Reports.Example");
        /// <summary>
        /// The answer of both permission callbacks; false only when --no-permission is on the
        /// command line.
        /// </summary>
        static bool permitted = true;
        /// <summary>
        /// Set by the email job before it runs and read when the library raises
        /// GetMailSecureParameters: "smtp" and "graph" each switch on one transport, and any other
        /// value leaves both flags false.
        /// </summary>
        static string mailMode = "";

        [STAThread]
        public static void Main(string[] args)
        {
            // Flags are read before they are filtered out, so they may stand anywhere among the
            // arguments; afterwards args holds only positional arguments and args[0] is the job
            // name.
            permitted = !args.Contains("--no-permission");
            bool cached = args.Contains("--cached");
            args = args.Where(a => !a.StartsWith("--")).ToArray();
            Directory.CreateDirectory(Output);
            // The callbacks are registered before any job, since the library raises them while a
            // job runs.
            SubscribeHost();
            ReportManager.ServerName = "localhost";
            ReportManager.DBName = "Kadry";
            try
            {
                Run(args, cached);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd: " + ex.Message);
            }
        }

        static void Run(string[] args, bool cached)
        {
            // Positional layout per job: preview, print, personal-files and hsys take a .repx and
            // then data files; tabbed and email take a mode, a .repx and data; export takes a
            // format, a .repx, an output path and data; merge takes a format, a .repx, an output
            // path and one list file.
            switch (args[0])
            {
                case "init":
                    ReportManager.Initialize();
                    Console.WriteLine("Initialize: OK");
                    break;
                case "preview":
                    Show(ReportManager.GetReportViewerControl(Parameters(args[1], args.Skip(2))));
                    break;
                case "tabbed":
                    Show(Tabbed(args[1], args[2], args.Skip(3)));
                    break;
                case "print":
                    Console.WriteLine("PrintReport: " + ReportManager.PrintReport(Parameters(args[1], args.Skip(2))));
                    break;
                case "export":
                    // For export the data files start at args[4]; e.g. "export pdf lista.repx
                    // wynik.pdf pracownicy.json" gives the report lista.repx, the output wynik.pdf
                    // and one list file.
                    ReportParams export = Parameters(args[2], args.Skip(4));
                    export.Nazwa_pliku_wynikowego = Path.GetFullPath(args[3]);
                    export.IsCachedReportSource = cached;
                    // rtf has its own call; any other format names an action, e.g. "pdf" becomes
                    // EXPORTPDF, and a name with no such member makes Enum.Parse throw
                    // ArgumentException, which Main reports.
                    if (args[1] == "rtf")
                        ReportManager.ExportSingleReportToRTF(export);
                    else
                        ReportManager.ReportHiddenActions(export, (ReportManager.EnumRepxActions)Enum.Parse(typeof(ReportManager.EnumRepxActions), "EXPORT" + args[1].ToUpper()));
                    // FileInfo.Length reads the written file, so a missing output raises
                    // FileNotFoundException here.
                    Console.WriteLine("Zapisano: " + export.Nazwa_pliku_wynikowego + " (" + new FileInfo(export.Nazwa_pliku_wynikowego).Length + " B)");
                    break;
                case "email":
                    // mailMode must be set before the call, because the GetMailSecureParameters
                    // callback reads it while sending.
                    mailMode = args[1];
                    Console.WriteLine("ReportHiddenActions: " + ReportManager.ReportHiddenActions(Parameters(args[2], args.Skip(3)), ReportManager.EnumRepxActions.SENDSAFETYBYEMAIL));
                    break;
                case "personal-files":
                    ReportKit.SendToPersonalFiles(Parameters(args[1], args.Skip(2)));
                    break;
                case "hsys":
                    ReportKit.SendToHSYS(Parameters(args[1], args.Skip(2)));
                    break;
                case "designer":
                    new ReportManager().ShowDesigner();
                    break;
                case "compile":
                    // CompileReportCode is given no path, so the file to compile is set through
                    // ReportOpeningLocation.Path first.
                    ReportOpeningLocation.Path = Path.GetFullPath(args[1]);
                    ReportObjects compiled = new ReportCompiler().CompileReportCode(true, false);
                    // A null ReportDataSource prints as an empty name rather than failing.
                    Console.WriteLine("CompileReportCode: raport " + compiled.Report.Name + ", źródło danych " + compiled.ReportDataSource?.GetType().Name + ", formaty eksportu: " + string.Join(", ", compiled.ExportFormats.Select(f => f.GetType().Name)));
                    Console.WriteLine("GetReport: źródło danych " + new ReportWithDataSource().GetReport(Path.GetFullPath(args[1])).DataSource?.GetType());
                    break;
                case "merge":
                    Merge(args[1], args[2], args[3], args[4]);
                    break;
                default:
                    Console.WriteLine("Nieznane zadanie: " + args[0]);
                    break;
            }
        }

        static void SubscribeHost()
        {
            ReportParams.CheckingPermissionsToSendPersonalFiles += () => permitted;
            ReportParams.CheckingPermissionsToHSYS += () => permitted;
            // Reads poczta.json from the program's Data folder on every call and takes the first
            // object whose ID matches; an unknown ID gives a MailEmployeeParameters with a null
            // address and password.
            ReportParams.GetEmployeeMail += id =>
            {
                JObject mail = JArray.Parse(File.ReadAllText(DataFile("poczta.json"))).OfType<JObject>().FirstOrDefault(x => (int)x["ID"] == id);
                return mail == null ? new MailEmployeeParameters() : new MailEmployeeParameters() { EmailEmployee = (string)mail["Email"], Password = (string)mail["Haslo"] };
            };
            ReportParams.GetMailSecureParameters += () =>
            {
                // All values are static properties, so the settings live in these assignments and
                // the returned instance carries nothing itself.
                MailSecureParameters.IsSecuredMailAllowed = true;
                MailSecureParameters.IsSMTP = mailMode == "smtp";
                MailSecureParameters.IsMSGraphOauth = mailMode == "graph";
                MailSecureParameters.IsPassword = true;
                MailSecureParameters.HOST = "127.0.0.1";
                MailSecureParameters.PORT = SmtpPort;
                MailSecureParameters.MailAddress = "kadry@firma.example";
                MailSecureParameters.Name = "Dział kadr";
                MailSecureParameters.MailTitle = "Lista płac";
                MailSecureParameters.MailBody = "W załączniku lista płac zabezpieczona hasłem.";
                Properties.Settings.Default.MSGraphSendMailEndpoint = "http://127.0.0.1:" + GraphPort + "/v1.0/me/sendMail";
                return new MailSecureParameters();
            };
            // The token is built from the requested scope, e.g. scope "Mail.Send" gives
            // "token-hosta-Mail.Send".
            ReportParams.GetAccessToken += scope => "token-hosta-" + scope;
            // Both delivery callbacks keep a copy of the PDF in Output and report success through
            // Keep.
            ReportParams.SendPdfFileToPersonalFiles += (path, id, name, signed) => Keep("e-Teczka", path, $"pracownik {id}, raport {name}, podpisany {signed}");
            ReportParams.SendPdfFileToHSYS += (path, id, identifier) => Keep("HSYS", path, $"pracownik {id}, identyfikator {identifier}");
        }

        /// <summary>
        /// Copies the file into Output under its own name, overwriting an earlier copy of the same
        /// name, prints where it went and always returns true; a missing source makes File.Copy
        /// throw.
        /// </summary>
        static bool Keep(string sink, string path, string what)
        {
            string copy = Path.Combine(Output, Path.GetFileName(path));
            File.Copy(path, copy, true);
            Console.WriteLine($"{sink}: {copy} ({what})");
            return true;
        }

        /// <summary>A list file (JSON array) gives report objects (Mode 1); other files are per-employee data files (Mode 0), handed over as copies since the library deletes them.</summary>
        static ReportParams Parameters(string repx, IEnumerable<string> data)
        {
            var parameters = new ReportParams() { ReportPath = Path.GetFullPath(repx), RaportName = "Lista płac", ExportPath = Output };
            List<string> files = data.ToList();
            // Mode 1 needs exactly one file whose text starts with '[' after leading whitespace;
            // two or more files, no file or a single JSON object all go to Mode 0. The file is
            // read here and read again for deserialization.
            if (files.Count == 1 && File.ReadAllText(files[0]).TrimStart().StartsWith("["))
            {
                List<Pracownik> employees = JsonConvert.DeserializeObject<List<Pracownik>>(File.ReadAllText(files[0]));
                parameters.Mode = 1;
                parameters.ReportObject = employees;
                parameters.TabNames = employees.Select(x => x.Imie + " " + x.Nazwisko).ToArray();
                parameters.EmployeeIDs = employees.Select(x => x.ID).ToArray();
                // E.g. the employee with ID 7 gets the identifier LP-7 and a tab named after its
                // first name and surname.
                parameters.FileIdentifiers = employees.Select(x => "LP-" + x.ID).ToArray();
                return parameters;
            }
            // An .xml file contributes the child elements of the root's Pracownik element as a
            // name/value object, and a repeated element name makes ToDictionary throw; any other
            // file is parsed as one JSON object.
            List<JObject> records = files.Select(f => f.EndsWith(".xml")
                ? JObject.FromObject(XDocument.Load(f).Root.Element("Pracownik").Elements().ToDictionary(e => e.Name.LocalName, e => e.Value))
                : JObject.Parse(File.ReadAllText(f))).ToList();
            // The copies get fresh GUID names with the original extension, so equal file names
            // from different folders do not collide.
            parameters.FilesList = files.Select(f => { string copy = Path.Combine(Output, Guid.NewGuid() + Path.GetExtension(f)); File.Copy(f, copy); return copy; }).ToList();
            parameters.TabNames = records.Select(x => x["Imie"] + " " + x["Nazwisko"]).ToArray();
            // From XML every value arrives as a string, e.g. "12", which the (int) conversion of
            // the token turns into 12.
            parameters.EmployeeIDs = records.Select(x => (int)x["ID"]).ToArray();
            parameters.FileIdentifiers = files.Select(Path.GetFileNameWithoutExtension).ToArray();
            return parameters;
        }

        /// <summary>
        /// "xml" builds a TabbedDocViewer directly from the parameters; "view" moves the list into
        /// viewControlParametr and clears ReportObject before handing the parameters over; any
        /// other mode passes them to the library unchanged.
        /// </summary>
        static Control Tabbed(string input, string repx, IEnumerable<string> data)
        {
            ReportParams parameters = Parameters(repx, data);
            if (input == "xml")
            {
                var xmlViewer = new TabbedDocViewer() { Dock = DockStyle.Fill };
                xmlViewer.InitializeReportParams(parameters);
                return xmlViewer;
            }
            if (input == "view")
            {
                parameters.viewControlParametr = parameters.ReportObject;
                parameters.ReportObject = null;
            }
            return ReportManager.GetReportTabbedViewerControl(parameters);
        }

        static void Merge(string format, string repx, string output, string list)
        {
            // Any format other than "pdf" is merged as DOCX.
            IFileMergeServer merger = format == "pdf" ? (IFileMergeServer)new PdfMergeServer() : new DocxMergeServer();
            // The list file must be a JSON array, so that Parameters takes Mode 1 and fills
            // ReportObject with a List<Pracownik>.
            ReportParams all = Parameters(repx, new[] { list });
            foreach (object employee in (List<Pracownik>)all.ReportObject)
            {
                // Each employee gets its own parameters copy holding a one-element list, so the
                // merged document has one report per employee, appended in list order with the
                // surname passed along.
                var parameters = new ReportParams(all, false) { ReportObject = new List<Pracownik>() { (Pracownik)employee } };
                using (var stream = new MemoryStream())
                {
                    ReportKit.ExportFile(ReportKit.LoadSingleReport(parameters), format == "pdf" ? PrintingSystemCommand.ExportPdf : PrintingSystemCommand.ExportDocx, stream);
                    merger.AppendDocument(stream, ((Pracownik)employee).Nazwisko);
                }
            }
            merger.SaveDocument(Path.GetFullPath(output));
            Console.WriteLine("Zapisano: " + Path.GetFullPath(output));
        }

        static void Show(Control control)
        {
            // The control fills the form; a viewer's Close event closes the form, and
            // Application.Run blocks until the form is closed.
            var form = new Form() { Text = "Sage.PL.Reports — przykład", Size = new System.Drawing.Size(1000, 700) };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            if (control is ReportViewer viewer)
                viewer.Close += (s, e) => form.Close();
            if (control is TabbedDocViewer tabbed)
            {
                tabbed.Close += (s, e) => form.Close();
                // The tab names are printed before the form appears.
                Console.WriteLine("Karty: " + string.Join(", ", tabbed.tab_reports.TabPages.Cast<TabPage>().Select(p => p.Text)));
            }
            Application.Run(form);
        }

        /// <summary>
        /// Resolves against the executable's folder, not the current directory.
        /// </summary>
        static string DataFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name);
    }
}
