/*
 * Runs ellaVia and epsSender as processes against a CloudServer and calls ServerDAL directly. Each
 * test checks the request lines the server printed, the stored files, or mail caught by a small
 * SMTP sink. Every test builds its own Cloud, so the processes it starts end when the test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;
using Microsoft.Win32;
using Xunit;

namespace PrinterCounters.Tests
{
    public class EllaViaTests
    {
        [Fact]
        public void SendsTheEntryWithTheSettingsKeysToClientLog()
        {
            using (var cloud = new Cloud())
            {
                // Two site keys are saved, but the request below expects only the first one, K1.
                Cloud.SaveSettings("U1", "D1", "C1", "K1", "K2");
                // The arguments are severity, source and message; the message is quoted so it
                // stays one argument.
                cloud.Run("ellaVia", "Error epsListener \"Error: it broke\"");
                string line = cloud.WaitFor("GET /ClientLog?DealerKey=D1&CustomerKey=C1&SiteKey=K1&Log=");
                Assert.Contains("\"Message\":\"Error: it broke\"", line);
                Assert.Contains("\"Severity\":\"Error\"", line);

                // Without a message argument, no second ClientLog request is expected, so exactly
                // one such line remains.
                cloud.Run("ellaVia", "Error epsListener");
                Assert.Single(cloud.Lines, l => l.Contains("ClientLog"));
            }
        }
    }

    public class EpsSenderTests
    {
        /// <summary>
        /// Saves one printer, moves it to the kept store with KeepPrinters, then saves the current
        /// printers. epsSender then finds both stores.
        /// </summary>
        static void SavePrinters(string kept, params string[] current)
        {
            var dal = new PrintersDAL(new Log("Test"));
            dal.SavePrinters(new[] { new Printer(new Log("Test"), "10.0.0.1", kept) }, 3);
            dal.KeepPrinters();
            dal.SavePrinters(current.Select(mac => new Printer(new Log("Test"), "10.0.0.2", mac)).ToArray(), 3);
        }

        [Fact]
        public void UploadsTheKeptThenTheCurrentPrintersAndStampsItsLastRun()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                // Files.LogSender uses backslashes, which are turned into slashes to get a usable
                // path here.
                File.Delete(Files.LogSender.Replace('\\', '/'));
                SavePrinters("AABBCCDDEE01", "AABBCCDDEE02", "AABBCCDDEE03");

                cloud.Run("epsSender", "");
                // The server prints asynchronously, so the test waits for both upload lines before
                // comparing them.
                Cloud.Until(() => cloud.Lines.Count(l => l.StartsWith("POST /UploadPrinters")) == 2, "two uploads");
                var uploads = cloud.Lines.Where(l => l.StartsWith("POST /UploadPrinters")).ToArray();
                // The kept printer (1) must be uploaded before the current ones (2).
                Assert.Equal(new[] { "POST /UploadPrinters printers=1", "POST /UploadPrinters printers=2" }, uploads);
                Assert.Contains("SaveRegistry(task) saved successfully.", Cloud.Log("epsSender"));
            }
        }

        [Fact]
        public void AFailedKeptSendKeepsTheFile()
        {
            using (var cloud = new Cloud())
            {
                // Overrides the address that Cloud set, after the server starts but before
                // epsSender runs, so epsSender's sends fail and the kept file must remain.
                Environment.SetEnvironmentVariable("PRINTER_COUNTERS_SERVER", "http://127.0.0.1:1/");
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                SavePrinters("AABBCCDDEE01", "AABBCCDDEE02");
                cloud.Run("epsSender", "");
                Assert.NotNull(new PrintersDAL(new Log("Test")).GetPrintersKept());
            }
        }

        [Fact]
        public void SendProgressReportsTheRefreshStart()
        {
            using (var cloud = new Cloud())
            {
                Cloud.SaveSettings("U1", "D1", "C1", "K1");
                cloud.Run("epsSender", "SendProgress AA-BB-CC-DD-EE-FF");
                cloud.WaitFor("GET /RefreshPrinterStarted?MacAddress=AA-BB-CC-DD-EE-FF");
            }
        }

        [Fact]
        public void WithEmailOnMailsThePrintersFile()
        {
            // The sink listens on a free port before Cloud starts. The background thread accepts
            // one session, so it cannot keep the test run alive.
            var sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            string mail = null;
            var thread = new Thread(() => mail = ReceiveMail(sink)) { IsBackground = true };
            thread.Start();
            using (var cloud = new Cloud())
            {
                Settings settings = Cloud.SaveSettings("U1", "D1", "C1", "K1");
                // Points mail at the sink's port with empty credentials.
                settings.EmailSettings = new Email { UseEmail = true, SMTPServer = "127.0.0.1", Port = ((IPEndPoint)sink.LocalEndpoint).Port, From = "client@example.com", To = new[] { "office@example.com" }, Username = "", Password = "" };
                new SettingsDAL(new Log("Test")).Save(settings);
                // The kept store is cleared, so only the one current printer is sent.
                new PrintersDAL(new Log("Test")).DelPrintersKept();
                new PrintersDAL(new Log("Test")).SavePrinters(new[] { new Printer(new Log("Test"), "10.0.0.2", "AABBCCDDEE02") }, 3);

                cloud.Run("epsSender", "");
                // The thread ends after QUIT or when the client closes the connection, and the
                // test gives it up to 20 s.
                Assert.True(thread.Join(20000));
                Assert.Contains("RCPT TO:<office@example.com>", mail);
                Assert.Contains("Printers.db", mail);
                // With email on, no upload line is expected.
                Assert.DoesNotContain("UploadPrinters", string.Join("\n", cloud.Lines));
            }
            sink.Stop();
        }

        /// <summary>
        /// A small SMTP sink: answers one session and gives back all that the client wrote.
        /// </summary>
        static string ReceiveMail(TcpListener sink)
        {
            // Sends a 220 greeting, replies 250 to each command and 354 to DATA, then reads
            // message lines until a lone "." and acknowledges with 250. QUIT gets 221 and ends the
            // session. Every line the client sent is returned, body included, so a test can search
            // for recipients and attachment names.
            using (TcpClient client = sink.AcceptTcpClient())
            using (NetworkStream stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // AutoFlush makes each reply reach the client at once. SMTP requires CRLF line
                // endings.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var all = new StringBuilder();
                writer.WriteLine("220 sink");
                bool data = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    all.AppendLine(line);
                    if (data)
                    {
                        // Inside DATA, lines are not read as commands.
                        if (line == ".") { data = false; writer.WriteLine("250 OK"); }
                        continue;
                    }
                    if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go on"); }
                    else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 OK");
                }
                return all.ToString();
            }
        }
    }

    public class ServerDALTests
    {
        [Fact]
        public void ValidSettingsStoresTheKeysCreatingCustomerAndSite()
        {
            using (var cloud = new Cloud())
            {
                // Only the auth key and names are set. ValidSettings must fill the dealer,
                // customer and site keys by asking the server.
                var settings = new Settings { AuthKey = "U1", CustomerName = "Customer 1", Sites = new[] { new Site("Shop") } };
                var server = new ServerDAL(new Log("Test"), settings);
                server.ValidSettings(settings);
                Assert.Equal("DK-U1", settings.DealerKey);
                Assert.StartsWith("CK-", settings.CustomerKey);
                Assert.StartsWith("SK-", settings.Sites[0].SiteKey);
                cloud.WaitFor("GET /CreateCustomer?");
                cloud.WaitFor("GET /CreateSite?");

                // These names hold & and #, which have meaning in a URL. The second call must
                // still get keys different from the first.
                var other = new Settings { AuthKey = "U1", CustomerName = "Customer 1&Co", Sites = new[] { new Site("Shop#2") } };
                new ServerDAL(new Log("Test"), other).ValidSettings(other);
                Assert.NotEqual(settings.CustomerKey, other.CustomerKey);
                Assert.NotEqual(settings.Sites[0].SiteKey, other.Sites[0].SiteKey);

                settings.AuthKey = "";
                // Assert.Throws needs exactly Exception, not a subclass. An empty auth key must
                // give a message starting with the server's 404.
                var error = Assert.Throws<Exception>(() => server.ValidSettings(settings));
                Assert.StartsWith("ERROR 404:", error.Message);
            }
        }
    }
}
