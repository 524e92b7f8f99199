using System;
using TaskQueue;
using Xunit;

namespace TaskQueue.Tests
{
    public class MonitorTests
    {
        private static string Date(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss"); }

        [Fact]
        public void J1_StartWakeStop()
        {
            Db.Reset();
            PTQManager manager = PTQManager.GetPTQManagerInstance();
            QMT_STATUS status = manager.InstantiateTaskQueue(1, 1, 5, 0, 0, 1, 1, 1);
            try
            {
                Assert.True(status == QMT_STATUS.RUNNING || status == QMT_STATUS.SLEEPING);
                Assert.True(Db.WaitFor(() => manager.GetQMTStatus() == QMT_STATUS.SLEEPING));

                Assert.True(AddTask.AddMachineSpecificTask(TASK_TYPE.TEST_TASK_SUCCESS, "{\"j\":1}", LINKED_ENTITY_TYPE.LET_NONE, "J1",
                    1, Date(DateTime.UtcNow.AddSeconds(-5)), Date(DateTime.UtcNow.AddDays(1))));
                long taskId = Db.TaskId("TTSUCCESS", "J1");
                manager.NotifyQMTToWakeUp();

                Assert.True(Db.WaitFor(() => Db.States(taskId).EndsWith("DN"), 30), Db.States(taskId));
            }
            finally
            {
                manager.InitiateClose();
            }
            Assert.Equal(QMT_STATUS.STOPPED, manager.GetQMTStatus());
        }
    }
}
