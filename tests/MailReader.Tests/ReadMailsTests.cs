/*
 * Runs ReadMails end to end against the IMAP server named in the test config and a local HTTP
 * listener that serves zips linked from mail text. Each test instance gets a fresh temp directory,
 * rewrites the app config so downloads and the log point there, empties the Inbox and starts the
 * listener. Dispose closes the listener and deletes the directory. Tests deliver messages, run
 * Program.Main or Read_Emails, then check which files exist and what the log holds.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Xunit;

namespace MailReader.Tests
{
    // Needs the stand-in IMAP server of stubs/imap-server.sh. The tests share its mailbox and the config, so they run one at a time.
    public class ReadMailsTests : IDisposable
    {
        /// <summary>
        /// Read once when the type loads, before any test changes the config; the constructor
        /// writes it back, so a test that sets a wrong password does not affect the next one.
        /// </summary>
        static readonly string Password = ConfigurationManager.AppSettings["PopAuthenticatePassword"];
        readonly string workDir = Directory.CreateTempSubdirectory("mailreader").FullName;
        readonly string downloads;
        readonly string logfilePath;
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Zip bytes keyed by file name, filled by LinkToZip and read by the listener thread.
        /// </summary>
        readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        readonly string baseUrl;

        public ReadMailsTests()
        {
            downloads = Path.Combine(workDir, "Downloads");
            logfilePath = Path.Combine(workDir, "MailReader.log");
            // Resets every key a test may change, so each test starts with no sender filter,
            // inception mode off and the saved password.
            Configure("IsInceptionService", "0", "FromMailIDs", "", "PopAuthenticatePassword", Password,
                "DownloadFilePath", downloads, "DownloadPath", workDir + "/Inception/", "LogFilePath", logfilePath);
            using (ImapClient client = Login())
            {
                client.Inbox.Open(FolderAccess.ReadWrite);
                if (client.Inbox.Count > 0)
                {
                    // Marks every message deleted and expunges them, so only the messages a test
                    // delivers are read.
                    client.Inbox.AddFlags(UniqueIdRange.All, MessageFlags.Deleted, true);
                    client.Inbox.Expunge();
                }
                client.Disconnect(true);
            }
            // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind
            // that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseUrl = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/files/";
            probe.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(() =>
            {
                // The loop ends when Dispose closes the listener and GetContext throws; the
                // exception is swallowed so the background task ends quietly.
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Looks up the last path segment, so a link ending in a zip name returns
                        // the bytes LinkToZip stored under that name.
                        context.Response.OutputStream.Write(served[Path.GetFileName(context.Request.Url.AbsolutePath)]);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            });
        }

        public void Dispose()
        {
            listener.Close();
            // Recursive, so downloads, inception folders and the log are removed together.
            Directory.Delete(workDir, true);
        }

        static void Configure(params string[] keysAndValues)
        {
            // Writes to the test executable's own config file; RefreshSection then makes
            // ConfigurationManager reread it, and without the refresh later reads would still see
            // cached values.
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            for (int i = 0; i < keysAndValues.Length; i += 2)
                config.AppSettings.Settings[keysAndValues[i]].Value = keysAndValues[i + 1];
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        static ImapClient Login()
        {
            ImapClient client = new ImapClient();
            // Always uses SSL and the account in PopAuthenticateEmailID, whereas MailKitRepository
            // takes SSL and the user from its caller.
            client.Connect(ConfigurationManager.AppSettings["ImapServer"], int.Parse(ConfigurationManager.AppSettings["ImapPort"]), true);
            client.Authenticate(ConfigurationManager.AppSettings["PopAuthenticateEmailID"], Password);
            return client;
        }

        static void Deliver(params MimeMessage[] messages)
        {
            using (ImapClient client = Login())
            {
                foreach (MimeMessage message in messages)
                    client.Inbox.Append(message);
                client.Disconnect(true);
            }
        }

        static MimeMessage Mail(string from, string to, string text, string csvName = null)
        {
            BodyBuilder builder = new BodyBuilder { TextBody = text };
            if (csvName != null)
                builder.Attachments.Add(csvName, Encoding.ASCII.GetBytes("folio,amount\n1,100\n")).ContentDisposition.FileName = csvName;
            return new MimeMessage(new[] { MailboxAddress.Parse(from) }, new[] { MailboxAddress.Parse(to) }, "Mail back report", builder.ToMessageBody());
        }

        // Serves a zip holding one entry and gives the mail text that links it
        string LinkToZip(string zipName, string entryName)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed, and the
                // archive must be disposed before ToArray so that its central directory is
                // written.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry(entryName).Open()))
                    writer.Write("report");
                served[zipName] = stream.ToArray();
            }
            // The mail has no attachment, so the reader has to find this URL in the body text.
            return "Your report is ready: " + baseUrl + zipName + " (valid for 7 days)";
        }

        [Fact]
        public void ListedSendersCsvAttachmentsAreSaved()
        {
            // Only the first sender is listed, so the second mail's attachment must not be saved.
            Configure("FromMailIDs", "mailback@karvy.example.com,distributor@example.com");
            Deliver(Mail("mailback@karvy.example.com", "investor@example.com", "Report attached", "listed.csv"),
                Mail("stranger@example.org", "investor@example.com", "Report attached", "unlisted.csv"));

            Program.Main();

            Assert.True(File.Exists(Path.Combine(downloads, "listed.csv")));
            Assert.False(File.Exists(Path.Combine(downloads, "unlisted.csv")));
            Assert.Contains("Read_Emails methods execution completed successfully.", File.ReadAllText(logfilePath));
        }

        [Fact]
        public void AllMailsAttachmentsAndLinkedZipsAreSaved()
        {
            Deliver(Mail("someone@example.org", "investor@example.com", "Report attached", "report.csv"),
                Mail("other@example.net", "investor@example.com", LinkToZip("MLBK1234.zip", "MLBK1234.dbf")),
                Mail("someone@example.org", "investor@example.com", "Report attached", "../escaped.csv"));

            Program.Main();

            Assert.True(File.Exists(Path.Combine(downloads, "report.csv")));
            Assert.True(File.Exists(Path.Combine(downloads, "escaped.csv")));
            Assert.True(File.Exists(Path.Combine(downloads, "MLBK1234.zip")));
        }

        [Fact]
        public void LinkedZipWithoutDbfIsLoggedAsInvalidForTheInvestor()
        {
            Deliver(Mail("mailback@cams.example.com", "investor@example.com", LinkToZip("CAS1234R9.zip", "CAS1234R9.txt")));

            new ReadMails().Read_Emails(logfilePath);

            // The linked zip holds only a .txt entry, and the log names the recipient, not the
            // sender, as the Email ID.
            Assert.Contains("Invalid file " + Path.Combine(downloads, "CAS1234R9.zip") + " found. Email ID - investor@example.com", File.ReadAllText(logfilePath));
        }

        [Fact]
        public void InceptionFilesDownloadsByRegistrar()
        {
            Configure("IsInceptionService", "1");
            Deliver(Mail("mailback@cams.example.com", "investor@example.com", LinkToZip("CAS1234R2.zip", "CAS1234R2.dbf")),
                Mail("mailback@karvy.example.com", "investor@example.com", "Report attached", "WM1234.csv"));

            new ReadMails().Read_Emails(logfilePath);

            // In inception mode the linked zip goes into a registrar folder plus a per-sender
            // subfolder, while the attachment goes straight into its registrar folder.
            Assert.True(File.Exists(Path.Combine(workDir, "Inception", "CAMS", "mailback@cams.example.com", "CAS1234R2.zip")));
            Assert.True(File.Exists(Path.Combine(workDir, "Inception", "KARVY", "WM1234.csv")));
        }

        [Fact]
        public void FolderNameFollowsRegistrarNamingRules()
        {
            ReadMails objReadMails = new ReadMails();
            Assert.Equal("CAMS", objReadMails.GetFolderName("CAS1234R2"));
            Assert.Equal("CAMS", objReadMails.GetFolderName("CAS1234R9"));
            foreach (string karvy in new[] { "TR1234", "WM1234", "WT1234", "2011234", "MF1234" })
                Assert.Equal("KARVY", objReadMails.GetFolderName(karvy));
            Assert.Equal("FRANKLIN", objReadMails.GetFolderName("MLBK1234"));
            Assert.Equal("FRANKLIN", objReadMails.GetFolderName("ARN-1234"));
            foreach (string sundaram in new[] { "ER021234", "ER041234", "non_channel_report_2026_12_01", "investor static" })
                Assert.Equal("SUNDARAM", objReadMails.GetFolderName(sundaram));
            // A name that matches no rule yields an empty string rather than null.
            Assert.Equal("", objReadMails.GetFolderName("XYZ1234"));
        }

        [Fact]
        public void WrongPasswordIsLogged()
        {
            Configure("PopAuthenticatePassword", "wrong-password");

            // Authentication failure is logged rather than thrown, since the call returns and the
            // log is then read.
            new ReadMails().Read_Emails(logfilePath, "mailback@karvy.example.com");

            Assert.Contains("ReadImap methods execution failed", File.ReadAllText(logfilePath));
        }
    }
}
