/*
 * Covers the rebill eligibility, rebill upload, payment download and feature tracking task types
 * against the services server. It runs in the shared "Services" collection, so the server fixture
 * is up. Some tests drive the queue in process through WithQueue and AssertEndsWith. Others run
 * the example program through RunExample and read the server back with Service. Results are read
 * from tq_map preferences, follow-up rows in tq_task_queue, rows in tq_task_execution and a
 * company XML file.
 */
using System;
using System.IO;
using System.Xml;
using TaskQueue;
using Xunit;
using static TaskQueue.Tests.MonitorTests;
using static TaskQueue.Tests.PaymentsTests;

namespace TaskQueue.Tests
{
    /// <summary>The rebill and tracking task types, against the services server and the company-file stand-in.</summary>
    [Collection("Services")]
    public class RebillTests
    {
        [Fact]
        public void T5_EligibilityLandsInThePreferences_NextCheckWhenTheServerSays()
        {
            Db.Reset();
            AddTask.AddSingletonTask(TASK_TYPE.REBILL_ELIGIBILITY_CHECK, "REBILLELIGIBILITYCHECK", LINKED_ENTITY_TYPE.LET_NONE, "NO_ID", 0, Past, Tomorrow, "admin");
            long task = Db.TaskId("RBLELIG", "NO_ID");
            // Runs the queue in process until the eligibility task ends in DN.
            WithQueue(manager => AssertEndsWith(manager, task, "DN"));
            // These five flags are stored as "True" with a capital letter, unlike the lowercase
            // instant funding flag.
            foreach (string key in new[] { "REBILL_MERCHANT", "REBILL_V2ENABLED", "SEND_CUSTOMER_CREATE", "SEND_LINE_ITEM_CREATE", "SEND_SALES_TAX_CREATE" })
                Assert.Equal("True", Db.Rows("select prefvalue from qbadmingroup.tq_map where prefkey = @p0", key)[0][0]);
            Assert.Equal("False", Db.Rows("select prefvalue from qbadmingroup.tq_map where prefkey = 'SEND_LINE_ITEM_UPDATE'")[0][0]);
            // The server's intuit_retry_after_seconds (7200) wins over the 7 days the rules give an eligible merchant.
            DateTime next = (DateTime)Db.Rows("select scheduled_date from qbadmingroup.tq_task_queue where task_type = 'RBLELIG' and task_id > @p0", task)[0][0];
            // 7200 seconds is 120 minutes; the 115 to 125 minute window allows for the time the
            // run takes.
            Assert.InRange(next, DateTime.UtcNow.AddMinutes(115), DateTime.UtcNow.AddMinutes(125));

            // A merchant flag without the v2 flag and no retry header: the check still ends and the next one is queued.
            Db.Reset();
            AddTask.AddSingletonTask(TASK_TYPE.REBILL_ELIGIBILITY_CHECK, "REBILLELIGIBILITYCHECK", LINKED_ENTITY_TYPE.LET_NONE, "NO_ID", 0, Past, Tomorrow, "admin");
            task = Db.TaskId("RBLELIG", "NO_ID");
            WithSettings("CompanyFileAuthId=AUTH-REBILL-NO-V2", () => WithQueue(manager => AssertEndsWith(manager, task, "DN")));
            // Exactly one follow-up eligibility check is queued after the finished one.
            Assert.Single(Db.Rows("select 1 from qbadmingroup.tq_task_queue where task_type = 'RBLELIG' and task_id > @p0", task));
        }

