/*
 * Gives the tests direct Npgsql access to the queue's tables in schema qbadmingroup. SQL runs on a
 * new connection per call, with positional arguments bound as @p0, @p1 and so on, and the helpers
 * read a task's id and execution history or poll until a condition holds. The assembly attribute
 * makes xUnit run tests one at a time, since all of them share one database.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskQueue.Tests
{
    /// <summary>The tests' own look at the queue database, straight through Npgsql.</summary>
    internal static class Db
    {
        private const string ConnectionString = "Host=127.0.0.1;Username=tq;Password=tq;Database=taskqueue";

        public static void Reset()
        {
            // Restart identity makes task ids begin again from 1. The lock row gets an expiry in
            // the past, which the tests treat as no machine holding the global lock.
            Exec("truncate qbadmingroup.tq_task_queue, qbadmingroup.tq_task_execution, qbadmingroup.tq_map, qbadmingroup.tq_qmt_tracker restart identity; " +
                 "update qbadmingroup.tq_global_qmt set global_qmt_id = 0, expiry_date = '2000-01-01'");
        }

        public static int Exec(string sql, params object[] args)
        {
            using (NpgsqlConnection c = new NpgsqlConnection(ConnectionString))
            {
                c.Open();
                using (NpgsqlCommand cmd = Command(c, sql, args))
                    return cmd.ExecuteNonQuery();
            }
        }

        public static List<object[]> Rows(string sql, params object[] args)
        {
            List<object[]> rows = new List<object[]>();
            using (NpgsqlConnection c = new NpgsqlConnection(ConnectionString))
            {
                c.Open();
                using (NpgsqlCommand cmd = Command(c, sql, args))
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        object[] row = new object[r.FieldCount];
                        r.GetValues(row);
                        rows.Add(row);
                    }
            }
            return rows;
        }

        /// <summary>The execution states of a task, oldest first, joined by commas.</summary>
        public static string States(long taskId)
        {
            List<string> states = new List<string>();
            // The order comes from pending_retries, descending, which the summary takes as oldest
            // first; a task with no executions gives an empty string.
            foreach (object[] row in Rows("select execution_status from qbadmingroup.tq_task_execution where task_id = @p0 order by pending_retries desc", taskId))
                states.Add((string)row[0]);
            return string.Join(",", states);
        }

        public static long TaskId(string taskType, string linkedId)
        {
            List<object[]> rows = Rows("select task_id from qbadmingroup.tq_task_queue where task_type = @p0 and linked_entity_id = @p1 order by task_id desc", taskType, linkedId);
            // The highest id wins, so after two adds with the same type and linked id this returns
            // the newer task; -1 means no such task.
            return rows.Count == 0 ? -1 : (long)rows[0][0];
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (condition())
                    return true;
                Thread.Sleep(250);
            }
            // One more check runs after the deadline, so a condition met during the last sleep
            // still counts; on timeout this returns false rather than throwing.
            return condition();
        }

        private static NpgsqlCommand Command(NpgsqlConnection c, string sql, object[] args)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, c);
            // Each argument becomes parameter p{i}, so SQL may name one argument more than once,
            // as SetPreference does with @p0.
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, args[i]);
            return cmd;
        }
    }
}
