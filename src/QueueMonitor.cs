/*
 * Runs a background queue manager that repeatedly pulls due tasks from the tq_task_queue and
 * tq_task_execution tables, starts them, and records what they return. StartQMT checks its
 * settings, sets up the payments API and launches QMTMainLoop on a long-running task. Each pass of
 * that loop re-checks credentials, takes a database-wide global lock, runs recovery, and lets
 * QMTCoreLoop read up to RECS_TO_FETCH tasks and wait on the shared ResultsQueue for their
 * responses. Task results are written back through UpdateResultsToDB, which schedules retries with
 * growing delays, marks final states and removes the task from taskMap. The cancellation token,
 * taskMap, the global-lock fields and qmtStatus are shared across these methods, and KillQMT or a
 * credential change cancels the token to end waits and loops.
 */
using ManagedCommon.Utils;
using ManagedCommon.Utils.Tracing;
using PTQModel;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.EntityClient;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TaskQueue.DataAccess;
using TaskQueue.PTQTaskFactory;

namespace TaskQueue
{
    /// <summary>
    /// One instance holds a single queue-manager run. Construct it with the machine id, call
    /// StartQMT once to begin, NotifyNewTask to wake a sleeping loop early, and KillQMT to stop.
    /// Fetching and result handling happen on the task started by StartQMT.
    /// </summary>
    public class QueueMonitor : IDisposable
    {
        /// <summary>
        /// These values are compared as plain ints against what logCurrentTokenMethodInUse returns,
        /// in CheckForOAuthTokenAvailability and HandleResponse.
        /// </summary>
        public enum USE_METHOD { 
            METHOD_USER_TOKENS = 84, 
            /// <summary>
            /// Only METHOD_SHARED_TOKENS is compared against in this class; any other returned
            /// value counts as not using shared tokens.
            /// </summary>
            METHOD_SHARED_TOKENS = 340 
        }

        /// <summary>
        /// Supplies the live database connection string. CheckAdminPwdChanges compares it with the
        /// cached copy in dbConnectionString.
        /// </summary>
        private readonly ProxyToQb _proxyToQB = new ProxyToQb();
        /// <summary>
        /// StartQMT sets this to RUNNING, ExecuteLoopWait sets it to SLEEPING, and it becomes
        /// STOPPED when QMTMainLoop exits. NotifyNewTask signals only while it is SLEEPING.
        /// </summary>
        private QMT_STATUS qmtStatus;
        /// <summary>
        /// Provides the connection and metadata workspace for every SAConnection and
        /// EntityConnection opened here. CheckAdminPwdChanges swaps its connection when the
        /// credentials change.
        /// </summary>
        private TQDataAccessLayer _tqdataLayer;
        /// <summary>
        /// Mirrors the expiry written to tq_global_qmt the last time the lock was taken or
        /// extended, and is reset to DateTime.MinValue when that fails. HasGlobalLock trusts the
        /// hasGlobalLock flag only until this time.
        /// </summary>
        private DateTime nextExpiryTime = DateTime.MinValue;
        /// <summary>
        /// Filled lazily by GetDBConnectionString and cleared by ResetDBConnectionString.
        /// </summary>
        private String dbConnectionString;
        private String machineID;
        private String clientVersion;
        /// <summary>
        /// Holds the last counts string pushed by TrackTaskQueueStatus, so the same counts are not
        /// reported twice in a row.
        /// </summary>
        private String collectiveTaskStatus = String.Empty;

        //Key - task id Value - TQTask
        private Dictionary<long, TQTask> taskMap = new Dictionary<long, TQTask>();
        /// <summary>
        /// lastQMTid is this machine's highest tq_qmt_tracker id before this run registered, or 0
        /// when there is none. currentQMTId is the id of this run; it tags every execution row
        /// written here and the global lock row.
        /// </summary>
        public long lastQMTid;
        public long currentQMTId;
        /// <summary>
        /// Set only by AcquireGlobalLockInternal and cleared by ReleaseGlobalLock. Call
        /// HasGlobalLock when the expiry should also be checked.
        /// </summary>
        private bool hasGlobalLock;

        /// <summary>
        /// Measured in milliseconds. It is both the wait between main-loop passes and the
        /// results-queue timeout, so a task that returns nothing within this time is failed by
        /// ResultQueueWaitTimedOut.
        /// </summary>
        private int currentSleepTimeForQMT = 1800000; //30 minutes
        /// <summary>
        /// Caps the number of tasks in flight, because QMTCoreLoop asks for RECS_TO_FETCH minus the
        /// tasks still in taskMap.
        /// </summary>
        private int RECS_TO_FETCH = 5;
        /// <summary>
        /// Age in days after which finished tasks are removed by RunGlobalCleanup; a negative value
        /// turns the cleanup off. With 21, only tasks whose queue row was created more than 21 days
        /// ago are deleted.
        /// </summary>
        private int cleanup_span_in_days = 21;
        /// <summary>
        /// Lets NotifyNewTask and KillQMT end the sleep in ExecuteLoopWait early. Because it is
        /// auto-reset, one wait consumes one signal.
        /// </summary>
        AutoResetEvent mEvent = new AutoResetEvent(false);
        private int testTaskRescheduleTime = 0; // Default value for testing is 0. If you want the customized time to be in minutes e.g. the task should get reschedule after 10 minutes instead of default value which is started at 10 minutes and get incremented exponentially.
        public bool bIsAuthtokenRequired = false; //To Get Auth Token If App Starts with dedicated mode.
        /// <summary>
        /// Captured from the thread that calls StartQMT and passed to
        /// TQAPI.NotifyUserForPaymentsLogin, so the sign-in prompts raised from the loop thread go
        /// to that dispatcher.
        /// </summary>
        public static Dispatcher uiDispatcher = null;
        /// <summary>
        /// Holds the static result of InitializeQBPaymentsAPI from InitPaymentAPI.
        /// CheckForOAuthTokenAvailability does nothing while it is false.
        /// </summary>
        public static bool PaymentApiInitialize = false;
        /// <summary>
        /// CreateCancellationToken replaces cts_src and cancel_tkn together. Every loop reads the
        /// cancel_tkn field on each check, so a replaced token lets the loops go on, while
        /// cancelling the current one stops them.
        /// </summary>
        private CancellationTokenSource cts_src;
        public CancellationToken cancel_tkn;
        /// <summary>
        /// RunTheNewTasks sets this when CanCompactAndRun yields no runnable task. ReadTheNewTasks
        /// repeats its pass while it is true.
        /// </summary>
        private bool IsCompactedAllTasks = false;
        /// <summary>
        /// Makes RunGlobalCleanup run at most once per instance, on the first main-loop pass with
        /// internet access, whether or not that cleanup succeeds.
        /// </summary>
        private bool hasGlobalCleanupDone = false;

        /// <summary>
        /// The data layer is built from the cached connection string here, and the first token is
        /// created, so ResultsQueue already has a token and a timeout before StartQMT runs.
        /// </summary>
        public QueueMonitor(String strMachineID, String strClientVersion)
        {
            machineID = strMachineID;
            clientVersion = strClientVersion;

            _tqdataLayer = new TQDataAccessLayer(new DbConnectionData(GetDBConnectionString(), true));
            CreateCancellationToken();
        }

        #region Public fn

        /// <summary>
        /// Setup runs in this order: argument checks, QBProxy options, payments API, background
        /// catch-up tasks, permission and token checks, then the main loop. Any argument out of
        /// range keeps its field default. An exception thrown before the loop task starts is only
        /// logged, and qmtStatus then keeps its earlier value.
        /// </summary>
        public void StartQMT(
            int QMTSleepTimeInMinutes, int taskRescheduleTimeInSeconds, 
            int recs_to_Fetch, int cleanup_span, int sdkDelayInSeconds, 
            int stopRunningDownloadTasks,
            int stopRunningEligibilityTasks,
            int stopRunningInstantFundingTasks)
        {
            QBProxy.InitializeCoreVariables();

            // Only values between 1 minute and below the current sleep time are taken. For
            // example, 2 gives 60000 * 2 = 120000 ms for both the loop sleep and the results-queue
            // timeout.
            if (QMTSleepTimeInMinutes > 0 && QMTSleepTimeInMinutes < currentSleepTimeForQMT / 60000)
            {
                currentSleepTimeForQMT = 60000 * QMTSleepTimeInMinutes;
                ResultsQueue.GetResultsQueue().SetQueueTimeOut(currentSleepTimeForQMT);
            }  

            // The accepted range is 1 to 1199 seconds. Any accepted value replaces the exponential
            // retry delay in UpdateResultsToDB with this fixed number of seconds.
            if (taskRescheduleTimeInSeconds > 0 && taskRescheduleTimeInSeconds < 1200)
            {
                testTaskRescheduleTime = taskRescheduleTimeInSeconds;
            }

            // The accepted range is 1 to 9 tasks per fetch.
            if(recs_to_Fetch > 0 && recs_to_Fetch < 10)
            {
                RECS_TO_FETCH = recs_to_Fetch;
            }

            if(cleanup_span < 0 || cleanup_span > 15)
            {
                cleanup_span_in_days = cleanup_span;
            }

            // These four values go to QBProxy without any range check here.
            QBProxy.SetSDKQueryDelayInSeconds(sdkDelayInSeconds);
            QBProxy.StopRunningDownloadTasks(stopRunningDownloadTasks);
            QBProxy.StopRunningInstantFundingTasks(stopRunningInstantFundingTasks);
            QBProxy.StopRunningEligibilityTasks(stopRunningEligibilityTasks);
            try
            {
                // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread,
                // creating one if that thread has none.
                uiDispatcher = Dispatcher.CurrentDispatcher;
                InitPaymentAPI();  // QMT thread will be off only if new signin occurs in pay API which is  handled from UI.ie After login sdk context will be set to QMT only from here.
                
                /* We create one background task to do catch up processing for old recurring invoices,
                   This should happen asynchronously, as soon as the task Queue starts running
                */
                Task recurring_task = new Task(RebillSetup.AddRebillTasks, TaskCreationOptions.PreferFairness);
                // Rebill catch-up and instant-funding setup run on their own tasks and are not
                // awaited. They may still be adding tasks when the loop first reads the queue.
                recurring_task.Start();

                Task instantfunding_task = new Task(() => InstantFundingHelper.AddInstantFundingTasks(), TaskCreationOptions.PreferFairness);
                instantfunding_task.Start();

                // The user's permission is read once here and handed to the download task handler;
                // the loop never refreshes it.
                bool downloadTaskHasPermissionToCreatePaymentAndInvoice = Featuresbridge.CanUserCreatePaymentsAndInvoices();
                DownloadTaskGeneric.GetDownloadTaskGeneric().SetUserHasPermissionToCreatePaymentAndInvoice(downloadTaskHasPermissionToCreatePaymentAndInvoice);
                                
                // The token method is chosen before the loop starts.
                // CheckForOAuthTokenAvailability and HandleResponse later read it through
                // logCurrentTokenMethodInUse.
                QBProxy.Instance.determineTokenMethodToUse("StartQMT");
                QBProxy.Instance.logCurrentTokenMethodInUse("StartQMT");
                
                // LongRunning asks the scheduler for a dedicated thread, since this loop spends
                // most of its life blocked in long waits.
                Task t = new Task(QMTMainLoop, TaskCreationOptions.LongRunning);
                // RUNNING is set before Start, so the loop's own SLEEPING is never overwritten.
                qmtStatus = QMT_STATUS.RUNNING;
                t.Start();
            }
            catch (AggregateException ex)
            {
                TraceMessage.Error("QMT Task Failed: " + ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                TraceMessage.Error("QMTMainLoop : " + ex.Message);
            }
        }
        
        public QMT_STATUS GetQMTStatus()
        {
            return qmtStatus;
        }

        /// <summary>
        /// Stops the run. It cancels the token, wakes a sleeping loop, signals the SDK loop event,
        /// then closes the SDK connection and clears the payments instances. The token is not
        /// recreated, so a later StartQMT on this instance finds it already cancelled and its loop
        /// exits at once.
        /// </summary>
        public void KillQMT()
        {
            /*
             *  This has to drop the network connection as well as the qb connection to stop the pending task
             */
            cts_src.Cancel();
            mEvent.Set(); // If QMT thread is in sleep mode

            QBProxy.mSDKEvent.Set();
            // before closing the connection block it till the SDKLoop completes execution

            QBProxy.mSDKEvent.WaitOne(2000);
            TQAPI.CloseSDKConnection();

            QBProxy.Instance.ClearAllQBPaymentsInstance();
        }

        /// <summary>
        /// Signals only while the loop sleeps. A task added while the core loop runs is picked up
        /// instead by the ReadTaskFromQB call that follows each response.
        /// </summary>
        public void NotifyNewTask()
        {
            if (qmtStatus == QMT_STATUS.SLEEPING)
            {
                mEvent.Set();
            }
        }

        #region MainLoop 
        /// <summary>
        /// Body of the long-running task. Each pass re-checks credentials, takes the global lock
        /// and recovers global tasks, checks tokens, runs the core loop, does the one-time cleanup,
        /// releases the lock and then sleeps. Without internet access only the sleep runs. Any
        /// exception ends the loop for good.
        /// </summary>
        private void QMTMainLoop()
        {
            try
            {
                // TrackTQ is set up before recovery, because recovery already pushes task states
                // through UpdateResultsToDB.
                TrackTQ.Initialize(machineID, QBProxy.GetCompanyFileGuid());

                // Startup recovery runs once, before the first pass. It needs currentQMTId, which
                // InitializeQMT sets first.
                InitializeQMT();
                while (!cancel_tkn.IsCancellationRequested)
                {
                    TraceMessage.Info("QueueManager Started");

                    if (QMTHelper.IsInternetConnectionAvailable())
                    {
                        // Checked first, so a credential change swaps the connection and the token
                        // before any database work in this pass.
                        CheckAdminPwdChanges();
                        // Global recovery depends on holding the lock, which is re-taken here on
                        // every pass.
                        AcquireGlobalLockAndRunGlobalRecovery();

                        if (QBProxy.Instance.IsMASEnable())
                        {
                            // The token situation is checked before tasks are read, and only when
                            // MAS is enabled.
                            CheckForOAuthTokenAvailability();
                        }

                        // Returns when no task is in flight and nothing new was read, when the
                        // results wait times out, on cancellation, or on an entity error.
                        QMTCoreLoop();

                        if (!hasGlobalCleanupDone)
                        {
                            if(RunGlobalCleanup())
                            {
                                // Queue counts are tracked only after a cleanup that saved, so
                                // they describe the trimmed tables.
                                TrackTaskQueueStatus();
                            }
                            hasGlobalCleanupDone = true;
                        }
                        // The lock is released at the end of every pass, so another machine can
                        // take it while this one sleeps.
                        ReleaseGlobalLock();
                    }
                    else
                    {
                        TraceMessage.Info("No Internet connection. QMT is going to sleep.");
                    }
                    // Sleeps up to currentSleepTimeForQMT milliseconds unless cancelled or woken
                    // by mEvent.
                    ExecuteLoopWait();
                }
            }
            catch (EntityException ex)
            {
                TraceMessage.Error(" QMTMainLoop : " + ex.Message);
            }
            catch (AggregateException ex)
            {
                TraceMessage.Error("QMTMainLoop: " + ex.InnerException.Message);
            }
            catch (ConfigurationException ex)
            {
                TraceMessage.Error("QMTMainLoop: " + ex.Message);
            }
            catch (Exception ex)
            {
                TraceMessage.Error("QMTMainLoop : " + ex.Message);
            }
            // Reached on cancellation or after any exception. Nothing restarts the loop
            // afterwards.
            qmtStatus = QMT_STATUS.STOPPED;
            TraceMessage.Info("QMT Stopped");
            TraceMessage.Error("QueueManager Stopped");
        }

        #endregion 

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does work. It sets the static QBProxy.Instance to null, which
        /// every other user of that property in the process also sees.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                QBProxy.Instance = null;
            }
        }
        #endregion
        #endregion //Public fn