        [Fact]
        public void T3_UpdatesReachTheServerUnderTheirRecordId_RefusedWithoutV2()
        {
            Db.Reset();
            // The v2 preference is set before queuing, so every upload below is allowed.
            SetPreference("REBILL_V2ENABLED", "true");
            string[] types = { "UPLOAD_CUSTOMER_INFO", "UPLOAD_ITEM_INFO", "UPLOAD_SALES_TAX", "UPDATE_COMPANY_PREF_CHANGE" };
            string[] paths = { "customers", "lineitems", "salestax", "preferences" };
            string stamp = Guid.NewGuid().ToString("N");
            // types and paths are parallel arrays. Each task's extId and linked id are its type
            // name, so type i is expected at /rebill/AUTH-IF-ENABLED/paths[i]/types[i].
            foreach (string type in types)
                AddTask.AddMachineSpecificTask((TASK_TYPE)Enum.Parse(typeof(TASK_TYPE), type), "{\"extId\":\"" + type + "\",\"name\":\"" + stamp + "\"}", LINKED_ENTITY_TYPE.LET_NONE, type, 1, Date(Past), Date(Tomorrow));
            RunExample(30);
            for (int i = 0; i < types.Length; i++)
            {
                // Each task is found by its linked_entity_id, which is the type name.
                Assert.Equal("DN", Db.States((long)Db.Rows("select task_id from qbadmingroup.tq_task_queue where linked_entity_id = @p0", types[i])[0][0]));
                // The server must hold the exact JSON that was queued, including this run's stamp.
                Assert.Equal("{\"extId\":\"" + types[i] + "\",\"name\":\"" + stamp + "\"}", Service("/rebill/AUTH-IF-ENABLED/" + paths[i] + "/" + types[i]));
            }

            Db.Reset();
            SetPreference("REBILL_V2ENABLED", "false");
            AddTask.AddMachineSpecificTask(TASK_TYPE.UPLOAD_CUSTOMER_INFO, "{\"extId\":\"OFF\"}", LINKED_ENTITY_TYPE.LET_NONE, "OFF", 2, Date(Past), Date(Tomorrow));
            RunExample(15);
            // Takes the execution row with the most pending_retries.
            object[] first = Db.Rows("select execution_status, error_details from qbadmingroup.tq_task_execution order by pending_retries desc")[0];
            Assert.Equal("FL", first[0]);
            // The error text is compared exactly, including its capitalisation.
            Assert.Equal("Rebill_V2enabled preference value is either undefined or false", first[1]);
            Assert.Null(Service("/rebill/AUTH-IF-ENABLED/customers/OFF"));
        }

