/*
 * Tests of emailing each employee a password-protected PDF over SMTP or Graph, and of handing PDFs
 * to personal files and HSYS. LocalMailServer starts once on two free loopback ports and stores
 * each mail as a file in Mailbox. Mails reads those files back: .json files as Graph requests and
 * the rest as MIME messages. Each test empties the mailbox, points the Graph endpoint at the local
 * server, turns on SMTP and records every token scope requested. Configure switches the transport,
 * and MailSettings supplies the settings the host callback returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MailServer;
using Newtonsoft.Json.Linq;
using Sage.PL.Reports.Properties;
using Sage.PL.Reports.UI;
using Xunit;
using static Sage.PL.Reports.ReportManager;

namespace Sage.PL.Reports.Tests
{
    public class SendingTests : HostTest
    {
        static readonly string Mailbox = Path.Combine(Path.GetTempPath(), "sage-tests-mailbox");
        /// <summary>
        /// Static initializers run in textual order, so both ports are chosen before Server starts
        /// with them.
        /// </summary>
        static readonly int SmtpPort = FreePort();
        static readonly int GraphPort = FreePort();
        static readonly LocalMailServer Server = LocalMailServer.Start(SmtpPort, GraphPort, Mailbox);

        readonly List<string> scopes = new List<string>();

        public SendingTests()
        {
            // The mailbox is shared by all tests, so it is emptied before each one.
            foreach (string file in Directory.GetFiles(Mailbox))
                File.Delete(file);
            Settings.Default.MSGraphSendMailEndpoint = "http://127.0.0.1:" + GraphPort + "/v1.0/me/sendMail";
            Configure(smtp: true, graph: false);
            AccessToken = scope =>
            {
                scopes.Add(scope);
                return "token-testu";
            };
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped straight away so
            // the mail server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void Configure(bool smtp, bool graph)
        {
            // Removing before adding keeps MailSettings subscribed at most once, although every
            // test calls Configure on the same static event.
            ReportParams.GetMailSecureParameters -= MailSettings;
            ReportParams.GetMailSecureParameters += MailSettings;
            MailSecureParameters.IsSMTP = smtp;
            MailSecureParameters.IsMSGraphOauth = graph;
        }

        static MailSecureParameters MailSettings()
        {
            // Sets the static fields to the local server's account and address and returns a fresh
            // instance.
            MailSecureParameters.IsSecuredMailAllowed = true;
            MailSecureParameters.IsPassword = true;
            MailSecureParameters.HOST = "127.0.0.1";
            MailSecureParameters.PORT = SmtpPort;
            MailSecureParameters.MailUser = "kadry";
            MailSecureParameters.MailPassword = "haslo";
            MailSecureParameters.MailAddress = "kadry@firma.example";
            MailSecureParameters.Name = "Dział kadr";
            MailSecureParameters.MailTitle = "Lista płac";
            MailSecureParameters.MailBody = "W załączniku lista płac.";
            return new MailSecureParameters();
        }

        /// <summary>Each stored mail: its recipient and its PDF attachments.</summary>
        static List<Tuple<string, byte[][]>> Mails()
        {
            // Sorted by file name; the asserts rely on that order putting Anna's mail first.
            return Directory.GetFiles(Mailbox).OrderBy(f => f).Select(file =>
            {
                string content = File.ReadAllText(file);
                if (file.EndsWith(".json"))
                {
                    // A Graph request: the first recipient of message.toRecipients, and each
                    // attachment's Base64 contentBytes.
                    JObject message = (JObject)JObject.Parse(content)["message"];
                    return Tuple.Create((string)message["toRecipients"][0]["emailAddress"]["address"],
                        message["attachments"].Select(a => Convert.FromBase64String((string)a["contentBytes"])).ToArray());
                }
                // A MIME mail: the address in angle brackets on the To header, and for each
                // application/pdf part the Base64 body between the blank line and the next
                // boundary.
                return Tuple.Create(Regex.Match(content, "^To: .*<(.+)>", RegexOptions.Multiline).Groups[1].Value,
                    Regex.Matches(content, "Content-Type: application/pdf.*?\r\n\r\n(.*?)\r\n--", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                        .Cast<Match>().Select(m => Convert.FromBase64String(m.Groups[1].Value)).ToArray());
            }).ToList();
        }

        static void AssertMailedWithPasswords()
        {
            List<Tuple<string, byte[][]>> mails = Mails();
            Assert.Equal(new[] { "anna.kowalska@firma.example", "jan.nowak@firma.example" }, mails.Select(m => m.Item1));
            Assert.All(mails, m => Assert.Single(m.Item2));
            // The passwords are the Haslo values in poczta.json. Opening without a password, or
            // with another employee's password, must fail.
            Assert.Contains("1, Anna, Kowalska", Pdf(mails[0].Item2[0], "Anna-2026"));
            Assert.Contains("2, Jan, Nowak", Pdf(mails[1].Item2[0], "Jan-2026"));
            Assert.ThrowsAny<Exception>(() => Pdf(mails[0].Item2[0]));
            Assert.ThrowsAny<Exception>(() => Pdf(mails[1].Item2[0], "Anna-2026"));
            Assert.Contains("Wysyłanie wiadomości e-mail zakończyło się.", Messages);
        }

        [Fact]
        public void Smtp_sends_each_employee_their_data_file_report_under_their_password()
        {
            ReportManager.ReportHiddenActions(Mode0("pracownik1.json", "pracownik2.json"), EnumRepxActions.SENDSAFETYBYEMAIL);

            AssertMailedWithPasswords();
        }

        [Fact]
        public void Smtp_sends_each_employee_their_report_object_under_their_password()
        {
            ReportManager.ReportHiddenActions(Mode1(), EnumRepxActions.SENDSAFETYBYEMAIL);

            AssertMailedWithPasswords();
        }

        [Fact]
        public void Graph_sends_with_the_hosts_access_token()
        {
            Configure(smtp: false, graph: true);

            ReportManager.ReportHiddenActions(Mode1(), EnumRepxActions.SENDSAFETYBYEMAIL);

            AssertMailedWithPasswords();
            // One token is requested per mail, each with the Mail.Send scope.
            Assert.Equal(new[] { "Mail.Send", "Mail.Send" }, scopes);
        }

        [Fact]
        public void Graph_without_a_token_is_refused_and_the_user_may_stop_sending()
        {
            Configure(smtp: false, graph: true);
            AccessToken = scope => null;

            ReportManager.ReportHiddenActions(Mode1(), EnumRepxActions.SENDSAFETYBYEMAIL);

            Assert.Empty(Directory.GetFiles(Mailbox));
            // Substring cuts a fixed 34-character prefix and stops before " nie", leaving the
            // name, e.g. "…Anna Kowalska nie powiodło…" gives "Anna Kowalska".
            Assert.Equal(new[] { "Anna Kowalska", "Jan Nowak" }, Messages.Where(m => m.EndsWith("nie powiodło się!\r\nPonowić wysyłkę?")).Select(m => m.Substring(34, m.IndexOf(" nie") - 34)));
            Assert.True(ReportKit.BreakSendingEmails);
        }

        [Fact]
        public void An_employee_without_an_address_is_skipped_with_a_message()
        {
            ReportManager.ReportHiddenActions(Mode0("pracownik1.json", "pracownik2.json", "pracownik3.json"), EnumRepxActions.SENDSAFETYBYEMAIL);

            Assert.Equal(2, Mails().Count);
            Assert.Contains("Brak adresu email dla pracownika Ewa Wiśniewska, wiadomość nie zostanie wysłana.", Messages);
        }

        [Fact]
        public void A_missing_password_is_asked_for_and_cancelling_stops_the_sending()
        {
            // No Password is set, so the library has to ask for one.
            EmployeeMail = id => new MailEmployeeParameters() { EmailEmployee = "pracownik" + id + "@firma.example" };
            Reply = (content, caption) =>
            {
                if (content is PasswordInput input && caption == "Podaj hasło")
                {
                    All(input).OfType<TextBox>().Single().Text = "Podane-1";
                    // Answer records "PasswordInput" before calling Reply, so the count is 1 at
                    // the first prompt (answered OK with "Podane-1") and 2 at the second (Cancel).
                    return Messages.Count(m => m == "PasswordInput") == 1 ? DialogResult.OK : DialogResult.Cancel;
                }
                return DialogResult.OK;
            };

            ReportManager.ReportHiddenActions(Mode1(), EnumRepxActions.SENDSAFETYBYEMAIL);

            List<Tuple<string, byte[][]>> mails = Mails();
            // Cancelling the second prompt leaves only the first employee's mail.
            Assert.Equal("pracownik1@firma.example", mails.Single().Item1);
            Assert.Contains("Anna, Kowalska", Pdf(mails[0].Item2[0], "Podane-1"));
            Assert.True(ReportKit.BreakSendingEmails);
        }

        [Fact]
        public void Without_smtp_or_graph_the_local_mail_client_is_missing()
        {
            // With neither SMTP nor Graph, sending goes to the local mail client.
            Configure(smtp: false, graph: false);

            ReportManager.ReportHiddenActions(Mode1(), EnumRepxActions.SENDSAFETYBYEMAIL);

            // Without Outlook registered Windows answers with NoOutlookMessage; Mono's Type.GetTypeFromProgID throws instead.
            Assert.Contains(Messages.Single(), new[] { Resources.NoOutlookMessage, "Unmanaged activation is not supported" });
            Assert.Empty(Directory.GetFiles(Mailbox));
        }

        [Fact]
        public void GetMailSecureParameters_asks_the_host_once_until_a_reload_is_requested()
        {
            int asked = 0;
            // Subscribed next to MailSettings; it only counts how many times the host is asked.
            GetMailSecureParametersEventHandler count = () => { asked++; return null; };
            ReportParams.GetMailSecureParameters += count;
            try
            {
                ReportKit.GetMailSecureParameters();
                ReportKit.GetMailSecureParameters();
                // The constructor set the reload flag, so the first call asks the host and the
                // second uses the kept value.
                Assert.Equal(1, asked);
            }
            finally
            {
                ReportParams.GetMailSecureParameters -= count;
            }
        }

        [Fact]
        public void Personal_files_and_hsys_receive_each_employees_pdf()
        {
            // The two data files go to personal files first, then the two Mode1 employees to HSYS,
            // which gives four hand-overs in that order.
            ReportKit.SendToPersonalFiles(Mode0("pracownik1.json", "pracownik2.json"));
            ReportKit.SendToHSYS(Mode1());

            Assert.Equal(4, Handed.Count);
            // The name passed is RaportName and the signed flag is False.
            Assert.StartsWith("1|Lista płac|False|", Handed[0]);
            Assert.Contains("DEMO", Handed[1]);
            Assert.StartsWith("1|LP-1|", Handed[2]);
            Assert.Matches("^2\\|LP-2\\|[^|]*2, Jan, Nowak", Handed[3]);
            Assert.Equal(new[] { Resources.DocumentsAddedToPersonalFiles, Resources.DocumentsAddedToHSYS }, Messages);
        }

        [Fact]
        public void Without_permission_nothing_is_handed_over()
        {
            // Both permission callbacks now return false, so each send throws before any PDF is
            // handed over.
            Permitted = false;

            Assert.Equal("Brak uprawnień do e-Teczki.", Assert.Throws<Exception>(() => ReportKit.SendToPersonalFiles(Mode0("pracownik1.json"))).Message);
            Assert.Equal("Brak uprawnień do e-Teczki.", Assert.Throws<Exception>(() => ReportKit.SendToHSYS(Mode1())).Message);
            Assert.Empty(Handed);
        }
    }
}