        #region Private fn

        /**
         *   If admin pwd changed then tera answers shall not be read form the default database
         */
        private void CheckAdminPwdChanges()
        {
            // Exceptions of every kind are only logged. In that case the old connection and token
            // stay in use.
            try
            {
                TraceMessage.Info("CheckAdminPwdChanges Started");
                // The proxy's current string is compared with the cached one by user id and
                // password only. A change to any other attribute does not trigger a reconnect.
                String[] tokens = Processtokens(string.Copy(_proxyToQB.GetDbConnectionString()));
                String[] tokens_this = Processtokens(GetDBConnectionString());
                // Processtokens always returns two entries, so the length checks pass. An
                // attribute missing on both sides compares equal as null.
                if (tokens_this != null && tokens != null && tokens_this.Length > 1 && tokens.Length > 1)
                {
                    if (tokens_this[0] != tokens[0] ||
                        tokens_this[1] != tokens[1])
                    {
                        // The order matters. The cache is cleared so GetDBConnectionString
                        // re-reads the new string, the data layer reconnects, the old token is
                        // cancelled so waits on it end, pending results are cleared, and a fresh
                        // token lets the loop continue.
                        ResetDBConnectionString();
                        _tqdataLayer.ChangeConnection(new DbConnectionData(GetDBConnectionString(), true));
                        cts_src.Cancel();
                        ResultsQueue.GetResultsQueue().ClearResults(ref cancel_tkn);
                        CreateCancellationToken();
                        TraceMessage.Info("CheckAdminPwdChanges Ended success");
                    }
                }
            }
            catch (Exception ex)
            {
                TraceMessage.Error("CheckAdminPwdChanges : Exception :" + ex.Message);
            }
        }

        private void CreateCancellationToken()
        {
            // Each call replaces both source and token. ResultsQueue is reset, then given the new
            // token and the current sleep time as its wait timeout, so later GetResults calls use
            // the new token.
            cts_src = new CancellationTokenSource();
            cancel_tkn = cts_src.Token;
            ResultsQueue.Clean();
            ResultsQueue.GetResultsQueue().SetCancellationToken(ref cancel_tkn);
            ResultsQueue.GetResultsQueue().SetQueueTimeOut(currentSleepTimeForQMT);
        }

        /// <summary>
        /// Returns [UID, PWD] taken from a semicolon-separated connection string, with double
        /// quotes removed. An entry stays null when its attribute is absent. All the text after the
        /// first '=' is taken.
        /// </summary>
        private String[] Processtokens(String conn)
        {
            // Matching uses ToUpper and Contains, so any letter case works, and a later matching
            // attribute overwrites an earlier one. For example, uid="abc" puts abc in the first
            // entry.
            String[] token = new String[2];

            String[] strAttributes = conn.Split(';');
            String doubleQuote = '"'.ToString();
            foreach (String attribute in strAttributes)
            {
                if (attribute.ToUpper().Contains("UID="))
                {
                    token[0] = attribute.Split(new[] { '=' }, 2)[1].Replace(doubleQuote, "");
                }
                else if (attribute.ToUpper().Contains("PWD="))
                {
                    token[1] = attribute.Split(new[] { '=' }, 2)[1].Replace(doubleQuote, "");
                }
            }
            return token;
        }

        /* If App Starts with unpdated auth token then We are checking 
         *  Auth token in Shared tokens. This will help sending task without pay Auth token failure. 
         *  Need Pay token so after geting token from QB call CreateCustomerAndPaymentMethod
         */
        private void CheckForOAuthTokenAvailability()
        {
            // Does nothing until InitPaymentAPI has succeeded.
            if (PaymentApiInitialize == true)
            {
                // Records the token method now in use; the prompt below is raised only for shared
                // tokens.
                int rslt = QBProxy.Instance.logCurrentTokenMethodInUse("401-response");
                WebHeaderCollection headerCollection = QBProxy.Instance.GetPayWebHeaderCollection();
                // The database is queried for pending tasks that need a token only when no
                // payments header collection is available.
                if (headerCollection == null)
                {
                    bIsAuthtokenRequired = IsTaskRquiredAuthTokenPresentInDB();

                    // The database result is kept only when shared tokens are in use. With any
                    // other method no prompt is shown and the flag ends false.
                    if(rslt != (int)USE_METHOD.METHOD_SHARED_TOKENS)
                    {
                        bIsAuthtokenRequired = false;
                    }

                    if (bIsAuthtokenRequired == true)
                    {
                        TQAPI.NotifyUserForPaymentsLogin(uiDispatcher, false);
                    }
                }
            }
        }

