// Test helpers: the host's part that the tests share (callbacks on ReportParams, data files, dialog answers) and readers of the outputs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sage.PL.Reports.Example;
using UglyToad.PdfPig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sage.PL.Reports.Tests
{
    /// <summary>
    /// Base of every test class. The static constructor subscribes the host callbacks on
    /// ReportParams once per process, and each handler calls through a static field. Each instance
    /// constructor resets those fields to defaults, so a test can swap one behaviour by assigning a
    /// field without resubscribing. Dispose stops the message-box timer and deletes the test's Work
    /// folder.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
        public static readonly string Repx = Path.Combine(Data, "ListaPlac.repx");

        /// <summary>
        /// These statics are shared by all test classes; that works only because the assembly
        /// attribute turns off parallel test runs.
        /// </summary>
        protected static bool Permitted;
        protected static Func<int, MailEmployeeParameters> EmployeeMail;
        protected static Func<string, string> AccessToken;
        protected static Func<object, string, DialogResult> Reply;
        /// <summary>
        /// Holds the text of each XtraDialog content (or its type name when it is not a string),
        /// plus "MessageBox: " and the caption of each message box the timer closed.
        /// </summary>
        protected static readonly List<string> Messages = new List<string>();
        /// <summary>
        /// One entry per PDF handed to the personal-files or HSYS callback, with the PDF's text at
        /// the end.
        /// </summary>
        protected static readonly List<string> Handed = new List<string>();

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own fresh folder.
        /// </summary>
        protected readonly string Work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sage-tests-" + Guid.NewGuid())).FullName;
        readonly Timer messageBoxes = CloseMessageBoxes();

        static HostTest()
        {
            // Added once for the whole run; reading Permitted at call time lets a test deny
            // permission by setting the field.
            ReportParams.CheckingPermissionsToSendPersonalFiles += () => Permitted;
            ReportParams.CheckingPermissionsToHSYS += () => Permitted;
            ReportParams.GetEmployeeMail += id => EmployeeMail(id);
            ReportParams.GetAccessToken += scope => AccessToken(scope);
            // Recorded as id|name|signed|text; returning true tells the library the hand-over
            // worked.
            ReportParams.SendPdfFileToPersonalFiles += (path, id, name, signed) => Hand($"{id}|{name}|{signed}|{Pdf(path)}");
            ReportParams.SendPdfFileToHSYS += (path, id, identifier) => Hand($"{id}|{identifier}|{Pdf(path)}");
        }

        protected HostTest()
        {
            Permitted = true;
            // Looks the employee up by ID in poczta.json. Single throws when there is no match or
            // more than one.
            EmployeeMail = id => JArray.Parse(File.ReadAllText(Path.Combine(Data, "poczta.json"))).Where(x => (int)x["ID"] == id)
                .Select(x => new MailEmployeeParameters() { EmailEmployee = (string)x["Email"], Password = (string)x["Haslo"] }).Single();
            AccessToken = scope => "token-" + scope;
            // By default a string ending in "?" is answered No and anything else OK, so questions
            // are declined and notices acknowledged.
            Reply = (content, caption) => content is string text && text.EndsWith("?") ? DialogResult.No : DialogResult.OK;
            Messages.Clear();
            Handed.Clear();
            // The hook records first and then defers to Reply, so a test that replaces Reply still
            // has its dialogs recorded.
            XtraDialog.Answer = (content, caption) =>
            {
                Messages.Add(content as string ?? content.GetType().Name);
                return Reply(content, caption);
            };
            // Makes the library read mail settings and signature configuration again at their
            // first use in each test, rather than keeping a previous test's values.
            ReloadSettings.ReloadMailSecureParameters = true;
            ReloadSettings.ReloadDigitalSignatureConfiguration = true;
        }

        public virtual void Dispose()
        {
            messageBoxes.Dispose();
            Directory.Delete(Work, true);
        }

        static bool Hand(string what)
        {
            Handed.Add(what);
            return true;
        }

        /// <summary>Report objects from the sample list (Mode 1).</summary>
        protected static ReportParams Mode1()
        {
            List<Pracownik> employees = JsonConvert.DeserializeObject<List<Pracownik>>(File.ReadAllText(Path.Combine(Data, "pracownicy.json")));
            return new ReportParams()
            {
                ReportPath = Repx,
                Mode = 1,
                ReportObject = employees,
                TabNames = employees.Select(x => x.Imie + " " + x.Nazwisko).ToArray(),
                EmployeeIDs = employees.Select(x => x.ID).ToArray(),
                FileIdentifiers = employees.Select(x => "LP-" + x.ID).ToArray(),
                RaportName = "Lista płac"
            };
        }

        /// <summary>Copies of per-employee data files (Mode 0): the library deletes the data files it is handed.</summary>
        protected ReportParams Mode0(params string[] files)
        {
            // Names and IDs come from the original files, but the library gets copies in Work,
            // because it deletes the files it is handed.
            List<JObject> records = files.Select(f => JObject.Parse(File.ReadAllText(Path.Combine(Data, f)))).ToList();
            return new ReportParams()
            {
                ReportPath = Repx,
                FilesList = files.Select(f => Copy(Path.Combine(Data, f))).ToList(),
                TabNames = records.Select(x => x["Imie"] + " " + x["Nazwisko"]).ToArray(),
                EmployeeIDs = records.Select(x => (int)x["ID"]).ToArray(),
                RaportName = "Lista płac"
            };
        }

        protected string Copy(string file)
        {
            // A GUID name keeps the copies of the same file apart and keeps the extension.
            string copy = Path.Combine(Work, Guid.NewGuid() + Path.GetExtension(file));
            File.Copy(file, copy);
            return copy;
        }

        protected static string Pdf(string path, string password = null) => Pdf(File.ReadAllBytes(path), password);

        protected static string Pdf(byte[] pdf, string password = null)
        {
            // A null password opens an unencrypted PDF; a missing or wrong password makes opening
            // fail, which the sending tests rely on.
            using (PdfDocument document = PdfDocument.Open(pdf, new ParsingOptions() { Password = password }))
                return string.Join("\n", document.GetPages().Select(p => p.Text));
        }

        /// <summary>The text of a DOCX, XLSX or RTF file, or of a PDF.</summary>
        protected static string Text(string path)
        {
            if (path.EndsWith(".pdf"))
                return Pdf(path);
            if (path.EndsWith(".rtf"))
                return File.ReadAllText(path);
            // Any other extension is read as a zip: .docx gives word/document.xml, and anything
            // else the first worksheet. Tags are replaced with spaces so only the text remains.
            using (ZipArchive zip = ZipFile.OpenRead(path))
            using (var reader = new StreamReader(zip.GetEntry(path.EndsWith(".docx") ? "word/document.xml" : "xl/worksheets/sheet1.xml").Open()))
                return Regex.Replace(reader.ReadToEnd(), "<[^>]+>", " ");
        }

        protected static Form Show(Control control)
        {
            var form = new Form() { Size = new System.Drawing.Size(900, 600) };
            control.Dock = DockStyle.Fill;
            form.Controls.Add(control);
            form.Show();
            // DoEvents lets the new form handle its pending messages before the caller looks at
            // it.
            Application.DoEvents();
            return form;
        }

        /// <summary>Closes the plain message boxes that the library shows, noting their captions.</summary>
        static Timer CloseMessageBoxes()
        {
            var timer = new Timer() { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // ToList copies the matches first, because closing a form changes
                // Application.OpenForms while it is being enumerated.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add("MessageBox: " + box.Text);
                    box.Close();
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Depth-first: the control itself, then every descendant.
        /// </summary>
        protected static IEnumerable<Control> All(Control control) => new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));

        /// <summary>What a viewer shows.</summary>
        protected static string Shown(Control viewer) => string.Join("\n", All(viewer).OfType<TextBox>().Select(t => t.Text));
    }
}
