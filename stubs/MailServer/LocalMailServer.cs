// Stand-in for the mail servers that can't be had here (an SMTP server and Microsoft Graph's sendMail), loopback only.
// Every message it accepts is written to a folder: SMTP as <name>.eml (raw, CRLF), Graph sendMail as <name>.json (request body).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MailServer
{
    public sealed class LocalMailServer : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static int _counter;
        private readonly TcpListener _smtp;
        private readonly HttpListener _http;
        private readonly string _folder;
        private readonly Action<string> _onStored;

        private LocalMailServer(int smtpPort, int httpPort, string folder, Action<string> onStored)
        {
            _folder = Directory.CreateDirectory(folder).FullName;
            _onStored = onStored;
            _smtp = new TcpListener(IPAddress.Loopback, smtpPort);
            _http = new HttpListener();
            _http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
        }

        public static LocalMailServer Start(int smtpPort, int httpPort, string folder) => Start(smtpPort, httpPort, folder, null);

        private static LocalMailServer Start(int smtpPort, int httpPort, string folder, Action<string> onStored)
        {
            var server = new LocalMailServer(smtpPort, httpPort, folder, onStored);
            server._smtp.Start();
            try { server._http.Start(); }
            catch { server._smtp.Stop(); throw; }
            RunInBackground(server.AcceptSmtp);
            RunInBackground(server.AcceptHttp);
            return server;
        }

        public void Dispose()
        {
            _smtp.Stop();
            _http.Close();
        }

        public static void Main(string[] args)
        {
            int smtpPort, httpPort;
            if (args.Length != 3 || !int.TryParse(args[0], out smtpPort) || !int.TryParse(args[1], out httpPort))
            {
                Console.Error.WriteLine("usage: MailServer.exe <smtpPort> <httpPort> <folder>");
                Environment.ExitCode = 2;
                return;
            }
            using (var server = Start(smtpPort, httpPort, args[2], path => Console.WriteLine("stored " + path)))
            {
                Console.WriteLine("SMTP on 127.0.0.1:{0}, Graph sendMail on http://127.0.0.1:{1}/v1.0/me/sendMail, writing to {2}",
                    smtpPort, httpPort, server._folder);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private static void RunInBackground(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        private void AcceptSmtp()
        {
            while (true)
            {
                TcpClient client;
                try { client = _smtp.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                RunInBackground(() => ServeSmtp(client));
            }
        }

        private void ServeSmtp(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Latin1))
            using (var writer = new StreamWriter(stream, Latin1) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    writer.WriteLine("220 localhost stand-in SMTP ready");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        // Commands are answered without checking their order or arguments: MAIL,
                        // RCPT and DATA succeed in any sequence, and AUTH or STARTTLS get 502,
                        // whereas a standard SMTP server answers DATA without a recipient with
                        // 503.
                        if (verb == "EHLO" || verb == "HELO") writer.WriteLine("250 localhost");
                        else if (verb == "MAIL" || verb == "RCPT" || verb == "RSET" || verb == "NOOP") writer.WriteLine("250 OK");
                        else if (verb == "QUIT") { writer.WriteLine("221 Bye"); return; }
                        else if (verb == "DATA")
                        {
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var message = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                                message.Append(line.StartsWith(".", StringComparison.Ordinal) ? line.Substring(1) : line).Append("\r\n");
                            if (line == null) return;
                            Store(".eml", Latin1.GetBytes(message.ToString()));
                            writer.WriteLine("250 OK message stored");
                        }
                        else writer.WriteLine("502 Command not implemented");
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        private void AcceptHttp()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _http.GetContext(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => ServeHttp(context));
            }
        }

        private void ServeHttp(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string auth = request.Headers["Authorization"] ?? "";
                // Only paths ending in /me/sendMail are served here; Graph's /users/{id}/sendMail
                // gets 404.
                if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/me/sendMail", StringComparison.OrdinalIgnoreCase))
                    response.StatusCode = 404;
                else if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Substring(7).Trim().Length == 0)
                    response.StatusCode = 401;
                else
                {
                    var body = new MemoryStream();
                    request.InputStream.CopyTo(body);
                    Store(".json", body.ToArray());
                    response.StatusCode = 202;
                }
            }
            catch (Exception e) when (e is IOException || e is HttpListenerException) { response.StatusCode = 500; }
            finally
            {
                try { response.Close(); } catch (Exception e) when (e is IOException || e is HttpListenerException || e is ObjectDisposedException) { }
            }
        }

        // Names sort in arrival order: UTC timestamp, then a process-wide counter. Written under a temporary name, then renamed.
        private void Store(string extension, byte[] content)
        {
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + Interlocked.Increment(ref _counter).ToString("D6");
            string path = Path.Combine(_folder, name + extension);
            string temporary = Path.Combine(_folder, name + ".partial");
            File.WriteAllBytes(temporary, content);
            File.Move(temporary, path);
            _onStored?.Invoke(path);
        }
    }
}
