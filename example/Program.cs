/*
 * A small command-line host for the task queue. "add" fills in default options, overrides them
 * with key=value arguments and queues one task through AddTask under the chosen owner. "run
 * SECONDS" starts the queue on the current thread's dispatcher and shuts that dispatcher down when
 * a timer fires. The exit code is 0 on success, 1 when AddTask refuses the task, and 2 for a
 * command line that is not understood.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using TaskQueue;

namespace Example
{
    /// <summary>
    /// The host's part: "add" puts a task in the queue the way the host does, "run SECONDS" starts
    /// the queue on this thread's dispatcher and closes it when the time is up.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "usage: example add [owner=singleton|global|machine] [type=TEST_TASK_SUCCESS] [data={}] [linked=ID]\n" +
            "                   [linkedtype=LET_NONE] [retries=2] [schedule=MINUTES_FROM_NOW] [expiry=DAYS_FROM_NOW]\n" +
            "       example run SECONDS";

        public static int Main(string[] args)
        {
            // Every argument after "add" is treated as an option.
            if (args.Length > 0 && args[0] == "add")
                return Add(args) ? 0 : 1;
            int seconds;
            // "run" needs exactly one integer argument; anything else falls through to the usage
            // text.
            if (args.Length == 2 && args[0] == "run" && int.TryParse(args[1], out seconds))
            {
                Run(seconds);
                return 0;
            }
            Console.Error.WriteLine(Usage);
            return 2;
        }

        private static bool Add(string[] args)
        {
            // A fresh random 32-hex-digit id is the default for linked, so two adds without
            // linked= refer to different entities.
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                { "owner", "singleton" }, { "type", "TEST_TASK_SUCCESS" }, { "data", "{}" }, { "linked", Guid.NewGuid().ToString("N") },
                { "linkedtype", "LET_NONE" }, { "retries", "2" }, { "schedule", "0" }, { "expiry", "1" }
            };
            // The loop starts at 1 so that "add" itself is skipped. Keys are case sensitive, a
            // repeated key keeps its last value, and an unknown key is stored but never read.
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                // An argument with no '=' gives eq = -1, and Substring(0, -1) then throws.
                options[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }
            // Enum.Parse throws for a name that the enum does not define.
            TASK_TYPE type = (TASK_TYPE)Enum.Parse(typeof(TASK_TYPE), options["type"]);
            LINKED_ENTITY_TYPE linkedType = (LINKED_ENTITY_TYPE)Enum.Parse(typeof(LINKED_ENTITY_TYPE), options["linkedtype"]);
            ushort retries = ushort.Parse(options["retries"]);
            // The offset is in minutes from now; for example, schedule=-5 dates the task five
            // minutes in the past.
            DateTime schedule = DateTime.UtcNow.AddMinutes(double.Parse(options["schedule"]));
            DateTime expiry = DateTime.UtcNow.AddDays(double.Parse(options["expiry"]));
            // Global and machine tasks take their times as text in this format. Singleton tasks
            // take DateTime values and an extra empty string.
            string format = "yyyy-MM-dd HH:mm:ss";
            bool added;
            switch (options["owner"])
            {
                case "global":
                    added = AddTask.AddGlobalTask(type, options["data"], linkedType, options["linked"], retries, schedule.ToString(format), expiry.ToString(format));
                    break;
                case "machine":
                    added = AddTask.AddMachineSpecificTask(type, options["data"], linkedType, options["linked"], retries, schedule.ToString(format), expiry.ToString(format));
                    break;
                // An unrecognized owner value is queued as a singleton task.
                default:
                    added = AddTask.AddSingletonTask(type, options["data"], linkedType, options["linked"], retries, schedule, expiry, string.Empty);
                    break;
            }
            Console.WriteLine(added ? "added {0} task {1} for {2}" : "refused {0} task {1} for {2}", options["owner"], options["type"], options["linked"]);
            return added;
        }

        private static void Run(int seconds)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            PTQManager manager = PTQManager.GetPTQManagerInstance();
            // The queue is started from inside the dispatcher loop, so it is created on this
            // thread once Dispatcher.Run begins.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Sleep 1 minute between rounds, retry failed test tasks after 5 seconds, 5 tasks a round.
                Console.WriteLine("queue: " + manager.InstantiateTaskQueue(1, 5, 5, 0, 0, 0, 0, 0));
            }));
            // The timer's handler closes the queue, prints its status and ends the dispatcher
            // loop.
            DispatcherTimer timer = new DispatcherTimer(TimeSpan.FromSeconds(seconds), DispatcherPriority.Normal, (sender, e) =>
            {
                manager.InitiateClose();
                Console.WriteLine("queue: " + manager.GetQMTStatus());
                dispatcher.InvokeShutdown();
            }, dispatcher);
            timer.Start();
            // This call blocks until InvokeShutdown stops the dispatcher.
            Dispatcher.Run();
        }
    }
}
