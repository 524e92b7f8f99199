/*
 * Runs the payments task types end to end against the services server. ServicesServerFixture is
 * shared by every class in the "Services" collection: it reuses a server already listening on
 * ServicesPort, or starts one, and stops only a server it started. Each test resets the database
 * and queues tasks through AddTask. It then runs the example program for a fixed number of seconds
 * with RunExample. Finally it checks task states through Db and what reached the server through
 * Service.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ManagedConfigEngine;
using TaskQueue;
using Xunit;
using static TaskQueue.Tests.MonitorTests;

namespace TaskQueue.Tests
{
    /// <summary>
    /// The services server for the tests that talk to it: started from its build output with the tests'
    /// settings and seed.json when nothing listens on ServicesPort, and stopped when those tests finish.
    /// </summary>
    [CollectionDefinition("Services")]
    public sealed class ServicesServerFixture : ICollectionFixture<ServicesServerFixture>, IDisposable
    {
        /// <summary>
        /// Stays null when a server was already listening, so Dispose leaves a process it did not
        /// start alone.
        /// </summary>
        private readonly Process server;

        public ServicesServerFixture()
        {
            int port = int.Parse(Settings.Get("ServicesPort"));
            // Reuses whatever already accepts connections on the port instead of starting a second
            // server on it.
            if (Listening(port))
                return;
            server = Process.Start(new ProcessStartInfo("mono", "ServicesServer.exe ../../../seed.json")
            {
                WorkingDirectory = Path.GetFullPath("../../../../stubs/ServicesServer/bin/Debug/net48"),
                UseShellExecute = false
            });
            // Polls until the port accepts a connection; if it never does, the constructor fails
            // and so does every test in the collection.
            Assert.True(Db.WaitFor(() => Listening(port), 30), "the services server did not start");
        }

        private static bool Listening(int port)
        {
            try
            {
                // A successful connect counts as listening; the using block closes the probe
                // connection at once.
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                // A refused or failed connect means nothing is listening yet, so WaitFor keeps
                // polling.
                return false;
            }
        }

        public void Dispose()
        {
            // Only a server this fixture started is killed.
            if (server == null)
                return;
            server.Kill();
            // Waits for the process to end before its handle is released.
            server.WaitForExit();
            server.Dispose();
        }
    }

    /// <summary>The payments task types, through the payments stand-in and the services server.</summary>
    [Collection("Services")]
    public class PaymentsTests
    {
        /// <summary>What the services server holds at a path, or null.</summary>
        internal static string Service(string path)
        {
            try
            {
                using (WebClient client = new WebClient())
                    return client.DownloadString("http://127.0.0.1:" + Settings.Get("ServicesPort") + path);
            }
            catch (WebException e) when (e.Response != null)
            {
                return null;
            }
        }

        private static string Pdf(string name, string content)
        {
            // The file is named after the test, so repeated runs overwrite the same temp file.
            string path = Path.Combine(Path.GetTempPath(), name + ".pdf");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Runs the queue for some seconds in example/'s program, whose folder holds the payments
        /// module as the host's does, with the given settings lines first; gives back its trace.
        /// </summary>
        internal static string RunExample(int seconds, string settings = "")
        {
            string output = null;
            // The program starts inside WithSettings so that it runs with the given settings
            // lines.
            WithSettings(settings, () =>
            {
                ProcessStartInfo start = new ProcessStartInfo("mono", "Example.exe run " + seconds)
                {
                    WorkingDirectory = Path.GetFullPath("../../../../example/bin/Debug/net48"),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process example = Process.Start(start))
                {
                    // Stderr is drained asynchronously while stdout is read to its end, so neither
                    // redirected pipe can fill and block the child. The trace is stdout followed
                    // by stderr.
                    Task<string> error = example.StandardError.ReadToEndAsync();
                    output = example.StandardOutput.ReadToEnd() + error.Result;
                    example.WaitForExit();
                }
            });
            return output;
        }

        [Fact]
        public void T1_InvoicePdfReachesTheServiceAndIsDeleted_MissingPdfFailsPermanently()
        {
            Db.Reset();
            // The Guid makes the content unique, so the later comparison can only match this run's
            // upload.
            string pdf = Pdf("tq-T1", "%PDF-1.4 invoice T1 " + Guid.NewGuid());
            string sent = File.ReadAllText(pdf);
            AddTask.AddSingletonTask(TASK_TYPE.EINVOICE, "{\"DomainID\":\"INV-T1\",\"PDFPath\":\"" + pdf + "\"}", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-T1", 1, Past, Tomorrow, "");
            // This task's PDFPath names a file that does not exist.
            AddTask.AddSingletonTask(TASK_TYPE.EINVOICE, "{\"DomainID\":\"INV-T1-GONE\",\"PDFPath\":\"/tmp/tq-no-such.pdf\"}", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-T1-GONE", 1, Past, Tomorrow, "");
            RunExample(15);
            Assert.Equal("DN", Db.States(Db.TaskId("EINVOICE", "INV-T1")));
            Assert.Equal("FP", Db.States(Db.TaskId("EINVOICE", "INV-T1-GONE")));
            // The server must hold exactly the bytes that were written, and the local file must be
            // gone afterwards.
            Assert.Equal(sent, Service("/payments/invoices/INV-T1/pdf"));
            Assert.False(File.Exists(pdf));
            // For the failed task the server gives an error answer, which Service turns into null.
            Assert.Null(Service("/payments/invoices/INV-T1-GONE/pdf"));
        }

        [Fact]
        public void T2_ReceiptReachesTheServiceForItsTransaction()
        {
            Db.Reset();
            string pdf = Pdf("tq-T2", "%PDF-1.4 receipt " + Guid.NewGuid());
            string sent = File.ReadAllText(pdf);
            // The receipt payload uses transactionID and pdfPath; the server stores it under that
            // transaction id.
            AddTask.AddSingletonTask(TASK_TYPE.UPLOAD_PAYMENTS_RECEIPT_TASK, "{\"transactionID\":\"TXN-T2\",\"pdfPath\":\"" + pdf + "\"}", LINKED_ENTITY_TYPE.LET_PAYMENTS_RECEIPT, "TXN-T2", 1, Past, Tomorrow, "");
            RunExample(15);
            Assert.Equal("DN", Db.States(Db.TaskId("PMTSRCPT", "TXN-T2")));
            Assert.Equal(sent, Service("/payments/receipts/TXN-T2"));
        }

        [Fact]
        public void T6_NewParameterFileIsAppliedThenNotModified()
        {
            Db.Reset();
            string file = "/tmp/taskqueue-tests/emv/parameters.txt";
            // Removing the folder means the first run has to create the parameter file itself.
            if (Directory.Exists(Path.GetDirectoryName(file)))
                Directory.Delete(Path.GetDirectoryName(file), true);
            AddTask.AddMachineSpecificTask(TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK, "0", LINKED_ENTITY_TYPE.LET_NONE, "EMV-1", 1, Date(Past), Date(Tomorrow));
            RunExample(15);
            Assert.Equal("DN", Db.States(Db.TaskId("EMVDWLD", "EMV-1")));
            Assert.StartsWith("TERMINAL_CAPABILITIES=", File.ReadAllText(file));
            // Exactly one EMVDWLD row is scheduled more than 29 days ahead, which is the next
            // download.
            Assert.Single(Db.Rows("select 1 from qbadmingroup.tq_task_queue where task_type = 'EMVDWLD' and scheduled_date > now() + interval '29 days'"));

            // The device's copy is current: a second run leaves it as it is.
            File.WriteAllText(file, "applied on the device");
            // A second task with its own linked id, so its state can be read apart from EMV-1.
            AddTask.AddMachineSpecificTask(TASK_TYPE.EMV_PARAMETER_DOWNLOAD_TASK, "0", LINKED_ENTITY_TYPE.LET_NONE, "EMV-2", 1, Date(Past), Date(Tomorrow));
            RunExample(15);
            Assert.Equal("DN", Db.States(Db.TaskId("EMVDWLD", "EMV-2")));
            Assert.Equal("applied on the device", File.ReadAllText(file));
        }

        [Fact]
        public void T7_EnabledCompanyIsStored_NotEnabledFailsAndIsCheckedAgainLater()
        {
            Db.Reset();
            // Queuing the instant funding task must report success.
            Assert.True(AddTask.AddInstantFundingTask());
            RunExample(15);
            Assert.Equal("DN", Db.States(Db.TaskId("INSTANT", "NO_ID")));
            // The enabled answer is stored as the lowercase string "true".
            Assert.Equal("true", Db.Rows("select prefvalue from qbadmingroup.tq_map where prefkey = 'INSTANT_FUNDING_ENABLED'")[0][0]);

            Db.Reset();
            Assert.True(AddTask.AddInstantFundingTask());
            long task = Db.TaskId("INSTANT", "NO_ID");
            // This CompanyFileAuthId setting makes the server answer not enabled for the company.
            RunExample(15, "CompanyFileAuthId=AUTH-IF-DISABLED");
            Assert.Equal("FP", Db.States(task));
            Assert.Empty(Db.Rows("select 1 from qbadmingroup.tq_map where prefkey = 'INSTANT_FUNDING_ENABLED'"));
            // task_id greater than the failed task picks the follow-up row queued after it.
            DateTime next = (DateTime)Db.Rows("select scheduled_date from qbadmingroup.tq_task_queue where task_type = 'INSTANT' and task_id > @p0", task)[0][0];
            // The next check lands about a day later; the 23 to 25 hour window allows for the run
            // time.
            Assert.InRange(next, DateTime.UtcNow.AddHours(23), DateTime.UtcNow.AddHours(25));
        }

        [Fact]
        public void J10_SignedOutWithSharedTokensAsksForLoginOnce_PaymentsTasksWait()
        {
            Db.Reset();
            string log = "/tmp/taskqueue-bridge.log";
            // Counts ShowLoginIcon lines in the bridge log, or zero when there is no log. Counting
            // before and after makes lines from earlier runs irrelevant.
            Func<int> prompts = () => File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains("ShowLoginIcon")) : 0;
            int before = prompts();
            string pdf = Pdf("tq-J10", "%PDF-1.4 J10");
            AddTask.AddMachineSpecificTask(TASK_TYPE.EINVOICE, "{\"DomainID\":\"INV-J10\",\"PDFPath\":\"" + pdf + "\"}", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-J10", 1, Date(Past), Date(Tomorrow));
            long task = Db.TaskId("EINVOICE", "INV-J10");
            // An empty PaymentsToken with these settings must produce exactly one login prompt.
            // The invoice task must not reach DN, and its PDF must stay in place.
            RunExample(15, "PaymentsToken=\nPaymentsTokenMethod=340\nMASEnabled=true");
            Assert.Equal(before + 1, prompts());
            Assert.DoesNotContain("DN", Db.States(task));
            Assert.True(File.Exists(pdf));
        }
    }
}
