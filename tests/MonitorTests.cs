/*
 * xUnit tests that drive the task queue end to end. Each test resets the database through Db, adds
 * tasks with AddTask or writes rows directly, starts the queue singleton, and polls the execution
 * history until it ends with the expected state codes. WithQueue starts the queue around a body
 * and always closes it, and AssertEndsWith keeps waking the monitor while it polls. Task types are
 * checked by their stored codes, such as TTSUCCESS for TEST_TASK_SUCCESS.
 */
using System;
using System.Collections.Generic;
using System.Data.EntityClient;
using System.IO;
using System.Threading;
using Sap.Data.SQLAnywhere;
using TaskQueue;
using TaskQueue.DataAccess;
using TaskQueue.PTQTaskFactory;
using Xunit;

namespace TaskQueue.Tests
{
    public class MonitorTests
    {
        /// <summary>
        /// This is the string form that AddMachineSpecificTask and AddGlobalTask take;
        /// AddSingletonTask takes DateTime values directly.
        /// </summary>
        internal static string Date(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss"); }

        [Fact]
        public void J1_StartWakeStop()
        {
            Db.Reset();
            PTQManager manager = PTQManager.GetPTQManagerInstance();
            // Unlike WithQueue, this checks the start status and then waits until the monitor is
            // sleeping before adding any work.
            QMT_STATUS status = manager.InstantiateTaskQueue(1, 1, 5, 0, 0, 0, 0, 0);
            try
            {
                Assert.True(status == QMT_STATUS.RUNNING || status == QMT_STATUS.SLEEPING);
                Assert.True(Db.WaitFor(() => manager.GetQMTStatus() == QMT_STATUS.SLEEPING));

                // The start time is five seconds ago, so the task is already due when the wake
                // call follows.
                Assert.True(AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{\"j\":1}", LINKED_ENTITY_TYPE.LET_NONE, "J1",
                    1, Date(DateTime.UtcNow.AddSeconds(-5)), Date(DateTime.UtcNow.AddDays(1))));
                long taskId = Db.TaskId("TTSUCCESS", "J1");
                manager.NotifyQMTToWakeUp();

                Assert.True(Db.WaitFor(() => Db.States(taskId).EndsWith("DN"), 30), Db.States(taskId));
            }
            finally
            {
                // Closing in finally stops the queue even when an assertion failed, so no monitor
                // is left running into the next test. The check after it expects the status to be
                // STOPPED by the time InitiateClose returns.
                manager.InitiateClose();
            }
            Assert.Equal(QMT_STATUS.STOPPED, manager.GetQMTStatus());
        }
    
        /// <summary>
        /// Recomputed on every read, so each use is relative to the current time.
        /// </summary>
        internal static DateTime Past { get { return DateTime.UtcNow.AddSeconds(-5); } }
        internal static DateTime Tomorrow { get { return DateTime.UtcNow.AddDays(1); } }

        /// <summary>Starts the queue as the host does, runs the test body, and closes the queue.</summary>
        internal static void WithQueue(Action<PTQManager> body)
        {
            PTQManager manager = PTQManager.GetPTQManagerInstance();
            // The start status is not checked here; the tests rely on AssertEndsWith or WaitFor to
            // see the monitor act.
            manager.InstantiateTaskQueue(1, 1, 5, 0, 0, 0, 0, 0);
            try { body(manager); }
            finally { manager.InitiateClose(); }
        }

        /// <summary>Waits until the task's states end as given, waking the monitor meanwhile.</summary>
        internal static void AssertEndsWith(PTQManager manager, long taskId, string states, int seconds = 60)
        {
            // The wake call runs on each 250 ms poll, so the monitor is woken again after every
            // change it makes. Matching only the end lets any earlier states pass, and the failure
            // message shows the whole history.
            Assert.True(Db.WaitFor(() => { manager.NotifyQMTToWakeUp(); return Db.States(taskId).EndsWith(states); }, seconds), taskId + ": " + Db.States(taskId));
        }

        /// <summary>Runs the body with the given settings lines placed before the test settings (the first line for a key wins).</summary>
        internal static void WithSettings(string lines, Action body)
        {
            // TASKQUEUE_SETTINGS must name a file, since its text is copied. The variable is put
            // back in finally, so only code that reads the settings while the body runs sees the
            // extra lines.
            string settings = Environment.GetEnvironmentVariable("TASKQUEUE_SETTINGS");
            string changed = Path.GetTempFileName();
            File.WriteAllText(changed, lines + "\n" + File.ReadAllText(settings));
            Environment.SetEnvironmentVariable("TASKQUEUE_SETTINGS", changed);
            try { body(); }
            finally { Environment.SetEnvironmentVariable("TASKQUEUE_SETTINGS", settings); }
        }

        private static EntityConnection Connection()
        {
            // Builds the EntityConnection that QueueMonitor's lock and id methods take by
            // reference, from the data-access layer's workspace and a SQL Anywhere connection.
            TQDataAccessLayer layer = new TQDataAccessLayer(new DbConnectionData(new ManagedCommon.Utils.ProxyToQb().GetDbConnectionString(), true));
            return new EntityConnection(layer.workspace, new SAConnection(layer.Connection));
        }

        internal static void SetPreference(string key, string value)
        {
            // Deleting before inserting keeps one row per key.
            Db.Exec("delete from qbadmingroup.tq_map where prefkey = @p0; insert into qbadmingroup.tq_map values (@p0, @p1, 0)", key, value);
        }

        [Fact]
        public void J2_SingletonIsDeduplicatedAndEmptyDataRefused()
        {
            Db.Reset();
            // A second singleton with the same type and linked id is refused, another linked id is
            // accepted, and empty data is refused, so the count is 2.
            Assert.True(AddTask.AddSingletonTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-1", 1, Past, Tomorrow, ""));
            Assert.False(AddTask.AddSingletonTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-1", 1, Past, Tomorrow, ""));
            Assert.True(AddTask.AddSingletonTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-2", 1, Past, Tomorrow, ""));
            Assert.False(AddTask.AddSingletonTask(TASK_TYPE.TEST_TASK_SUCCESS, "", LINKED_ENTITY_TYPE.LET_INVOICE, "INV-3", 1, Past, Tomorrow, ""));
            Assert.Equal(2L, Db.Rows("select count(*) from qbadmingroup.tq_task_queue where task_owner_type = 'SINGLETON'")[0][0]);
        }

        [Fact]
        public void J3_GlobalTaskRunsOnlyUnderTheLock_MachineTaskRuns()
        {
            Db.Reset();
            Assert.True(AddTask.AddGlobalTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_NONE, "G", 1, Date(Past), Date(Tomorrow)));
            Assert.True(AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_NONE, "M", 1, Date(Past), Date(Tomorrow)));
            // Only this test's rows: a queue closed by an earlier test may still add its start-up tasks.
            List<object[]> rows = Db.Rows("select task_owner_type, task_owner_value from qbadmingroup.tq_task_queue where linked_entity_id in ('G', 'M') order by task_id");
            Assert.Equal("GLOBAL", rows[0][0]);
            Assert.Equal("MSPECIFIC", rows[1][0]);
            // The machine-specific owner value is the client id the queue runs under in these
            // tests, the same one J6 writes to tq_qmt_tracker.
            Assert.Equal("TEST-MACHINE-1", rows[1][1]);
            // Another machine holds the lock.
            Db.Exec("update qbadmingroup.tq_global_qmt set global_qmt_id = 999, expiry_date = now() at time zone 'UTC' + interval '1 hour'");
            // The ids are read before the queue starts. The machine task must finish while the
            // global task has no execution at all; expiring the lock then lets the global task
            // run.
            long global = Db.TaskId("TTSUCCESS", "G"), machine = Db.TaskId("TTSUCCESS", "M");
            WithQueue(manager =>
            {
                AssertEndsWith(manager, machine, "DN");
                Assert.Equal("", Db.States(global));
                Db.Exec("update qbadmingroup.tq_global_qmt set expiry_date = '2000-01-01'");
                AssertEndsWith(manager, global, "DN");
            });
        }

        [Fact]
        public void J4_PeriodicAddsFollowThePreferences()
        {
            Db.Reset();
            // With REBILL_V2ENABLED false the download task is refused, and with true it is added.
            // INSTANT_FUNDING_ENABLED set to true alone still gives no INSTANT task.
            SetPreference("REBILL_V2ENABLED", "false");
            Assert.False(AddTask.AddDownloadTask());
            SetPreference("REBILL_V2ENABLED", "true");
            Assert.True(AddTask.AddDownloadTask());
            SetPreference("INSTANT_FUNDING_ENABLED", "true");
            Assert.False(AddTask.AddInstantFundingTask());
            Assert.Equal(-1, Db.TaskId("INSTANT", "NO_ID"));

            // With MASEnabled set in the settings, a running queue is expected to add an RBLELIG
            // task within 30 seconds without any explicit add.
            WithSettings("MASEnabled=true", () =>
                WithQueue(manager => Assert.True(Db.WaitFor(() => Db.TaskId("RBLELIG", "NO_ID") > 0, 30))));
        }

        [Fact]
        public void J5_RunRetryExpireAndCompact()
        {
            Db.Reset();
            // Two minutes ago, so LATE has both its start and its expiry (one minute ago) in the
            // past and ends EX, and the first TWICE task is the older of the two.
            string old = Date(DateTime.UtcNow.AddMinutes(-2));
            AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_INVOICE, "OK", 1, Date(Past), Date(Tomorrow));
            AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_FAILURE, "{}", LINKED_ENTITY_TYPE.LET_INVOICE, "FAIL", 1, Date(Past), Date(Tomorrow));
            AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_INVOICE, "LATE", 1, old, Date(DateTime.UtcNow.AddMinutes(-1)));
            AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{\"n\":1}", LINKED_ENTITY_TYPE.LET_INVOICE, "TWICE", 1, old, Date(Tomorrow));
            // This must be read before the second add, since TaskId returns the highest id. The
            // newer task with the same type and linked id makes the older one end SK.
            long older = Db.TaskId("TTSUCCESS", "TWICE");
            AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{\"n\":2}", LINKED_ENTITY_TYPE.LET_INVOICE, "TWICE", 1, Date(Past), Date(Tomorrow));
            long newer = Db.TaskId("TTSUCCESS", "TWICE");
            WithQueue(manager =>
            {
                AssertEndsWith(manager, Db.TaskId("TTSUCCESS", "OK"), "DN");
                AssertEndsWith(manager, Db.TaskId("TTFAILURE", "FAIL"), "FL,FP");
                AssertEndsWith(manager, Db.TaskId("TTSUCCESS", "LATE"), "EX");
                AssertEndsWith(manager, older, "SK");
                AssertEndsWith(manager, newer, "DN");
            });
            // A round trip of ALIVE through its string form must give ALIVE back.
            Assert.Equal(TASK_STATE.ALIVE, TaskHelper.GetTaskStateAsEnum(TaskHelper.GetTaskStateAsString(TASK_STATE.ALIVE)));
        }