        /// <summary>
        /// Registers this run and does startup recovery on one connection, in this order: new QMT
        /// id, expiry of any global lock held by this machine's recent runs, abort of this
        /// machine's STARTED machine-specific tasks, then singleton recovery. Only entity and SQL
        /// Anywhere exceptions are caught here; any other exception ends QMTMainLoop.
        /// </summary>
        private void InitializeQMT()
        {
            try
            {
                using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
                {
                    EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection);

                    // Must run first, because the recovery steps compare against and write
                    // currentQMTId.
                    GetNewQMTId(ref entityConnection);
                    //Recovery from global lock 
                    RunGlobalLockRecovery(ref entityConnection);
                    RunCrashRecovery(ref entityConnection, false);
                    RunSingletonRecovery(ref entityConnection);
                }
            }
            catch (EntityCommandExecutionException ex)
            {
                TraceMessage.Error("InitializeQMT : CommandExecutionFailure : " + ex.Message);
            }
            catch (EntityException ex)
            {
                TraceMessage.Error("InitializeQMT : EntityException :" + ex.Message);
            }
            catch (SAException ex)
            {
                TraceMessage.Error("InitializeQMT : GeneralException : " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the static PaymentApiInitialize. On success it loads the shared-token auth cache
        /// and reports to TQAPI whether the user is signed in to payments.
        /// </summary>
        public void InitPaymentAPI()
        {
            PaymentApiInitialize = QBProxy.Instance.InitializeQBPaymentsAPI();

            if (PaymentApiInitialize == true)
            {
                
                QBProxy.Instance.InitalizePaymentAuthCacheSharedTokens();
                bool bCheckCredFlag = true;
                TQAPI.SetPaymentsAuthTokenAvailable(QBProxy.Instance.IsUserSignedinToPayments(bCheckCredFlag));
            }
        }

        /// <summary>
        /// Reads this machine's highest qmt_id, which DefaultIfEmpty turns into 0 when there is
        /// none. It then inserts a row holding only client_id and the UTC time, and reads the
        /// highest id again as currentQMTId. For example, if ids 7 and 9 are on record for this
        /// machine, lastQMTid is 9 and the new row's id becomes currentQMTId.
        /// </summary>
        public void GetNewQMTId(ref EntityConnection entityConnection)
        {
            using (TQEntities tqEntites = new TQEntities(entityConnection))
            {
                 lastQMTid = tqEntites.tq_qmt_tracker.Where(colCollection =>
                    colCollection.client_id == machineID).Select(colCollection =>
                    colCollection.qmt_id).DefaultIfEmpty().Max();

                 // The date is formatted into the SQL text, while client_id goes in as a parameter
                 // bound to the ? placeholder.
                 String strInsert = "insert into tq_qmt_tracker " +
                                       "( client_id, logged_date) values " +
                                       " ( ?,'" + DateTime.UtcNow.ToString(Featuresbridge.DB_DATE_FORMAT) + "')";

                 tqEntites.ExecuteStoreCommand(strInsert, new SAParameter("client_id", machineID));

                 currentQMTId = tqEntites.tq_qmt_tracker.Where(colCollection =>
                    colCollection.client_id == machineID).Select(colCollection =>
                    colCollection.qmt_id).DefaultIfEmpty().Max();
                TraceMessage.Info("TaskQueue : New Queue Manager ID: " + currentQMTId.ToString() + ". Last QMT id for same box : " + lastQMTid.ToString());

            }
        }

        /// <summary>
        /// Builds the response used by crash recovery. next_execution_date is set to now, and for
        /// ABORTED results UpdateResultsToDB keeps the response's own date. So when retries remain,
        /// the task is rescheduled at once instead of backing off.
        /// </summary>
        private TaskResponse GetTaskRespAborted(long task_id, String task_owner_type, String task_uuid, TASK_TYPE taskType)
        {
            TaskResponse tResp = new TaskResponse();
            tResp.task_uuid = task_uuid;
            tResp.task_id = task_id;
            tResp.task_owner_type = TaskHelper.GetTaskOwnerType(task_owner_type);
            tResp.ErrorDetails = "Task seems to be crashed. Marking as Abort";
            tResp.taskResult = TASK_STATE.ABORTED;
            tResp.completed_date = DateTime.UtcNow;
            tResp.taskType = taskType;
            tResp.next_execution_date = DateTime.UtcNow;
            return tResp;
        }

        /// <summary>
        /// Aborts singleton tasks left STARTED, in two passes. The first covers tasks started by
        /// this machine's three most recent earlier runs. The second covers every STARTED singleton
        /// from any run, either when the user count at startup is 1 or when its queue expiry has
        /// passed. Each abort goes through UpdateResultsToDB, which turns it into a retry or a
        /// permanent failure.
        /// </summary>
        public void RunSingletonRecovery(ref EntityConnection entityConnection)
        {
            String STR_SINGLETON = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);

            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning.");
                return;
            }
            TraceMessage.Info("Starting Singleton crash recovery");

            using (TQEntities tqEntites = new TQEntities(entityConnection))
            {
                // Descending order followed by Take(3) keeps the three newest earlier runs, those
                // with qmt_id below currentQMTId. A machine's first run finds none and skips the
                // first pass.
                var qmtList = tqEntites.tq_qmt_tracker.Where(e => e.client_id == machineID && e.qmt_id < currentQMTId)
                    .OrderByDescending(e => e.qmt_id).Take(3).Select(e => e.qmt_id).ToList();

                string STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);

                if (qmtList.Count > 0)
                {
                    // Materialised by ToList before the loop, because UpdateResultsToDB issues more
                    // commands on the same connection.
                    var tasksToMarkAborted = tqEntites.tq_task_execution.Where(e => qmtList.Contains((long)e.qmt_id) 
                        && e.execution_status == STR_STARTED)
                        .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                        recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                        .Where(e => e.recsData.task_owner_type == STR_SINGLETON)
                        .Select(e => new
                        {
                            e.recsData.task_id,
                            e.recsData.task_owner_type,
                            e.recsData.task_uuid,
                            e.recsData.task_type,
                        });

                    foreach (var oneTask in tasksToMarkAborted.ToList())
                    {
                        TaskResponse tResp = GetTaskRespAborted(oneTask.task_id, oneTask.task_owner_type, oneTask.task_uuid, TaskHelper.GetTaskTypeEnum(oneTask.task_type));
                        UpdateResultsToDB(tResp, ref entityConnection);
                    }
                }

                // When the startup user count is 1, every STARTED singleton is aborted whatever
                // its expiry. With more users, only those whose queue expiry has passed are
                // aborted.
                int numOfUsersAtStartup = QBProxy.GetNumberOfUsersAtStart();
                DateTime currentUTCTime = DateTime.UtcNow;

                // The filter reads as (singleton and one user) or (singleton and expired), because
                // && binds tighter than ||.
                var singletonTasksToAbort = tqEntites.tq_task_execution.Where(e => e.execution_status == STR_STARTED)
                        .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                        recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                        .Where(e => e.recsData.task_owner_type == STR_SINGLETON && numOfUsersAtStartup == 1 || e.recsData.task_owner_type == STR_SINGLETON && e.recsData.expiry_date < currentUTCTime)
                        .Select(e => new
                        {
                            e.recsData.task_id,
                            e.recsData.task_owner_type,
                            e.recsData.task_uuid,
                            e.recsData.task_type,
                        });

                foreach (var singleTask in singletonTasksToAbort.ToList())
                {
                    TaskResponse tResp = GetTaskRespAborted(singleTask.task_id, singleTask.task_owner_type, singleTask.task_uuid, TaskHelper.GetTaskTypeEnum(singleTask.task_type));
                    UpdateResultsToDB(tResp, ref entityConnection);
                }
            }
        }

        /* If machine failed without a global lock release then try to release global lock while starting the app.
        */
        public void RunGlobalLockRecovery(ref EntityConnection entityConnection)
        {   
            // Called from InitializeQMT after GetNewQMTId, so the tracker subquery below already
            // sees this run's id.
            using (TQEntities tqEntites = new TQEntities(entityConnection))
            {
                String strDateTime;
                String strSqlCommand;

                // Setting the expiry one minute in the past makes the row match the expiry_date <
                // now test in AcquireGlobalLockInternal, so any machine can take the lock on its
                // next attempt.
                DateTime now = DateTime.UtcNow;
                now = now.AddMinutes(-1);
                strDateTime = now.ToString(Featuresbridge.DB_FETCH_DATE_FORMAT);

                // The subquery covers this machine's five newest tracker ids, currentQMTId among
                // them.
                strSqlCommand = String.Format("update QBAdminGroup.tq_global_qmt set expiry_date = '{0}' " +
                                              "where global_qmt_id in (select top 5 qmt_id " +
                                              "from tq_qmt_tracker where client_id = ? order by qmt_id DESC)", strDateTime);

                // A positive row count means one of those runs still held the lock row. It is only
                // logged.
                if (tqEntites.ExecuteStoreCommand(strSqlCommand, new SAParameter("client_id", machineID)) > 0)
                {
                    TraceMessage.Info(String.Format("Global lock acquired and not released by machine:{0} cleaned up", machineID));
                }
            }
        }
        
        /**
         *  This shall be triggered only on start up to recover from crashes
         *  All the tasks (TASK_EXECUTION where task_state = {Started}) for the platform where we are going to start shall be 
         *  set to task_state = {Aborted}. Retries shall be handled by the platform specific cleanup
         * 
         */
        public void RunCrashRecovery(ref EntityConnection entityConnection, bool runGlobal)
        {
            // Returns at once on cancellation. Each abort is written through UpdateResultsToDB on
            // the caller's connection, which schedules a retry when retries remain.
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning.");
                return;
            }
            TraceMessage.Info("Starting crash recovery");
            using (TQEntities tqEntites = new TQEntities(entityConnection))
            {
                String STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
                String STR_MSPECIFIC = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC);
                String STR_GLOBAL = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.GLOBAL_TASK);

                // runGlobal chooses the set. False aborts this machine's machine-specific tasks.
                // True aborts every global task, and the call with true in
                // AcquireGlobalLockAndRunGlobalRecovery happens only while HasGlobalLock is true.
                var tasksToMarkAborted = tqEntites.tq_task_execution.Where(e => e.execution_status == STR_STARTED)
                        .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                        recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                        .Where(e => ((runGlobal == false) && (e.recsData.task_owner_type == STR_MSPECIFIC) && (e.recsData.task_owner_value == machineID)) ||
                                    ((runGlobal == true) && (e.recsData.task_owner_type == STR_GLOBAL)))
                        .Select(e => new
                        {
                            e.recsData.task_id,
                            e.recsData.task_owner_type,
                            e.recsData.task_uuid,
                            e.recsData.task_type,
                        });
                TraceMessage.Info("Fetching Machine Specific failed tasks");

                foreach (var oneTask in tasksToMarkAborted.ToList())
                {
                    // Stops between tasks on cancellation. Tasks already handled stay aborted.
                    if (cancel_tkn.IsCancellationRequested)
                    {
                        break;
                    }
                    TaskResponse tResp = GetTaskRespAborted(oneTask.task_id, oneTask.task_owner_type, oneTask.task_uuid, TaskHelper.GetTaskTypeEnum(oneTask.task_type));
                    UpdateResultsToDB(tResp, ref entityConnection);
                }
            }
            TraceMessage.Info("Crash recovery completed");
        }

        //Util fn
        private void AcquireGlobalLockAndRunGlobalRecovery()
        {
            // Runs once per main-loop pass. Releasing first turns the acquire below into a fresh
            // take with a new 30-minute expiry; AcquireGlobalLock would otherwise return at once
            // while hasGlobalLock is set. With the lock held, STARTED global tasks are aborted so
            // they can be retried.
            try
            {
                using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
                {
                    EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection);
                    //ReleaseGlobalLock can not be called under AcquireGlobalLockInternal since this sets the expiry date to the next expiry time
                    //Hence causing the Global lock never to occur

                    ReleaseGlobalLock(ref entityConnection);
                    AcquireGlobalLock(ref entityConnection);

                    // Global recovery is skipped when the lock was not obtained, or when
                    // cancellation arrived in the meantime.
                    if (HasGlobalLock() && !cancel_tkn.IsCancellationRequested)
                    {
                        //We set has global lock in the above statement hence passing true
                        RunCrashRecovery(ref entityConnection, true);
                    }
                }
            }
            catch (EntityCommandExecutionException ex)
            {
                TraceMessage.Error("AcquireGlobalLockAndRunGlobalRecovery : CommandExecutionFailure : " + ex.Message);
            }
            catch (EntityException ex)
            {
                TraceMessage.Error("AcquireGlobalLockAndRunGlobalRecovery : EntityException :" + ex.Message);
            }
            catch (SAException ex)
            {
                TraceMessage.Error("AcquireGlobalLockAndRunGlobalRecovery : GeneralException : " + ex.Message);
            }          
        }

        /// <summary>
        /// Counts three groups and pushes them to TrackTQ only when they change. The first group is
        /// the execution rows in a finished state, the second is the execution rows of every other
        /// task, and the third is the queue rows counted in neither. The counts are joined as
        /// digits, so 3, 1 and 2 give 312, and the result is compared with the last pushed string.
        /// The all-zero 000 is never pushed.
        /// </summary>
        public void TrackTaskQueueStatus()
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning before starting cleanup.");
                return;
            }

            String STR_DONE = TaskHelper.GetTaskStateAsString(TASK_STATE.DONE);
            String STR_FAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED);
            String STR_ABORTED = TaskHelper.GetTaskStateAsString(TASK_STATE.ABORTED);
            String STR_EXPIRED = TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED);
            String STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
            String STR_PFAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED_PERMANENTLY);

            using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
            {
                using (EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection))
                {
                    using (TQEntities tqEntities = new TQEntities(entityConnection))
                    {
                        //Get tasks that are faile permanently, completed and failed, skipped and expired tasks 
                        var taskIdList = tqEntities.tq_task_execution.Where(e =>
                            e.execution_status == STR_DONE || e.execution_status == STR_EXPIRED || e.execution_status == STR_PFAILED ||
                            (e.execution_status == STR_FAILED && e.pending_retries == 0) ||
                            (e.execution_status == STR_ABORTED && e.pending_retries == 0) || //Failed retries over
                            (e.execution_status == STR_SCHEDULED && e.next_execution_date >= e.expiry_date)
                        ).Select(e => e.task_id).ToList();

                        // Counts rows, not distinct tasks, so a task with several finished rows
                        // adds one per row.
                        int doneStat = taskIdList.Count();
                        var tempTaskIdlist = tqEntities.tq_task_execution.Where(e => !taskIdList.Contains(e.task_id)).Select(e => e.task_id).ToList();

                        int failedPstat = tempTaskIdlist.Count();
                        taskIdList.AddRange(tempTaskIdlist);
                        int pendingPStat = tqEntities.tq_task_queue.Where(e => !taskIdList.Contains(e.task_id)).Select(e => e.task_id).ToList().Count();

                        string collectiveTaskStat = Convert.ToString(doneStat) + Convert.ToString(failedPstat) + Convert.ToString(pendingPStat);
                        if (collectiveTaskStat != collectiveTaskStatus && collectiveTaskStat != "000")
                        {
                            collectiveTaskStatus = collectiveTaskStat;
                            TrackTQ.TrackQueueStatus(Convert.ToString(pendingPStat), Convert.ToString(doneStat), Convert.ToString(failedPstat), Convert.ToString(currentQMTId));
                        }
                    }
                }
            }
        }
        
        //Util fn
        public bool RunGlobalCleanup()
        {
            // Deletes finished tasks older than cleanup_span_in_days and returns true only when
            // the deletions were saved. Non-machine-specific rows are included only while this
            // instance holds the global lock, and machine-specific rows only when this machine
            // owns them. Every execution row of a selected task is deleted along with its queue
            // row. A PDF linked to a deleted queue row is removed when no live task shares its
            // entity key.
            String STR_DONE, STR_EXPIRED, STR_PFAILED, STR_SKIPPED, STR_FAILED, STR_ABORTED, STR_SCHEDULED;

            bool isSuccess = false;
            DateTime currentUTCTime, cleanupCutoffDate;
            List<String> deletableTasks;
            String STR_MSPECIFIC, STR_STARTED;
            // This local shadows the field and is filled from HasGlobalLock, so a lock past its
            // expiry counts as not held.
            bool hasGlobalLock;
            
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning before starting cleanup.");
                return false;
            }

            if(cleanup_span_in_days < 0)
            {
                TraceMessage.Info("Cleanup Disabled");
                return false;
            }

            try
            {
                using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
                {
                    using (EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection))
                    {
                        using (TQEntities tqEntites = new TQEntities(entityConnection))
                        {
                            STR_MSPECIFIC = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC);
                            STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
                            STR_DONE = TaskHelper.GetTaskStateAsString(TASK_STATE.DONE);
                            STR_FAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED);
                            STR_ABORTED = TaskHelper.GetTaskStateAsString(TASK_STATE.ABORTED);
                            STR_EXPIRED = TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED);
                            STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
                            STR_PFAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED_PERMANENTLY);
                            STR_SKIPPED = TaskHelper.GetTaskStateAsString(TASK_STATE.SKIPPED);
                            
                            cleanupCutoffDate = DateTime.UtcNow.AddDays(-cleanup_span_in_days);
                            hasGlobalLock = HasGlobalLock();
                            // Only task types listed by TaskHelper.GetDeletableTaskTypes are ever
                            // removed.
                            deletableTasks = TaskHelper.GetDeletableTaskTypes();
                            
                            currentUTCTime = DateTime.UtcNow;

                            // A task qualifies when one of its execution rows is finished, its
                            // queue row was created before the cutoff, and its type is deletable.
                            // Here finished also covers SKIPPED and SCHEDULED rows that are past
                            // expiry.
                            var taskIdList = tqEntites.tq_task_execution.Where(e =>
                             e.execution_status == STR_DONE || e.execution_status == STR_EXPIRED || e.execution_status == STR_PFAILED ||
                             e.execution_status == STR_SKIPPED ||
                             (e.execution_status == STR_FAILED && e.pending_retries == 0) ||
                             (e.execution_status == STR_ABORTED && e.pending_retries == 0) || //Failed retries over
                             (e.execution_status == STR_SCHEDULED && currentUTCTime >= e.expiry_date)
                             )
                             .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                             recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                             .Where(e => e.recsData.db_creation_date < cleanupCutoffDate && deletableTasks.Contains(e.recsData.task_type) &&
                                (e.recsData.task_owner_type != STR_MSPECIFIC && hasGlobalLock == true ||
                                (e.recsData.task_owner_type == STR_MSPECIFIC && e.recsData.task_owner_value == machineID)))
                             .Select(e => e.recsData.task_id);

                            if (cancel_tkn.IsCancellationRequested)
                            {
                                TraceMessage.Info("Run QMT is false. Returning before executing query.");
                                return false;
                            }

                            // Materialised once, so the same id list drives both deletes.
                            var taskIdListToDelete = taskIdList.ToList();
                            // Selects every execution row of the chosen tasks, not only the
                            // finished row that qualified them.
                            var taskListTODelete = tqEntites.tq_task_execution.Where(e => taskIdListToDelete.Contains(e.task_id)).ToList();

                            foreach (var taskExecution in taskListTODelete)
                            {
                                // DeleteObject only marks the entity. Nothing leaves the database
                                // until SaveChanges below.
                                tqEntites.tq_task_execution.DeleteObject(taskExecution);
                            }

                            TraceMessage.Info("Cleanup: recs from task_execution are deleted");

                            var taskQueueRemainingList = tqEntites.tq_task_queue.Where(e => taskIdListToDelete.Contains(e.task_id)).ToList();
                            // Live work means STARTED or SCHEDULED executions plus queue rows
                            // never scheduled. Their entity keys protect a PDF from deletion.
                            var startedOrScheduledIdList = tqEntites.tq_task_execution.Where(e =>
                                e.execution_status == STR_STARTED || e.execution_status == STR_SCHEDULED
                                ).Select(e => e.task_id).ToList();

                            var uniqueTasksInTaskExecution = tqEntites.tq_task_execution.Select(e => e.task_id).Distinct().ToList();
                            // Never-scheduled tasks are those with no execution row at all.
                            var tasksNeverScheduled = tqEntites.tq_task_queue.Where(e=> !uniqueTasksInTaskExecution.Contains(e.task_id)).Select(e=> e.task_id).ToList();

                            tasksNeverScheduled.AddRange(startedOrScheduledIdList);

                            // A key is linked_entity_id, linked_entity_type and task_type joined
                            // into one string, the same key used for sequencing in
                            // ReadNewTasksFromTaskQueue. Machine-specific rows of other machines
                            // are left out.
                            var RemainingSet = tqEntites.tq_task_queue
                                .Where(e => tasksNeverScheduled.Contains(e.task_id)
                                    && (e.task_owner_type != STR_MSPECIFIC || (e.task_owner_type == STR_MSPECIFIC && e.task_owner_value == machineID))).Select(e => e.linked_entity_id + e.linked_entity_type + e.task_type).ToList();

                            foreach (var taskInqueue in taskQueueRemainingList)
                            {
                                tqEntites.tq_task_queue.DeleteObject(taskInqueue);

                                // The PDF is deleted only when no live task shares the removed
                                // row's key and the task type needs user-level file path
                                // permission. A task_data that yields no PDF data is skipped.
                                if (!RemainingSet.Contains(taskInqueue.linked_entity_id + taskInqueue.linked_entity_type + taskInqueue.task_type) && QMTHelper.IsTaskRequiredUserLevelFilePathPermission(taskInqueue.task_type))
                                {
                                    TQAPI.UploadPDFData getUploadDataFromtask = TQAPI.GetPDFData(taskInqueue.task_data);
                                    if (getUploadDataFromtask != null)
                                    {
                                        QBProxy.Instance.DeletePdfFile(getUploadDataFromtask.PDFPath);
                                        TraceMessage.Info("Cleanup : Deleted the pdf : " + getUploadDataFromtask.PDFPath);
                                    }
                                }
                            }

                            // SaveChanges runs only without cancellation. Otherwise the marked
                            // deletions go away with the disposed context, and false is returned.
                            if (!cancel_tkn.IsCancellationRequested)
                            {
                                tqEntites.SaveChanges();
                                TraceMessage.Info("Number of records Deleted task_execution table is " + taskListTODelete.Count());
                                TraceMessage.Info("Number of records Deleted task_queue is " + taskQueueRemainingList.Count());
                                isSuccess = true;
                            }
                            else
                            {
                                TraceMessage.Info("QMT Shutdown.");
                            }
                        }
                    }
                }
            }
            catch (System.Data.EntityCommandCompilationException ex)
            {
                TraceMessage.Error("AcquireGlobalLockAndRunGlobalRecovery : CommandExecutionFailure : " + ex.Message);
            }
            catch (EntityException ex)
            {
                TraceMessage.Error("AcquireGlobalLockAndRunGlobalRecovery : EntityException :" + ex.Message);
            }
            catch (SAException ex)
            {
                TraceMessage.Error("AcquireGlobalLockAndRunGlobalRecovery : GeneralException : " + ex.Message);
            }

            return isSuccess;
        }

        /// <summary>
        /// Returns at once when cancelled, so KillQMT ends the main loop without a final sleep.
        /// Otherwise WaitOne returns when mEvent is signalled or after currentSleepTimeForQMT
        /// milliseconds, which is 30 minutes by default.
        /// </summary>
        private void ExecuteLoopWait()
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                return;
            }
            qmtStatus = QMT_STATUS.SLEEPING;
            TraceMessage.Info("ExecuteLoopWait : QueueManager is suspended for " + currentSleepTimeForQMT.ToString() + " miliseconds");
            mEvent.WaitOne(currentSleepTimeForQMT);
        }

        /// <summary>
        /// Reads and caches a copy of the proxy's connection string on first use. Until
        /// ResetDBConnectionString clears the cache, later changes in the proxy are noticed only by
        /// CheckAdminPwdChanges.
        /// </summary>
        public String GetDBConnectionString()
        {
            if (this.dbConnectionString == null)
            {
                this.dbConnectionString = string.Copy( _proxyToQB.GetDbConnectionString());
            }
            return this.dbConnectionString;
        }

        public void ResetDBConnectionString()
        {
            this.dbConnectionString = null;
        }

        #endregion  //Private fn

        #region GlobalLock

        /// <summary>
        /// While hasGlobalLock is set this returns true at once, even if the expiry has passed.
        /// Otherwise it tries a fresh take.
        /// </summary>
        public bool AcquireGlobalLock(ref EntityConnection entityConnection)
        {
            if (hasGlobalLock)
            {
                return hasGlobalLock;
            }
            bool extend = false;
            AcquireGlobalLockInternal(ref entityConnection, extend);
            return hasGlobalLock;
        }

        /// <summary>
        /// Tries only while hasGlobalLock is set. On success the row's expiry moves to now plus 30
        /// minutes; on failure hasGlobalLock becomes false. It is called before each fetch and
        /// before saving a global task's result.
        /// </summary>
        public bool ExtendGlobalLock(ref EntityConnection entityConnection)
        {
            if (!hasGlobalLock)
            {
                return hasGlobalLock;
            }
            bool extend = true;
            AcquireGlobalLockInternal(ref entityConnection, extend);
            return hasGlobalLock;
        }

        /// <summary>
        /// Works on tq_global_qmt inside a serializable transaction. A fresh take claims the row
        /// only when its expiry has passed, writing this run's id and now plus 30 minutes. An
        /// extend only moves the expiry while the row is still this run's and unexpired. Exactly
        /// one updated row, with no cancellation, commits and sets the lock fields; any other
        /// outcome leaves the lock not held.
        /// </summary>
        public void AcquireGlobalLockInternal(ref EntityConnection entityConnection, bool extend)
        {
            TraceMessage.Info("Acquiring Global Lock");
            // Cleared first, so any failure below, an exception included, leaves the lock treated
            // as not held.
            hasGlobalLock = false;
            using (TQEntities tqEntites = new TQEntities(entityConnection))
            {
                tqEntites.Connection.Open();
                using (DbTransaction transaction = tqEntites.Connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    // For example, a lock taken at 10:00 UTC expires at 10:30 unless
                    // ExtendGlobalLock moves it on.
                    DateTime expiryTime = DateTime.UtcNow.AddMinutes(30);
                    String strExpiryTime = expiryTime.ToString(Featuresbridge.DB_FETCH_DATE_FORMAT);
                    String strNow = DateTime.UtcNow.ToString(Featuresbridge.DB_FETCH_DATE_FORMAT);
                    String strSqlCommand = String.Empty;

                    if (!extend)
                    {
                        strSqlCommand = "update QBAdminGroup.tq_global_qmt set expiry_date   = '" + strExpiryTime + "',global_qmt_id = " + currentQMTId.ToString() + " where expiry_date < '" + strNow + "'";
                    }
                    else
                    {
                        strSqlCommand = "update QBAdminGroup.tq_global_qmt set expiry_date = '" + strExpiryTime + "' where global_qmt_id = " + currentQMTId.ToString() + " and expiry_date > '" + strNow + "'";
                    }

                    if (tqEntites.ExecuteStoreCommand(strSqlCommand) == 1 && !cancel_tkn.IsCancellationRequested)
                    {
                        transaction.Commit();
                        tqEntites.Connection.Close();
                        hasGlobalLock = true;
                        nextExpiryTime = expiryTime;
                        TraceMessage.Info("Successfully Obtained Global Lock.");
                        return;
                    }

                    // Disposing the transaction without Commit rolls the update back.
                    transaction.Dispose();
                    tqEntites.Connection.Close();
                    nextExpiryTime = DateTime.MinValue;
                    TraceMessage.Info("Failed to obtain Global Lock. QMT Status is " + cancel_tkn.IsCancellationRequested.ToString());
                }
            }
        }

        /// <summary>
        /// True only while the flag is set and the local clock is before nextExpiryTime. A lock not
        /// extended within 30 minutes stops counting here even before another machine takes it.
        /// </summary>
        public bool HasGlobalLock()
        {
            if (hasGlobalLock && DateTime.UtcNow < nextExpiryTime)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens its own connection. It is used at the end of each main-loop pass.
        /// </summary>
        public void ReleaseGlobalLock()
        {
            using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
            {
                EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection);
                ReleaseGlobalLock(ref entityConnection);
            }
        }

        /// <summary>
        /// Returns false and changes nothing when this instance does not hold the lock or
        /// cancellation is requested. Otherwise it sets the row's expiry to now for this run's id,
        /// so the next acquire by any machine can claim it, and clears hasGlobalLock. On a logged
        /// entity error the flag stays set.
        /// </summary>
        public bool ReleaseGlobalLock(ref EntityConnection entityConnection)
        {
            try
            {
                if (!hasGlobalLock)
                {
                    TraceMessage.Info(" We don't own global lock. ");
                    return false;
                }
                if (cancel_tkn.IsCancellationRequested)
                {
                    TraceMessage.Info("Run QMT is false. Returning before starting cleanup.");
                    return false;
                }
                using (TQEntities tqEntites = new TQEntities(entityConnection))
                {
                    String strNow = DateTime.UtcNow.ToString(Featuresbridge.DB_FETCH_DATE_FORMAT);
                    String strSqlCommand = "update QBAdminGroup.tq_global_qmt set expiry_date = '" + strNow + "' where global_qmt_id = " + currentQMTId.ToString();
                    tqEntites.ExecuteStoreCommand(strSqlCommand);
                }
                hasGlobalLock = false;
                TraceMessage.Info("******Global Lock Released ******");
            }
            catch (EntityException ex)
            {
                TraceMessage.Error("Error in Releasing Global Lock " + ex.Message);
            }
            return true;
        }

        public DateTime GetNextExpiryTime()
        {
            return nextExpiryTime;
        }

        #endregion // GlobalLock

        #region testonly

        /// <summary>
        /// Changes only the loop wait. The results-queue timeout keeps the value it got in StartQMT
        /// or CreateCancellationToken.
        /// </summary>
        public void SetCurrentSleepTimeforQMT(int sleepTime)
        {
            this.currentSleepTimeForQMT = sleepTime;
        }

        public int GetCurrentSleepTimeforQMT()
        {
            return this.currentSleepTimeForQMT;
        }

        /// <summary>
        /// Has no range check, unlike StartQMT. Setting 0 brings back the exponential retry delay.
        /// </summary>
        public void SetTaskRescheduleTime(int rescheduleTime)
        {
            testTaskRescheduleTime = rescheduleTime;
        }

        public int GetTaskRescheduleTime()
        {
            return testTaskRescheduleTime;
        }

        /// <summary>
        /// Skips the 1 to 9 check that StartQMT applies.
        /// </summary>
        public void SetRecordToFetch(int recordToFetch) {
            this.RECS_TO_FETCH = recordToFetch;
        }

        public int GetRecordToFetch()
        {
            return this.RECS_TO_FETCH;
        }

        /// <summary>
        /// A negative value turns RunGlobalCleanup off.
        /// </summary>
        public void SetCleanUpSpanDays(int spanDays)
        {
            this.cleanup_span_in_days = spanDays;
        }

        public int GetCleanUpSpanDays()
        {
            return this.cleanup_span_in_days;
        }

        #endregion

        #region FetchTask

        /// <summary>
        /// Fetches and starts up to recsToFetch tasks. It renews the global lock, expires overdue
        /// tasks for each owner type, starts due scheduled retries, and then fills the rest with
        /// new tasks. For example, with recsToFetch 5 and 3 scheduled tasks read, 2 slots go to
        /// ReadTheNewTasks. It returns true when the combined count is above zero, and a zero or
        /// negative request returns false without touching the database.
        /// </summary>
        public bool ReadTaskFromQB(int recsToFetch)
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning.");
                return false;
            }
            if (!QMTHelper.IsInternetConnectionAvailable())
            {
                TraceMessage.Info("No Internet availability. Returning");
                return false;
            }
            if (recsToFetch <= 0)
            {
                TraceMessage.Warning("ReadTaskFromQB : recsToFetch is 0. So, returning. ");
                return false;
            }

            int tasksRead = 0;
            TraceMessage.Info(" ReadTaskFromQB : Start reading tasks to execute");
            try
            {
                using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
                {
                    EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection);
                    TQEntities tqEntites = new TQEntities(entityConnection);

                    // Extending here keeps the lock alive while tasks run. If it fails,
                    // HasGlobalLock stays false for the rest of this fetch, so global tasks are
                    // neither expired nor read; machine-specific and singleton expiry still run.
                    ExtendGlobalLock(ref entityConnection);
                    if (HasGlobalLock())
                    {
                        UpdateExpiredTaskStates(ref tqEntites, TASK_OWNER_TYPE.GLOBAL_TASK);
                    }
                    UpdateExpiredTaskStates(ref tqEntites, TASK_OWNER_TYPE.MACHINE_SPECIFIC);
                    UpdateExpiredTaskStates(ref tqEntites, TASK_OWNER_TYPE.SINGLETON);

                    List<String> supportedTaskTypes = TaskHelper.GetHandleableTaskTypes();
                    // Scheduled retries come first, so the new-task read only gets the slots they
                    // leave.
                    tasksRead = ReadTheScheduledTasks(ref tqEntites, recsToFetch, supportedTaskTypes);
                    TraceMessage.Info(" ReadTaskFromQB : " + tasksRead.ToString() + " scheduled tasks fetched.");

                    int remainingToFetch = recsToFetch - tasksRead;
                    if (remainingToFetch > 0)
                    {
                        int newTasksRead = ReadTheNewTasks(ref tqEntites, remainingToFetch, supportedTaskTypes);
                        tasksRead += newTasksRead;
                        TraceMessage.Info("ReadTaskFromQB : " + newTasksRead.ToString() + " new tasks fetched.");
                    }
                }
                TraceMessage.Info("Completed reading Tasks. Total tasks read : " + tasksRead.ToString());
            }
            catch (EntityException ex)
            {
                TraceMessage.Error("Error in reading Task" + ex.Message);
            }
            return tasksRead > 0;
        }

        // Marks the scheduled and never scheduled tasks of the given owner type whose expiry date has passed as expired
        public void UpdateExpiredTaskStates(ref TQEntities tqEntites, TASK_OWNER_TYPE task_owner_type)
        {
            // Runs for one owner type per call: machine-specific rows only for this machine,
            // global rows only while the lock holds, and singleton rows always. Expired SCHEDULED
            // rows are switched to EXPIRED in place, and never-scheduled queue rows past expiry
            // get a new EXPIRED execution row. Only EntityCommandExecutionException is caught.
            try
            {
                if (cancel_tkn.IsCancellationRequested)
                {
                    TraceMessage.Info("Run QMT is false. Returning.");
                    return;
                }

                String STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
                String STR_EXPIRED = TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED);
                String STR_MSPECIFIC = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC);
                String STR_GLOBAL = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.GLOBAL_TASK);
                String STR_SINGLETON = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);
                // The lock state is read once, so the whole update works from a single view of it.
                bool localHasGlobalLock = HasGlobalLock();
                DateTime currentUTCTime = DateTime.UtcNow;

                var expiredTaskListInTaskExecution = tqEntites.tq_task_execution.Where(e =>
                    currentUTCTime >= e.expiry_date && e.execution_status == STR_SCHEDULED)
                    .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                    recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                    .Where(e => (task_owner_type == TASK_OWNER_TYPE.MACHINE_SPECIFIC && e.recsData.task_owner_type == STR_MSPECIFIC && e.recsData.task_owner_value == machineID) ||
                                (task_owner_type == TASK_OWNER_TYPE.GLOBAL_TASK && localHasGlobalLock == true && e.recsData.task_owner_type == STR_GLOBAL) ||
                                (task_owner_type == TASK_OWNER_TYPE.SINGLETON && e.recsData.task_owner_type == STR_SINGLETON))
                    .Select(e => e.recsData.task_id).ToList();

                var expiredExecutions = tqEntites.tq_task_execution.Where(e =>
                    e.execution_status == STR_SCHEDULED && expiredTaskListInTaskExecution.Contains(e.task_id)).ToList();

                // Each expiry is saved on its own. The state-change callback is skipped when
                // SaveChangesWithSingletonExceptionHandling returns true.
                foreach (var expiredExecution in expiredExecutions)
                {
                    expiredExecution.execution_status = STR_EXPIRED;
                    var queuedTask = tqEntites.tq_task_queue.Where(e => e.task_id == expiredExecution.task_id).FirstOrDefault();

                    if (!SaveChangesWithSingletonExceptionHandling(ref tqEntites, TaskHelper.GetTaskOwnerType(queuedTask.task_owner_type)))
                    {
                        ITaskStateEvents task = TaskHelper.GetITaskStateEventsTaskType(TaskHelper.GetTaskTypeEnum(queuedTask.task_type));
                        if (task != null)
                            task.OnTaskStateChange(TASK_STATE.EXPIRED);
                    }
                }

                // Left as a query, so it becomes a subquery. Tasks with any execution row are
                // excluded, and only never-scheduled ones remain.
                var tasksIdList = tqEntites.tq_task_execution.Select(tte => tte.task_id).Distinct();

                var neverScheduledExpiredTasks = tqEntites.tq_task_queue.Where(e =>
                    !tasksIdList.Contains(e.task_id) && e.expiry_date <= currentUTCTime &&
                    ((task_owner_type == TASK_OWNER_TYPE.MACHINE_SPECIFIC && e.task_owner_type == STR_MSPECIFIC && e.task_owner_value == machineID) ||
                     (task_owner_type == TASK_OWNER_TYPE.GLOBAL_TASK && localHasGlobalLock == true && e.task_owner_type == STR_GLOBAL) ||
                     (task_owner_type == TASK_OWNER_TYPE.SINGLETON && e.task_owner_type == STR_SINGLETON))).ToList();

                foreach (var queuedTask in neverScheduledExpiredTasks)
                {
                    // A never-scheduled task gets its first execution row directly in the EXPIRED
                    // state, carrying the queue row's retry count. It is then reported to tracking
                    // with the message Task expired.
                    tq_task_execution tqTask = TaskHelper.GetTaskExecutionEntry(queuedTask.task_id, queuedTask.expiry_date, queuedTask.retry_count.Value, TASK_STATE.EXPIRED, currentQMTId);
                    tqEntites.tq_task_execution.AddObject(tqTask);

                    if (!SaveChangesWithSingletonExceptionHandling(ref tqEntites, TaskHelper.GetTaskOwnerType(queuedTask.task_owner_type)))
                    {
                        ITaskStateEvents task = TaskHelper.GetITaskStateEventsTaskType(TaskHelper.GetTaskTypeEnum(queuedTask.task_type));
                        if (task != null)
                            task.OnTaskStateChange(TASK_STATE.EXPIRED);
                    }

                    TrackTQ.PushTaskStateToTrinity(new TaskInfo
                    {
                        taskUuid = queuedTask.task_uuid,
                        taskSpecificData = null,
                        taskId = tqTask.task_id.ToString(),
                        taskStatus = tqTask.execution_status,
                        pendingRetries = tqTask.pending_retries.ToString(),
                        errorMessage = "Task expired",
                        taskType = queuedTask.task_type
                    });
                }
            }
            catch (EntityCommandExecutionException ex)
            {
                TraceMessage.Error(" ReadTheScheduledTasks : Error in execuring ReadTheScheduledTasks " + ex.Message);
            }
        }
        
        //Task fetching routines. Total number of records to fetch from the database shall be "total_number_of_records_to_fetch"
        // We are going to fetch all possibele scheduled tasks from the database 
        public int ReadTheScheduledTasks(ref TQEntities tqEntites, int recsToFetch, List<String> supportedTaskTypes)
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning.");
                return 0;
            }

            String STR_MSPECIFIC = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC);
            String STR_GLOBAL = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.GLOBAL_TASK);
            String STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
            String STR_SINGLETON = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);
            int scheduled_task_read_count = 0;
            DateTime dt = DateTime.UtcNow;
            TraceMessage.Info("ReadTheScheduledTasks : Reading the scheduled tasks at time " + dt.ToString(Featuresbridge.DB_DATE_FORMAT));

            try
            {
                // A due task is SCHEDULED, has its next run before now and its expiry after now,
                // and has no negative retry count. The method returns the number taken by Take,
                // minus those whose save hit the handled singleton error. Rows skipped by
                // FilterMachineSpecificeUserTask still count.
                bool localHasGlobalLock = HasGlobalLock();
                var scheduledTasksList = tqEntites.tq_task_execution.Where(e =>
                e.execution_status == STR_SCHEDULED && e.next_execution_date < dt && e.expiry_date > dt && e.pending_retries >= 0
                )
                    .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                    recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                    .Where(e =>
                    //Track global tasks only if this is the app that has the global lock
                       (localHasGlobalLock == true && e.recsData.task_owner_type == STR_GLOBAL) ||
                    // Track machine specific tasks
                       (e.recsData.task_owner_type == STR_MSPECIFIC && e.recsData.task_owner_value == machineID) ||
                       (e.recsData.task_owner_type == STR_SINGLETON && supportedTaskTypes.Contains(e.recsData.task_type))
                    )
                    .Select(e => new { e.recsToExecute.task_id, e.recsData.task_uuid, e.recsData.task_owner_type, e.recsData.task_type,
                        e.recsData.task_data, e.recsData.client_version, e.recsToExecute.pending_retries, e.recsToExecute.expiry_date });

                // Checked before the query runs, since Take and ToList below are what send it to
                // the database.
                if (cancel_tkn.IsCancellationRequested)
                {
                    TraceMessage.Info("Run QMT is false. Exiting.");
                    return 0;
                }

                var scheduledTasks = scheduledTasksList.Take(recsToFetch).ToList();
                scheduled_task_read_count = scheduledTasks.Count();
                TraceMessage.Info("ReadTheScheduledTasks : Scheduled Tasks Read " + scheduled_task_read_count);

                foreach (var item in scheduledTasks)
                {
                    if (cancel_tkn.IsCancellationRequested)
                    {
                        break;
                    }
                    if (!QMTHelper.FilterMachineSpecificeUserTask(item))
                    {
                        TQTask tqTaskObject = new TQTask(item.task_id, item.task_uuid, item.task_owner_type, item.task_type, item.task_data, item.client_version, item.pending_retries, DateTime.UtcNow, item.expiry_date, ref cancel_tkn);

                        // The tracked execution row is loaded and changed in place, so saving
                        // updates the existing SCHEDULED row rather than adding a new one.
                        var resultToUpdate = tqEntites.tq_task_execution.Where(e => e.task_id == item.task_id && e.execution_status == STR_SCHEDULED).FirstOrDefault();
                        resultToUpdate.started_date = DateTime.UtcNow;
                        resultToUpdate.execution_status = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
                        resultToUpdate.qmt_id = currentQMTId;

                        TraceMessage.Info(" ReadTheScheduledTasks : Creating new row with TaskState as STARTED for taskID : " + item.task_id);

                        if (!cancel_tkn.IsCancellationRequested)
                        {
                            bool isOk =SaveChangesWithSingletonExceptionHandling(ref tqEntites, TaskHelper.GetTaskOwnerType(item.task_owner_type));
                            // True means the singleton save was rejected with the handled error.
                            // The task is then neither run nor counted.
                            if (isOk == true)
                            {
                                scheduled_task_read_count--;
                            }
                            else
                            {
                                TaskInfo taskInfo = new TaskInfo();
                                taskInfo.taskSpecificData = null;
                                taskInfo.taskUuid = item.task_uuid;
                                taskInfo.taskId = item.task_id.ToString();
                                taskInfo.taskType = item.task_type;
                                taskInfo.taskStatus = resultToUpdate.execution_status;
                                taskInfo.pendingRetries = resultToUpdate.pending_retries.ToString();
                                taskInfo.errorMessage = String.Empty;
                                RunTheTask(item.task_id, ref tqTaskObject, taskInfo);
                            }
                        }
                        else
                        {
                            TraceMessage.Info("Run QMT is false. Exiting ReadTheScheduledTasks.");
                        }
                    }
                }
            }
            catch (EntityCommandExecutionException ex)
            {
                TraceMessage.Error(" ReadTheScheduledTasks : Error in execuring ReadTheScheduledTasks " + ex.Message);
            }
            return scheduled_task_read_count;
        }

        /// <summary>
        /// Returns false after a normal save. It returns true when an UpdateException wraps an
        /// SAException with native error -193 and the owner is SINGLETON; callers then skip running
        /// or reporting the task. Any other wrapped error is rethrown.
        /// </summary>
        private bool SaveChangesWithSingletonExceptionHandling(ref TQEntities tqEntites, TASK_OWNER_TYPE taskOwnerType)
        {
            bool isOK = false;
            try
            {
                tqEntites.SaveChanges();
            }
            catch (UpdateException e)
            {
                if (e.InnerException != null)
                {
                    if ((e.InnerException as SAException).NativeError == -193 &&
                        taskOwnerType == TASK_OWNER_TYPE.SINGLETON)
                    {
                        isOK = true;
                        TraceMessage.Info("Singleton exception handled successfully");
                    }
                    else
                    {
                        TraceMessage.Error("Update exception.  Not related primary key throwing again.");
                        throw;
                    }
                }
            }
            return isOK;
        }

        // To Read the new tasks that were queued in tq_task_queue
        public int ReadTheNewTasks(ref TQEntities tqEntites, int recsToFetch, List<String> supportedTaskTypes)
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning.");
                return 0;
            }
            int recordFetchedCount = 0;
            try
            {
                // Fills up to recsToFetch from never-scheduled tasks, taking singleton first, then
                // global while the lock holds, then machine-specific, each round asking only for
                // what is left. For example, with 5 wanted and 2 singleton tasks started, 3 remain
                // for global and machine-specific. Each round replaces linked_entity_list and
                // IsTaskNotInSequence grows it, so two tasks with one key are not both started in
                // a round.
                do
                {
                    List<String> linked_entity_list = new List<String>();

                    var newTasksList = ReadNewTasksFromTaskQueue(ref tqEntites, recsToFetch - recordFetchedCount, supportedTaskTypes, ref linked_entity_list, TASK_OWNER_TYPE.SINGLETON);
                    // Every round adds to the count, so all rounds together keep to recsToFetch.
                    recordFetchedCount += RunTheNewTasks(ref tqEntites, ref linked_entity_list, newTasksList);
                    newTasksList.Clear();
                    if (HasGlobalLock() && recordFetchedCount < recsToFetch)
                    {
                        newTasksList = ReadNewTasksFromTaskQueue(ref tqEntites, recsToFetch - recordFetchedCount, supportedTaskTypes, ref linked_entity_list, TASK_OWNER_TYPE.GLOBAL_TASK);
                        recordFetchedCount += RunTheNewTasks(ref tqEntites, ref linked_entity_list, newTasksList);
                    }

                    // Cleared after the singleton and global rounds, so only a compaction in the
                    // machine-specific round below repeats the pass.
                    IsCompactedAllTasks = false;

                    if (recordFetchedCount < recsToFetch)
                    {
                        newTasksList = ReadNewTasksFromTaskQueue(ref tqEntites, recsToFetch - recordFetchedCount, supportedTaskTypes, ref linked_entity_list, TASK_OWNER_TYPE.MACHINE_SPECIFIC);
                        recordFetchedCount += RunTheNewTasks(ref tqEntites, ref linked_entity_list, newTasksList);
                    }
                    TraceMessage.Info("ReadTheNewTasks : New records read :" + recordFetchedCount );
                } while (IsCompactedAllTasks == true);
            }
            catch (EntityCommandExecutionException ex)
            {
                TraceMessage.Error("ReadTheNewTasks : Failed to read new tasks with exception " + ex.Message);
            }

            return recordFetchedCount;
        }

        /// <summary>
        /// For each candidate, IsTaskNotInSequence first holds back tasks queued behind older
        /// pending ones with the same key. CanCompactAndRun then picks the newest task of that key
        /// and marks older ones SKIPPED. The picked task gets a STARTED execution row, is saved,
        /// and is started. Only tasks actually started are counted.
        /// </summary>
        public int RunTheNewTasks(ref TQEntities tqEntites, ref List<String> linked_entity_list, List<tq_task_queue> newTasksList)
        {
            int recordsRun = 0;
            foreach (var item in newTasksList)
            {
                if (cancel_tkn.IsCancellationRequested)
                {
                    break;
                }

                if (!IsTaskNotInSequence(ref tqEntites, ref linked_entity_list, item))
                {
                    var parentTask = CanCompactAndRun(ref tqEntites, item);

                    // task_id 0 is the stub CanCompactAndRun returns when the newest task of the
                    // key may not run now.
                    if (parentTask.task_id == 0)
                    {
                        IsCompactedAllTasks = true;
                        continue;
                    }

                    // A task rejected by QMTHelper.FilterMachineSpecificeUserTask gets no
                    // execution row and stays never-scheduled, so later fetches see it again.
                    if (!QMTHelper.FilterMachineSpecificeUserTask(item))
                    {
                        
                        // The row is built from parentTask, which is a newer queue row than item
                        // when compaction happened.
                        tq_task_execution tqTask = TaskHelper.GetTaskExecutionEntry(parentTask.task_id, parentTask.expiry_date, (short)parentTask.retry_count, TASK_STATE.STARTED, currentQMTId);

                        tqEntites.tq_task_execution.AddObject(tqTask);

                        if (!cancel_tkn.IsCancellationRequested)
                        {
                            bool isOk = SaveChangesWithSingletonExceptionHandling(ref tqEntites, TaskHelper.GetTaskOwnerType(item.task_owner_type));
                            if(isOk == false)
                            {
                                //New record that we have added to the database
                                TQTask tqTaskObject = new TQTask(parentTask.task_id, parentTask.task_uuid, parentTask.task_owner_type, parentTask.task_type, parentTask.task_data, parentTask.client_version, (short)parentTask.retry_count, DateTime.UtcNow, parentTask.expiry_date, ref cancel_tkn);
                                TraceMessage.Info("ReadTheNewTasks : Scheduled the new task with id " + tqTask.task_id);
                                TaskInfo taskInfo = new TaskInfo();
                                taskInfo.taskSpecificData = null;
                                taskInfo.taskUuid = parentTask.task_uuid;
                                taskInfo.taskId = tqTask.task_id.ToString();
                                taskInfo.taskType = parentTask.task_type;
                                taskInfo.taskStatus = tqTask.execution_status;
                                taskInfo.pendingRetries = tqTask.pending_retries.ToString();
                                taskInfo.errorMessage = String.Empty;
                                RunTheTask(parentTask.task_id, ref tqTaskObject, taskInfo);
                                recordsRun++;
                            }
                        }
                        else
                        {
                            TraceMessage.Info("Run QMT is false. Exiting ReadTheNewTask.");
                        }
                    }
                }
            }
            return recordsRun;
        }

        //To run any task new or scheduled
        public void RunTheTask(long task_id, ref TQTask taskObject, TaskInfo trackTask)
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning.");
                return;
            }
            // The task is added to taskMap before it starts, so QMTCoreLoop keeps waiting for its
            // result until UpdateResultsToDB removes it. The factory picks a handler by task type,
            // and the work runs on the thread pool under the task's own token, pushing the
            // tracking record before executing.
            try
            {
                //Create new TQTask and start the task
                taskMap.Add(task_id, taskObject);
                ITask ptqTask = PTQTaskFactoryClass.CreateTask(taskObject.taskType);
                if (ptqTask != null)
                {
                    ptqTask.tqTaskObject = taskObject;
                    Task.Factory.StartNew((aTask) => {
                        TraceMessage.Info("RunTheTask : " + ptqTask.tqTaskObject.task_id + " is started");
                        TrackTQ.PushTaskStateToTrinity(trackTask);
                        ptqTask.ExecuteTask();
                    }, ptqTask, taskObject.cln_tkn);
                }
            }
            catch (AggregateException ex)
            {
                if (taskMap.ContainsKey(task_id))
                {
                    taskMap.Remove(task_id);
                }
                TraceMessage.Error("Error while running a task " + ex.InnerException.Message);
            }
        }

        #endregion // FetchTask

        #region CoreTaskProcessing

        /// <summary>
        /// Opens a new connection per call. It is used for results-queue responses and for
        /// timed-out tasks.
        /// </summary>
        public void UpdateResultsToDB(TaskResponse tresp)
        {
             using(SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
             {
                EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection);
                UpdateResultsToDB(tresp, ref entityConnection);
             }
        }
        /// <summary>
        /// Writes one task response. The STARTED row gets the result. For FAILED or ABORTED it adds
        /// a new row, SCHEDULED when retries remain and the retry date is before expiry, EXPIRED
        /// when it is not; with no retries left the row becomes FAILED_PERMANENTLY. Global results
        /// are saved only if the global lock can be extended. Final singleton or machine-specific
        /// results may queue a follow-up task, tracking is pushed, and the task leaves taskMap.
        /// </summary>
        public void UpdateResultsToDB(TaskResponse tResp, ref EntityConnection entityConnection)
        {
            if (cancel_tkn.IsCancellationRequested)
            {
                TraceMessage.Info("Run QMT is false. Returning from UpdateResultsToDB.");
                return;   
            }

            TraceMessage.Info("Entering UpdateResultsToDB");
            TaskInfo trackTask = new TaskInfo();
            TaskInfo trackRetry = null;
            try
            {
                TQEntities tqEntites = new TQEntities(entityConnection);

                String STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
                String STR_FAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED);
                String STR_ABORTED = TaskHelper.GetTaskStateAsString(TASK_STATE.ABORTED);

                // Only the task's STARTED row is updated; older rows of the same task keep their
                // state.
                var resultToUpdate = tqEntites.tq_task_execution.Where(e => e.task_id == tResp.task_id && e.execution_status == STR_STARTED).FirstOrDefault();

                // A missing STARTED row, such as one already aborted by crash recovery, leaves
                // nothing to update. The task is dropped from taskMap so the core loop stops
                // waiting for it.
                if (resultToUpdate == null)
                {
                    taskMap.Remove(tResp.task_id);
                    TraceMessage.Error("UpdateResultsToDB : Failed Reading the started task with ID : " + tResp.task_id);
                    return;
                }
                if (cancel_tkn.IsCancellationRequested)
                {
                    TraceMessage.Info("Run QMT is false. Returning from UpdateResultsToDB.");
                    return;
                }
                resultToUpdate.execution_status = TaskHelper.GetTaskStateAsString(tResp.taskResult);
                resultToUpdate.completion_date = tResp.completed_date;
                // error_details is cut to 1022 characters when it has 1023 or more, so a
                // 1500-character message keeps its first 1022.
                if (tResp.ErrorDetails != null && tResp.ErrorDetails.Length >= 1023)
                {
                    resultToUpdate.error_details = tResp.ErrorDetails.Substring(0, 1022);
                }
                else
                {
                    resultToUpdate.error_details = tResp.ErrorDetails;
                }
                TraceMessage.Info("UpdateResultsToDB : Updating the status of the task " + tResp.task_id + " as " + TaskHelper.GetTaskStateAsString(tResp.taskResult));
                trackTask.taskUuid = tResp.task_uuid;
                trackTask.taskSpecificData = tResp.taskSpecificData;
                trackTask.taskId = resultToUpdate.task_id.ToString();
                trackTask.taskStatus = resultToUpdate.execution_status;
                trackTask.pendingRetries = resultToUpdate.pending_retries.ToString();
                trackTask.errorMessage = tResp.ErrorDetails;
                trackTask.taskType = TaskHelper.GetTaskTypeString(tResp.taskType);

                //If there is any failure in the task and pending retries are left then retry after 10 * 2^failureToRetryTaskExecution minutes
                if (tResp.taskResult == TASK_STATE.FAILED || tResp.taskResult == TASK_STATE.ABORTED)
                {
                    // Retries count down by one per failure: 2 becomes 1 on the new row, while 0
                    // becomes -1 and makes this row FAILED_PERMANENTLY.
                    short pending_retries = (short)(resultToUpdate.pending_retries - 1);
                    TraceMessage.Info("UpdateResultsToDB : Number of pending retries for the task " + pending_retries);
                    if (pending_retries >= 0)
                    {
                        //Get the current number of tasks run with stats Failed, timedout or aborted
                        int failureToRetryTaskExecution = tqEntites.tq_task_execution.Where(e => e.task_id == tResp.task_id 
                        && (e.execution_status == STR_FAILED || e.execution_status == STR_ABORTED)).Count();
                        failureToRetryTaskExecution++;
                        DateTime retryDate;
                        // The response's own next_execution_date is used when it lies in the
                        // future or the result is ABORTED. Only a past date on a FAILED result
                        // takes the backoff or the test delay.
                        if (tResp.next_execution_date.ToUniversalTime() < DateTime.UtcNow && tResp.taskResult != TASK_STATE.ABORTED)
                        {
                            double minutesToAdd = 10 * Math.Pow(2, failureToRetryTaskExecution);
                            if(testTaskRescheduleTime == 0)
                            {
                                retryDate = DateTime.UtcNow.AddMinutes(minutesToAdd);
                            }
                            else
                            {
                                // This is only for the purpose of unit test
                                retryDate = DateTime.UtcNow.AddSeconds(testTaskRescheduleTime);
                            }
                        }
                        else
                        {
                            retryDate = tResp.next_execution_date;
                        }
                        TraceMessage.Info("UpdateResultsToDB : The next execution date for task is " + retryDate.ToString(Featuresbridge.DB_DATE_FORMAT));
                        // The new row starts as EXPIRED and is switched just below. It carries the
                        // reduced retry count and this run's id.
                        tq_task_execution tqTask = TaskHelper.GetTaskExecutionEntry(resultToUpdate.task_id, resultToUpdate.expiry_date, pending_retries,TASK_STATE.EXPIRED, currentQMTId);
                        tqTask.next_execution_date = retryDate;
                        // For example, a failure with 30 minutes left before expiry and a
                        // 20-minute delay gives SCHEDULED; with 10 minutes left the row becomes
                        // EXPIRED.
                        if (retryDate < resultToUpdate.expiry_date)
                        {
                            tqTask.execution_status = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
                            TraceMessage.Info("UpdateResultsToDB : Task : " + resultToUpdate.task_id + "Status set to SCHEDULED");
                        }
                        else
                        {
                            tqTask.execution_status = TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED);
                            tqTask.error_details = String.Format("The next scheduled time is beyond the expiry time. Hence the task is marked as expired.");
                            TraceMessage.Info("UpdateResultsToDB : Task : " + resultToUpdate.task_id + "Status set to Expired");
                        }
                        TraceMessage.Info("UpdateResultsToDB : Task : " + resultToUpdate.task_id + "is saved");
                        
                        tqEntites.tq_task_execution.AddObject(tqTask);
                        trackRetry = new TaskInfo();
                        trackRetry.taskUuid = trackTask.taskUuid;
                        trackRetry.taskSpecificData = null;
                        trackRetry.taskId = resultToUpdate.task_id.ToString();
                        trackRetry.taskType = trackTask.taskType;
                        trackRetry.taskStatus = tqTask.execution_status;
                        trackRetry.pendingRetries = tqTask.pending_retries.ToString();
                        trackRetry.errorMessage = tqTask.error_details;
                    }
                    else
                    {
                        resultToUpdate.execution_status = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED_PERMANENTLY);
                        trackTask.taskStatus = resultToUpdate.execution_status;
                    }
                }

                // When cancellation is requested nothing is saved and the task stays in taskMap.
                if (!cancel_tkn.IsCancellationRequested)
                {
                    // A global task's result is saved only while ExtendGlobalLock succeeds.
                    // Otherwise nothing is saved and the row stays STARTED in the database.
                    if (tResp.task_owner_type != TASK_OWNER_TYPE.GLOBAL_TASK || (tResp.task_owner_type == TASK_OWNER_TYPE.GLOBAL_TASK && ExtendGlobalLock(ref entityConnection)))
                    {

                        if (tResp.task_owner_type == TASK_OWNER_TYPE.SINGLETON || tResp.task_owner_type == TASK_OWNER_TYPE.MACHINE_SPECIFIC)
                        {
                            //Check if the task needs to be added
                            if (resultToUpdate.execution_status == TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED_PERMANENTLY) ||
                                resultToUpdate.execution_status == TaskHelper.GetTaskStateAsString(TASK_STATE.DONE) ||
                                resultToUpdate.execution_status == TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED))
                            {
                                // A follow-up task built from taskObject is added only for a final
                                // state and only when addSubTask is set.
                                if (tResp.addSubTask)
                                {
                                    bool isTaskAdded = false;
                                    switch (tResp.task_owner_type)
                                    {
                                        case TASK_OWNER_TYPE.SINGLETON:
                                    isTaskAdded = AddTask.AddSingletonTask(ref tqEntites,
                                      TaskHelper.GetTaskTypeEnum(tResp.taskObject.task_type), tResp.taskObject.task_data,
                                      TaskHelper.GetLinkedTransTypeFromString(tResp.taskObject.linked_entity_type), tResp.taskObject.linked_entity_id,
                                      (ushort)tResp.taskObject.retry_count, tResp.taskObject.scheduled_date, tResp.taskObject.expiry_date, tResp.taskObject.task_owner_value);
                                            break;
                                        case TASK_OWNER_TYPE.MACHINE_SPECIFIC:
                                            isTaskAdded = AddTask.AddMachineSpecificTask(TaskHelper.GetTaskTypeEnum(tResp.taskObject.task_type), tResp.taskObject.task_data,
                                          TaskHelper.GetLinkedTransTypeFromString(tResp.taskObject.linked_entity_type), tResp.taskObject.linked_entity_id,
                                          (ushort)tResp.taskObject.retry_count, tResp.taskObject.scheduled_date.ToString(Featuresbridge.DB_DATE_FORMAT), tResp.taskObject.expiry_date.ToString(Featuresbridge.DB_DATE_FORMAT));
                                            break;
                                    }
                                    
                                    if (isTaskAdded == false)
                                    {
                                        TraceMessage.Error("Failed to add task on Task State change");

                                    }
                                    else
                                    {
                                        TraceMessage.Info("Successfully added a task.");
                                    }
                                }
                            }
                        }

                        // True here means the singleton save hit the handled error, and tracking
                        // is then not pushed.
                        bool exceptionOccured = SaveChangesWithSingletonExceptionHandling(ref tqEntites, tResp.task_owner_type);

                        // A singleton with no follow-up fires the state-change callback when it is
                        // FAILED_PERMANENTLY or EXPIRED. It also fires when the row stays ABORTED
                        // with retries left but the expiry has passed.
                        if (tResp.task_owner_type == TASK_OWNER_TYPE.SINGLETON &&  // Handled in UI for Machine and Global
                            (!tResp.addSubTask && 
                             (resultToUpdate.execution_status == TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED_PERMANENTLY) ||  
                              resultToUpdate.execution_status == TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED) ||
                              ((resultToUpdate.execution_status == TaskHelper.GetTaskStateAsString(TASK_STATE.ABORTED)) //This is specific for rebill tasks in recovery
                              && (DateTime.UtcNow > resultToUpdate.expiry_date))))) 
                        {

                            ITaskStateEvents task = TaskHelper.GetITaskStateEventsTaskType(tResp.taskType);
                            if (task != null)
                                task.OnTaskStateChange(tResp.taskResult);
                        }

                        if (!exceptionOccured)
                        {
                            TrackTQ.PushTaskStateToTrinity(trackTask);
                            if (trackRetry != null)
                            {
                                TrackTQ.PushTaskStateToTrinity(trackRetry);
                            }
                        }
                    }

                    // Removing the entry lets QMTCoreLoop end once no task is in flight and
                    // nothing new was read.
                    if (taskMap.ContainsKey(tResp.task_id))
                    {
                        taskMap.Remove(tResp.task_id);
                        TraceMessage.Info("UpdateResultsToDB : Removing the task id " + tResp.task_id + " from map");
                    }
                }
                else
                {
                    TraceMessage.Info("Run QMT is false. Returning from UpdateResultsToDB without saving the context");
                }
            }
            catch (EntityCommandExecutionException ex)
            {
                TraceMessage.Error("UpdateResultsToDB failed with exception :" + ex.Message);
            }
        }

        #endregion // CoreTaskProcessing

        #region CoreLoop

        /// <summary>
        /// True when a task of a type listed by TaskHelper.GetTaskTypesRequiredAuthToken is pending
        /// for this instance. Pending means STARTED or SCHEDULED, unexpired and with no negative
        /// retry count, or never scheduled at all. Global tasks count only while the lock is held,
        /// machine-specific ones only for this machine, singleton ones always. Entity errors are
        /// logged and give false.
        /// </summary>
        public bool IsTaskRquiredAuthTokenPresentInDB()
        {
            bool result = false;

            try
            {
                using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
                {
                    using (EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection))
                    {
                        TQEntities tqEntites = new TQEntities(entityConnection);
                        String STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
                        String STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
                        String STR_MSPECIFIC = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC);
                        String STR_GLOBAL = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.GLOBAL_TASK);
                        String STR_SINGLETON = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);

                        List<String> taskTypesRequiredAuthToken = TaskHelper.GetTaskTypesRequiredAuthToken();

                        bool localHasGlobalLock = HasGlobalLock();
                        DateTime currentUTCTime = DateTime.UtcNow;

                        /* Get the tasks which are already fetched as message from MAC/Global/Singleton will be processed/sending task immediatly if condition is there */
                        var recsCollection = tqEntites.tq_task_execution.Where(e =>
                        (e.execution_status == STR_STARTED && e.pending_retries >= 0 && e.expiry_date > currentUTCTime) ||
                        (e.execution_status == STR_SCHEDULED && e.pending_retries >= 0 && e.expiry_date > currentUTCTime))
                            .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id,
                            recsData => recsData.task_id, (recsToExecute, recsData) => new { recsToExecute, recsData })
                            .Where(e =>
                        // Track machine specific tasks
                           (e.recsData.task_owner_type == STR_MSPECIFIC && e.recsData.task_owner_value == machineID &&
                                                taskTypesRequiredAuthToken.Contains(e.recsData.task_type)) ||
                        //Track global tasks only if this is the app that has the global lock
                           (localHasGlobalLock == true && e.recsData.task_owner_type == STR_GLOBAL &&
                                                taskTypesRequiredAuthToken.Contains(e.recsData.task_type)) ||
                           (e.recsData.task_owner_type == STR_SINGLETON &&
                                                taskTypesRequiredAuthToken.Contains(e.recsData.task_type))
                        ).Select(e => e.recsData.task_id).ToList();

                        //Fetching task from tq_task_queue wich got stored in DB to send immediatly on GLOBAL/MAC Owner.
                        var uniqueTasksInTaskExecution = tqEntites.tq_task_execution.Select(e => e.task_id).Distinct().ToList();

                        /* Get the tasks which are not in the task execution */
                        var tasksNeverScheduled = tqEntites.tq_task_queue.Where(e => !uniqueTasksInTaskExecution.Contains(e.task_id)
                                    && e.task_owner_type == STR_MSPECIFIC && e.task_owner_value == machineID && 
                                    taskTypesRequiredAuthToken.Contains(e.task_type) ||
                                    !uniqueTasksInTaskExecution.Contains(e.task_id) && localHasGlobalLock == true && 
                                    e.task_owner_type == STR_GLOBAL && taskTypesRequiredAuthToken.Contains(e.task_type) ||
                                    !uniqueTasksInTaskExecution.Contains(e.task_id) && e.task_owner_type == STR_SINGLETON && 
                                    taskTypesRequiredAuthToken.Contains(e.task_type)).Select(e => e.task_id).ToList();

                        if ((recsCollection.ToList().Count() > 0) || (tasksNeverScheduled.ToList().Count() > 0))
                        {
                            result = true;
                        }
                    }
                }
            }

            catch (EntityException ex)
            {
                TraceMessage.Error("Error in reading Task" + ex.Message);
            }

            return result;
        }

        // This is the core loop that is monitoring the taskObjectQueue
        // Prefill logic has added two map.Result queue processes the read/write data.
        // Only Read handling has added here as we dont write to db.        
        private void QMTCoreLoop()
        {
            // The first read fills up to RECS_TO_FETCH; later reads only top up to that total.
            bool runMoreTasks = ReadTaskFromQB(RECS_TO_FETCH);

            try
            {
                TraceMessage.Info("Entering QMT Core Loop");

                // Loops while not cancelled and either the last read started something or tasks
                // are still in flight in taskMap.
                while (!cancel_tkn.IsCancellationRequested && (runMoreTasks || taskMap.Count > 0))
                {
                    // Blocks until a response arrives, the queue timeout of currentSleepTimeForQMT
                    // passes, or the token is cancelled.
                    TaskResponse tResp = ResultsQueue.GetResultsQueue().GetResults(ref cancel_tkn);

                    // if pre fill task is identified.
                    if (tResp.taskResult == TASK_STATE.WRITE_DATA || tResp.taskResult == TASK_STATE.READ_DATA)
                    {
                        HandleTaskReadWriteRequest(ref tResp);
                    }
                    else
                    {
                        // QMT alive by its own
                        if (tResp.task_id == 0 && tResp.completed_date == DateTime.MinValue)
                        {
                            // A response with task_id 0 and no completion date is treated as the
                            // wait timing out. Every in-flight task is failed and the core loop
                            // ends for this pass.
                            ResultQueueWaitTimedOut();
                            break;
                        }

                        //sending back alive status
                        if (tResp.taskResult == TASK_STATE.ALIVE)
                        {
                            HandleAliveResponse(ref tResp);
                        }
                        else
                        {
                            HandleResponse(ref tResp);
                        }
                    }

                    // For example, with RECS_TO_FETCH 5 and 3 tasks in flight, up to 2 more are
                    // read. With 5 in flight the request is 0, which returns false, and the loop
                    // goes on only while taskMap is not empty.
                    runMoreTasks = ReadTaskFromQB(RECS_TO_FETCH - taskMap.Count);
                }
            }
            catch (EntityException ex)
            {
                TraceMessage.Error("QMT_Internal_Loop : " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards an ALIVE response straight to tracking, with empty retries and error. No
        /// database row changes and the task stays in taskMap.
        /// </summary>
        private void HandleAliveResponse(ref TaskResponse tResp)
        {
            string taskId = tResp.task_id.ToString();

            /*Pinging that the QMT is alive*/
            TrackTQ.PushTaskStateToTrinity(new TaskInfo
            {
                taskUuid = tResp.task_uuid,
                taskSpecificData = tResp.taskSpecificData,
                taskId = taskId,
                taskStatus = TaskHelper.GetTaskStateAsString(tResp.taskResult),
                pendingRetries = String.Empty,
                errorMessage = String.Empty,
                taskType = TaskHelper.GetTaskTypeString(tResp.taskType)
            });
        }
        /// <summary>
        /// Opens a fresh connection per request. QMTCoreLoop routes only WRITE_DATA and READ_DATA
        /// responses here.
        /// </summary>
        private void HandleTaskReadWriteRequest(ref TaskResponse tResp)
        {
            using (SAConnection saConnection = new SAConnection(_tqdataLayer.Connection))
            {
                using (EntityConnection entityConnection = new EntityConnection(_tqdataLayer.workspace, saConnection))
                {
                    TQEntities tqEntites = new TQEntities(entityConnection);

                    // For writing taskProgress ,data will going to annoted here
                    if (tResp.taskResult == TASK_STATE.WRITE_DATA)
                    {
                        HandleTaskWriteRequest(ref tqEntites, ref tResp);
                    }

                    //If Data is asked to be read from the database
                    if (tResp.taskResult == TASK_STATE.READ_DATA)
                    {
                        HandleTaskReadRequest(ref tqEntites, ref tResp);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up each requested key in tq_map and answers with a single dictionary of the keys
        /// found. An item task_id of -1 matches the key for any task; otherwise the key must belong
        /// to the response's task_id, not the item's. Keys whose value is null or empty are left
        /// out, and the dictionary is sent even when empty.
        /// </summary>
        private void HandleTaskReadRequest(ref TQEntities tqEntities, ref TaskResponse tResp)
        {
            Dictionary<String, String> results = new Dictionary<String, String>();
            foreach (PrefDataRead item in tResp.readData)
            {
                /*
                 *   if item.task_id = -1 , It picks up the record which matches the key for this global conf and ignores task_id
                 */
                 long task_id = tResp.task_id;
                String prefValue;
                if (item.task_id == -1)
                {
                    prefValue = tqEntities.tq_map.Where(e =>
                        e.prefkey == item.key
                        ).Select(e => e.prefvalue).FirstOrDefault();
                }
                else
                {
                    prefValue = tqEntities.tq_map.Where(e =>
                        e.prefkey == item.key && e.task_id == task_id
                        ).Select(e => e.prefvalue).FirstOrDefault();
                }

                if (prefValue != null && prefValue.Length > 0)
                {
                    results.Add(item.key, prefValue);
                }
                TraceMessage.Info("Reading preference value : " + item.key);
            }
            tResp.prefResultsQueue.Add(ref results);
        }

        /// <summary>
        /// Upserts each item by key alone, so an existing tq_map row with that key is overwritten
        /// whatever task wrote it, and otherwise a new row is added. Items with a null value are
        /// skipped, and task_id is written only when it is not -1. Each item is saved at once. One
        /// DATA_WRITTEN reply is sent only if at least one item was written.
        /// </summary>
        private void HandleTaskWriteRequest(ref TQEntities tqEntities, ref TaskResponse tResp)
        {
            Dictionary<String, String> results = new Dictionary<string, string>();
            bool dataWrittenToDB = false;

            foreach (PrefDataWrite item in tResp.writeData)
            {
                bool isNewRecord = false;
                // The lookup ignores task_id, so the same key written by two tasks shares one row.
                var existingRecord = tqEntities.tq_map.Where(e => e.prefkey == item.key).FirstOrDefault();

                if (existingRecord == null)
                {
                    existingRecord = new tq_map();
                    existingRecord.prefkey = item.key;
                    isNewRecord = true;
                }

                if (item.value != null)
                {
                    existingRecord.prefvalue = item.value;
                    if (item.task_id != -1)
                    {
                        existingRecord.task_id = item.task_id;
                    }
                    if (isNewRecord)
                    {
                        tqEntities.tq_map.AddObject(existingRecord);
                    }

                    dataWrittenToDB = true;
                    tqEntities.SaveChanges();
                    TraceMessage.Info("Adding preference data " + item.key);
                }
            }

            if (dataWrittenToDB)
            {
                TraceMessage.Info("All preference data are saved");
                results.Add("DATA_WRITTEN", "YES");
                tResp.prefResultsQueue.Add(ref results);
            }
        }

        #region separate_QMTCoreLoop_Routines
        /// <summary>
        /// Fails every task still in taskMap after the results wait timed out. It iterates a copy
        /// because UpdateResultsToDB removes entries from the map. is_timeOut is set on each
        /// TQTask, and each failure goes through the normal retry logic.
        /// </summary>
        private void ResultQueueWaitTimedOut()
        {
            TaskResponse timedOutTaskResponse;
            foreach (KeyValuePair<long, TQTask> taskToMark in taskMap.ToList())
            {
                taskToMark.Value.is_timeOut = true;
                timedOutTaskResponse = new TaskResponse();
                timedOutTaskResponse.task_uuid = taskToMark.Value.task_uuid;
                timedOutTaskResponse.task_id = taskToMark.Value.task_id;
                //For querying purposes
                timedOutTaskResponse.completed_date = DateTime.UtcNow;
                timedOutTaskResponse.ErrorDetails = "QMT wait on results queue timed out";
                timedOutTaskResponse.taskResult = TASK_STATE.FAILED;
                UpdateResultsToDB(timedOutTaskResponse);            
            }
        }

        private void HandleResponse(ref TaskResponse tResp)
        {
            // On a 401 the auth cache is refreshed and the token method decided again. Only when
            // shared tokens are still in use is the user asked to sign in. The failed result
            // is still recorded, so the usual retry applies.
            if (tResp.error_code == 401)
            {
                // This first call logs the method in use before the refresh. Only the value read
                // after determineTokenMethodToUse is acted on.
                QBProxy.Instance.logCurrentTokenMethodInUse("401-response");
                QBProxy.Instance.InitalizePaymentAuthCache();
                QBProxy.Instance.determineTokenMethodToUse("401-response");
                int rslt = QBProxy.Instance.logCurrentTokenMethodInUse("401-response-refresh");
                //Failed with shared tokens, so prompt for login to get new overwriting tokens.
                if (rslt == (int)USE_METHOD.METHOD_SHARED_TOKENS)
                {
                    bool isSingleTokenFlag = false;
                    TQAPI.NotifyUserForPaymentsLogin(uiDispatcher, isSingleTokenFlag);
                }
            }

            //All the DB updates are done in this thread
            UpdateResultsToDB(tResp);
        }

            #endregion // separate_QMTCoreLoop_Routines
        #endregion // CoreLoop

        #region Fetch_NEW_Task

        /// <summary>
        /// Returns up to recsToFetch never-scheduled tasks of one owner type, oldest
        /// db_creation_date first. Each is due, has a supported type, and has a key not held by a
        /// SCHEDULED or STARTED task. As a side effect, linked_entity_list is replaced with those
        /// busy keys.
        /// </summary>
        private List<tq_task_queue> ReadNewTasksFromTaskQueue(ref TQEntities tqEntites, int recsToFetch, List<String> supportedTaskTypes, ref List<String> linked_entity_list, TASK_OWNER_TYPE taskOwnerType)
        {
            String STR_MSPECIFIC = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC);
            String STR_GLOBAL = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.GLOBAL_TASK);
            String STR_SCHEDULED = TaskHelper.GetTaskStateAsString(TASK_STATE.SCHEDULED);
            String STR_STARTED = TaskHelper.GetTaskStateAsString(TASK_STATE.STARTED);
            String STR_SINGLETON = TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.SINGLETON);
            //Subquery to query the condition
            //Ignore already scheduled (executing and in QMT thread) tasks

            var tasksIdList = tqEntites.tq_task_execution.Select(tte => tte.task_id).Distinct();
            // A task's key joins linked_entity_id, linked_entity_type and task_type into one
            // string, so parts A, B and C give ABC.
            var linked_entity_list_temp = tqEntites.tq_task_execution.Where(e => e.execution_status == STR_SCHEDULED ||
                e.execution_status == STR_STARTED)
                .Join(tqEntites.tq_task_queue, recsToExecute => recsToExecute.task_id
                , recsData => recsData.task_id, (recsToExecute, recsData) => recsData.linked_entity_id + recsData.linked_entity_type + recsData.task_type);
            // Assigning replaces the caller's list. The local copy below exists because C# does
            // not allow a ref parameter inside a lambda.
            linked_entity_list = linked_entity_list_temp.ToList();
            // Required to run a lamda query in the entity query
            List<String> linked_entity_list_copy_to_include_in_Query = linked_entity_list;
            DateTime dt2 = DateTime.UtcNow;
            // Global tasks are returned only while the lock holds, even when taskOwnerType asks
            // for them.
            bool localHasGlobalLock = HasGlobalLock();
            //Select the row that has the  earliest db creation date that is not already added for execution
            //Group by the linked entity id, linked entity type and task type
            //Duplicate orders for same invoice must wait for the previous invoice

            var newTasksList = tqEntites.tq_task_queue.Where(e => 
            ((e.task_owner_type == STR_MSPECIFIC && e.task_owner_value == machineID && taskOwnerType == TASK_OWNER_TYPE.MACHINE_SPECIFIC) || 
            (e.task_owner_type == STR_GLOBAL && localHasGlobalLock == true && taskOwnerType == TASK_OWNER_TYPE.GLOBAL_TASK) || 
            (e.task_owner_type == STR_SINGLETON && taskOwnerType == TASK_OWNER_TYPE.SINGLETON)) &&
                    !tasksIdList.Contains(e.task_id) && e.scheduled_date < dt2 && e.expiry_date > dt2 &&
                    supportedTaskTypes.Contains(e.task_type) && !linked_entity_list_copy_to_include_in_Query.Contains(e.linked_entity_id + e.linked_entity_type + e.task_type)
            ).OrderBy(e => e.db_creation_date).Select
            (x => new
            {
                x.task_id,
                x.task_uuid,
                x.task_owner_type,
                x.task_type,
                x.task_data,
                x.client_version,
                x.scheduled_date,
                x.retry_count,
                x.expiry_date,
                x.linked_entity_id,
                x.linked_entity_type,
                x.db_creation_date
            }).Take(recsToFetch).ToList();

            // The copies are new objects never attached to the context, and only the projected
            // fields are filled.
            var tq_task_queue_list = new List<tq_task_queue>();

            foreach (var item in newTasksList)
            {
                var tq_task_que = new tq_task_queue();
                tq_task_que.task_id = item.task_id;
                tq_task_que.task_uuid = item.task_uuid;
                tq_task_que.task_owner_type = item.task_owner_type;
                tq_task_que.task_type = item.task_type;
                tq_task_que.task_data = item.task_data;
                tq_task_que.client_version = item.client_version;
                tq_task_que.scheduled_date = item.scheduled_date;
                tq_task_que.retry_count = item.retry_count;
                tq_task_que.expiry_date = item.expiry_date;
                tq_task_que.linked_entity_id = item.linked_entity_id;
                tq_task_que.linked_entity_type = item.linked_entity_type;
                tq_task_que.db_creation_date = item.db_creation_date;
                tq_task_queue_list.Add(tq_task_que);
            }
            return tq_task_queue_list;
        }

        /// <summary>
        /// Returns true to hold a task back and false to let it run. A key already in
        /// linked_entity_list, whether busy or claimed earlier this round, is held. Otherwise the
        /// key is claimed, and the task may run only if no older, unexpired queue row with that key
        /// is unfinished. For example, one such older row makes the count 1, so this task is held.
        /// </summary>
        private bool IsTaskNotInSequence(ref TQEntities tqEntites, ref List<String> linked_entity_list, tq_task_queue item)
        {
            bool ifTaskNotInSequence = true;

            if (!linked_entity_list.Contains(item.linked_entity_id + item.linked_entity_type + item.task_type))
            {
            
                String STR_DONE = TaskHelper.GetTaskStateAsString(TASK_STATE.DONE);
                String STR_EXPIRED = TaskHelper.GetTaskStateAsString(TASK_STATE.EXPIRED);
                String STR_PERMANENTLY_FAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED_PERMANENTLY);
                String STR_FAILED = TaskHelper.GetTaskStateAsString(TASK_STATE.FAILED);
                String STR_ABORTED = TaskHelper.GetTaskStateAsString(TASK_STATE.ABORTED);
                String STR_SKIPPED = TaskHelper.GetTaskStateAsString(TASK_STATE.SKIPPED);

                // Finished here matches RunGlobalCleanup, without the case of a SCHEDULED row past
                // its expiry.
                var taskIdList = tqEntites.tq_task_execution.Where(e =>
                    (e.execution_status == STR_DONE || e.execution_status == STR_EXPIRED || e.execution_status == STR_PERMANENTLY_FAILED ||
                    e.execution_status == STR_SKIPPED ||
                    (e.execution_status == STR_FAILED && e.pending_retries == 0) ||
                    (e.execution_status == STR_ABORTED && e.pending_retries == 0) //Failed retries over
                    )
                ).Select(e => e.task_id).ToList();

                DateTime currentUTCTime = DateTime.UtcNow;

                int remaining_child_count = tqEntites.tq_task_queue.Where(e =>
                    e.linked_entity_id == item.linked_entity_id && e.linked_entity_type == item.linked_entity_type &&
                    e.task_type == item.task_type && e.db_creation_date < item.db_creation_date &&
                    e.expiry_date > currentUTCTime && !taskIdList.Contains(e.task_id)
                ).Count();

                // The key is claimed even when the task is held, so later candidates with the same
                // key in this round are held too.
                linked_entity_list.Add(item.linked_entity_id + item.linked_entity_type + item.task_type);

                if (remaining_child_count == 0)
                {
                    ifTaskNotInSequence = false;
                }
            }
            return ifTaskNotInSequence;
        }

        /// <summary>
        /// Collapses queue rows that share a key. It reads item and every unexpired row with the
        /// same key created at or after it, oldest first. With at most one row, item is returned.
        /// Otherwise all but the newest get a SKIPPED execution row and are reported and saved. The
        /// newest is returned unless it is machine-specific for another machine or not yet due, in
        /// which case a stub with task_id 0 is returned. For example, rows A, B and C give A and B
        /// SKIPPED and C run.
        /// </summary>
        private tq_task_queue CanCompactAndRun(ref TQEntities tqEntites, tq_task_queue item)
        {
            DateTime currentUTCTime = DateTime.UtcNow;

            var taskToCompactList =  tqEntites.tq_task_queue.Where(e =>
                    e.linked_entity_id == item.linked_entity_id && e.linked_entity_type == item.linked_entity_type &&
                    e.task_type == item.task_type && e.db_creation_date >= item.db_creation_date &&
                    e.expiry_date > currentUTCTime).OrderBy(e => e.db_creation_date).ToList();

            if (taskToCompactList.Count <= 1)
            {
                return item;
            }
            int lastElement = taskToCompactList.Count - 1;
            for (var i = 0; i < lastElement; i++)
            {
                // Each skipped task gets a fresh execution row carrying its own retry count and
                // this run's id.
                var task = TaskHelper.GetTaskExecutionEntry(taskToCompactList[i].task_id, taskToCompactList[i].expiry_date, (short)taskToCompactList[i].retry_count, TASK_STATE.SKIPPED, currentQMTId);
                tqEntites.tq_task_execution.AddObject(task);

                TrackTQ.PushTaskStateToTrinity(new TaskInfo
                {
                    taskUuid = taskToCompactList[i].task_uuid,
                    taskSpecificData = String.Empty,
                    taskId = task.task_id.ToString(),
                    taskStatus = task.execution_status,
                    pendingRetries = task.pending_retries.ToString(),
                    errorMessage = "Task skipped",
                    taskType = taskToCompactList[i].task_type
                });
            }

            // The skips are saved before the choice below, so they stand even when the stub is
            // returned.
            tqEntites.SaveChanges();

            if ((taskToCompactList[lastElement].task_owner_type == TaskHelper.GetTaskOwnerTypeAsString(TASK_OWNER_TYPE.MACHINE_SPECIFIC)
                && taskToCompactList[lastElement].task_owner_value != machineID) || taskToCompactList[lastElement].scheduled_date > currentUTCTime)
            {
                return new tq_task_queue() { task_id = 0 };
            }
            else
            {
                return taskToCompactList[lastElement];
            }
        }
        #endregion // Fetch_NEW_Task
    }
    
}