        [Fact]
        public void T4_DownloadedPaymentsLandInTheCompanyFileOnce()
        {
            Db.Reset();
            SetPreference("REBILL_V2ENABLED", "true");
            string companyFile = "/tmp/taskqueue-tests/company.xml";
            Directory.CreateDirectory(Path.GetDirectoryName(companyFile));
            // The company file starts with one customer and no payments.
            File.WriteAllText(companyFile, "<CompanyFile><CustomerRet><ListID>80000001-1700000000</ListID><Name>Grace Hopper</Name></CustomerRet></CompanyFile>");
            Assert.True(AddTask.AddDownloadTask());
            long download = Db.TaskId("DWLDTASK", "NO_ID");
            // The SDK queries are paced 5 seconds apart: nine for these two payments. Under a culture
            // with a decimal comma the amounts still go to the SDK with a point.
            string culture = Environment.GetEnvironmentVariable("LC_ALL");
            // The child process inherits this variable; the finally block restores the old value,
            // or removes it when it was unset.
            Environment.SetEnvironmentVariable("LC_ALL", "de_DE.UTF-8");
            // Nine queries paced 5 seconds apart take at least 40 seconds, so 60 leaves headroom.
            try { RunExample(60); }
            finally { Environment.SetEnvironmentVariable("LC_ALL", culture); }

            Assert.Equal("DN", Db.States(download));
            // The highest downloaded payment id is kept as the point to resume from.
            Assert.Equal("102", Db.Rows("select prefvalue from qbadmingroup.tq_map where prefkey = 'LAST_PAYMENT_ID'")[0][0]);
            // Two rows: the download that ran and the next one it queued.
            Assert.Equal(2, Db.Rows("select 1 from qbadmingroup.tq_task_queue where task_type = 'DWLDTASK'").Count);
            XmlDocument company = new XmlDocument();
            company.Load(companyFile);
            // Names keeps document order, so the existing customer stays first and exactly one
            // customer is added.
            Assert.Equal("Grace Hopper,Ada Lovelace", Names(company, "//CustomerRet/Name"));
            Assert.Equal("Ada Lovelace,Grace Hopper", Names(company, "//ReceivePaymentRet/CustomerRef/FullName"));
            Assert.Equal("Ada Lovelace", Names(company, "//InvoiceRet/CustomerRef/FullName"));
            Assert.Equal("7001", Names(company, "//DataExtRet/DataExtValue"));
            // The rate is written with a decimal point even under the decimal-comma culture.
            Assert.Equal("50.00", Names(company, "//InvoiceRet/InvoiceLineAdd/Rate"));
            Assert.Equal("50.00,25.50", Names(company, "//ReceivePaymentRet/TotalAmount"));

            // The next download asks after the last payment id: nothing new, nothing added twice.
            Db.Exec("update qbadmingroup.tq_task_queue set scheduled_date = now() at time zone 'UTC' - interval '1 minute' where task_type = 'DWLDTASK'");
            RunExample(20);
            Assert.Equal("DN", Db.States(Db.TaskId("DWLDTASK", "NO_ID") - 1));
            company.Load(companyFile);
            // Still two payments after the second download, so nothing was added twice.
            Assert.Equal(2, company.SelectNodes("//ReceivePaymentRet").Count);
            Assert.Equal(3, Db.Rows("select 1 from qbadmingroup.tq_task_queue where task_type = 'DWLDTASK'").Count);

            // No answer from the rebill service: the download fails with the connection's own error.
            long unanswered = Db.TaskId("DWLDTASK", "NO_ID");
            Db.Exec("update qbadmingroup.tq_task_queue set scheduled_date = now() at time zone 'UTC' - interval '1 minute' where task_id = @p0", unanswered);
            // Nothing listens on port 1, so the connection to the rebill service is refused.
            RunExample(15, "MAS.RebillBaseURL=http://127.0.0.1:1/rebill");
            object[] failed = Db.Rows("select execution_status, error_details from qbadmingroup.tq_task_execution where task_id = @p0 order by pending_retries desc", unanswered)[0];
            Assert.Equal("FL", failed[0]);
            // The error details carry the WebException status name of the refused connection.
            Assert.Contains("ConnectFailure", (string)failed[1]);
        }

        /// <summary>
        /// Joins the inner text of every node the XPath matches, in document order, with commas;
        /// gives "" when nothing matches.
        /// </summary>
        private static string Names(XmlDocument company, string xpath)
        {
            string names = "";
            foreach (XmlNode node in company.SelectNodes(xpath))
                names += (names.Length > 0 ? "," : "") + node.InnerText;
            return names;
        }

        [Fact]
        public void T8_TrackingTaskAndStateChangesAndQueueStatusReachTheTrackingService()
        {
            Db.Reset();
            string marker = Guid.NewGuid().ToString("N");
            AddTask.AddMachineSpecificTask(TASK_TYPE.FEATURE_TRACKING_TASK, "{\"feature\":\"" + marker + "\"}", LINKED_ENTITY_TYPE.LET_NONE, "T8", 1, Date(Past), Date(Tomorrow));
            long task = Db.TaskId("TRACK_FEA", "T8");
            // A marker hit counts only in a taskStateChange body that names this task with status
            // DN; any other part just has to appear in some body.
            Func<string, bool> tracked = part => Array.Exists(Service("/tracking").Split('\n'), body => body.Contains(part) &&
                (part != marker || (body.Contains("\"taskStateChange\"") && body.Contains("\"taskId\":\"" + task + "\"") && body.Contains("\"taskStatus\":\"DN\""))));
            WithQueue(manager =>
            {
                AssertEndsWith(manager, task, "DN");
                // Waits for both the task's tracking body and a queue status dump to reach the
                // server.
                Assert.True(Db.WaitFor(() => tracked(marker) && tracked("\"taskqueueStatusDump\""), 30));
            });
        }
    }
}