        [Fact]
        public void J6_GlobalLockBetweenMonitorsAndCrashRecovery()
        {
            Db.Reset();
            QueueMonitor first = new QueueMonitor("MACHINE-A", "1"), second = new QueueMonitor("MACHINE-B", "1");
            EntityConnection a = Connection(), b = Connection();
            // Each monitor gets its own id and connection before they compete. The second acquire
            // fails while the first monitor holds the lock and succeeds after the release.
            first.GetNewQMTId(ref a);
            second.GetNewQMTId(ref b);
            Assert.True(first.AcquireGlobalLock(ref a));
            Assert.False(second.AcquireGlobalLock(ref b));
            Assert.True(first.ReleaseGlobalLock(ref a));
            Thread.Sleep(1100);
            Assert.True(second.AcquireGlobalLock(ref b));

            // A task this machine left started when it stopped.
            Db.Reset();
            AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_NONE, "CRASH", 1, Date(Past), Date(Tomorrow));
            long task = Db.TaskId("TTSUCCESS", "CRASH");
            // The expected history AB,DN means that on start the queue marks this leftover ST
            // execution AB and then runs the task to DN.
            Db.Exec("insert into qbadmingroup.tq_qmt_tracker (client_id, logged_date) values ('TEST-MACHINE-1', now())");
            Db.Exec("insert into qbadmingroup.tq_task_execution (task_id, pending_retries, next_execution_date, execution_status, expiry_date, create_date, started_date, qmt_id) " +
                    "values (@p0, 1, now(), 'ST', now() + interval '1 day', now(), now(), 1)", task);
            WithQueue(manager => AssertEndsWith(manager, task, "AB,DN"));
        }

        [Fact]
        public void J7_CleanupRemovesOldFinishedTasksOnly()
        {
            Db.Reset();
            foreach (string id in new[] { "OLD", "NEW" })
                AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_NONE, id, 1, Date(Past), Date(Tomorrow));
            // OLD is dated 30 days back and NEW stays current. With a 21-day span only OLD falls
            // outside, so the cleanup deletes it and keeps NEW with its one DN execution.
            Db.Exec("update qbadmingroup.tq_task_queue set db_creation_date = db_creation_date - interval '30 days' where linked_entity_id = 'OLD'");
            // The insert covers every task in the table, giving each task exactly one finished
            // execution.
            Db.Exec("insert into qbadmingroup.tq_task_execution (task_id, pending_retries, next_execution_date, execution_status, expiry_date, create_date) " +
                    "select task_id, 1, now(), 'DN', now(), now() from qbadmingroup.tq_task_queue");
            QueueMonitor monitor = new QueueMonitor("TEST-MACHINE-1", "1");
            monitor.SetCleanUpSpanDays(21);
            Assert.True(monitor.RunGlobalCleanup());
            Assert.Equal(-1, Db.TaskId("TTSUCCESS", "OLD"));
            long kept = Db.TaskId("TTSUCCESS", "NEW");
            Assert.Equal("DN", Db.States(kept));
        }

        [Fact]
        public void J8_PreferenceWrittenByATaskIsReadBack()
        {
            Db.Reset();
            // This singleton, with owner admin and this data, is expected to end DN and leave
            // REBILL_V2ENABLED readable as true.
            AddTask.AddSingletonTask(TASK_TYPE.REBILL_ELIGIBILITY_NOTIFICATION, "{\"RebillMerchant\":\"true\",\"Rebillv2Enabled\":\"true\"}",
                LINKED_ENTITY_TYPE.LET_NONE, "NOTE", 0, Past, Tomorrow, "admin");
            WithQueue(manager =>
            {
                AssertEndsWith(manager, Db.TaskId("RBLNOTIFN", "NOTE"), "DN");
                // The monitor answers reads while a task runs, as it does for the tasks that read.
                AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{}", LINKED_ENTITY_TYPE.LET_NONE, "READER", 1, Date(Past), Date(Tomorrow));
                long reader = Db.TaskId("TTSUCCESS", "READER");
                // Waits until the reader's latest state is ST, so the preference read below
                // happens while a task is running.
                AssertEndsWith(manager, reader, "ST");
                CancellationToken token = CancellationToken.None;
                // ReadPreference takes the token by reference, and CancellationToken.None cannot
                // be cancelled.
                Dictionary<string, string> read = TQAPI.ReadPreference(new List<PrefDataRead> { new PrefDataRead { key = "REBILL_V2ENABLED" } }, ref token);
                Assert.Equal("true", read["REBILL_V2ENABLED"]);
            });
        }
    }
}
