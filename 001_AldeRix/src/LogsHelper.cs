/*
 * Stores scan and file-monitor logs in a SQLite database through LogDbContext, with writes
 * funneled through a queue. Callers enqueue actions that create an event set (a LogsSummary row
 * keyed by a guid), replace its summary, or add LogsDetails rows under the same guid. A single
 * worker thread started by Init runs them in order and saves pending changes after each batch.
 * DataBaseLock is held around every context access by the queued actions and the save.
 */
using AldeRix.Models;
using System;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace AldeRix
{
    public static class LogsHelper
    {
        /// <summary>
        /// App.ProgramPath must end in a directory separator, because "log" is appended directly.
        /// </summary>
        public static string LogsPath = $"{App.ProgramPath}log\\Logs.db";
        public static ReaderWriterLockSlim DataBaseLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        public static LogDbContext Log = new LogDbContext();

        public static void Init()
        {
            if (!Directory.Exists(App.ProgramPath + "log")) Directory.CreateDirectory(App.ProgramPath + "log");

            // Tables are created only when the database file is missing; an existing file is used
            // as is, even if it lacks these tables.
            if (!File.Exists(LogsPath))
            {
                SQLiteConnection.CreateFile(LogsPath);
                var sqlStr = new StringBuilder();
                sqlStr.Append("CREATE TABLE IF NOT EXISTS LogsSummary (");
                // Guid is the summary's primary key, so each event set has one row; LogsDetails
                // rows repeat it to belong to that set.
                sqlStr.Append("Guid nvarchar(1024) NOT NULL PRIMARY KEY,");
                sqlStr.Append("Time datetime NOT NULL,");
                sqlStr.Append("Type int NOT NULL,");
                sqlStr.Append("Summary ntext)");
                Log.Database.ExecuteSqlCommand(sqlStr.ToString());

                sqlStr.Clear();
                sqlStr.Append("CREATE TABLE IF NOT EXISTS LogsDetails (");
                sqlStr.Append("Id INTEGER NOT NULL PRIMARY KEY autoincrement,");
                sqlStr.Append("Guid nvarchar(1024) NOT NULL,");
                sqlStr.Append("Time datetime NOT NULL,");
                sqlStr.Append("Type int NOT NULL,");
                sqlStr.Append("Content ntext)");
                Log.Database.ExecuteSqlCommand(sqlStr.ToString());
            }

            // Each call starts another worker thread, so Init should run once.
            new Thread(QueueExecuter).Start();
        }

        /// <summary>
        /// The detail is kept only if its summary is already in the database when the action runs;
        /// otherwise it is dropped. Because the queue runs in order and a new set is saved at once,
        /// details enqueued after their set find it.
        /// </summary>
        public static void EnqueueNewEventDetailsTask(DateTime dateTime, string guid, LogEventDetailType type, object content)
        {
            queue.Enqueue(() =>
            {
                using (var guard = new UpgradeableGuard(DataBaseLock))
                {
                    // LINQ on the DbSet queries the database, so summaries added but not yet saved
                    // are not found here.
                    var sameLogsSummary = Log.LogsSummaries.FirstOrDefault(i => i.Guid == guid);
                    if (sameLogsSummary == null)
                        return;
                    using (guard.UpgradeToWriterLock())
                    {
                        // Content holds the object as JSON; the row is written at the worker's
                        // next SaveChanges.
                        Log.LogsDetails.Add(new LogsDetail
                        {
                            Guid = guid,
                            Time = dateTime,
                            Type = (int)type,
                            Content = JsonConvert.SerializeObject(content)
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Changes the tracked entity in place; the new summary reaches the database with the
        /// worker's save after the batch. An unknown guid does nothing.
        /// </summary>
        public static void EnqueueUpdateEventSetSummaryTask(string guid, object summary)
        {
            queue.Enqueue(() =>
            {
                using (var guard = new UpgradeableGuard(DataBaseLock))
                {
                    var sameLogsSummary = Log.LogsSummaries.FirstOrDefault(i => i.Guid == guid);
                    using (guard.UpgradeToWriterLock())
                    {
                        if (sameLogsSummary != null) sameLogsSummary.Summary = JsonConvert.SerializeObject(summary);
                    }
                }
            });
        }

        /// <summary>
        /// A guid that already has a summary is left alone, so repeated calls keep the first time,
        /// type and summary.
        /// </summary>
        public static void EnqueueNewEventSetTask(DateTime dateTime, string guid, LogEventSetType type, object summary)
        {
            queue.Enqueue(() =>
            {
                using (var guard = new UpgradeableGuard(DataBaseLock))
                {
                    var sameLogsSummary = Log.LogsSummaries.FirstOrDefault(i => i.Guid == guid);
                    if (sameLogsSummary == null)
                        using (guard.UpgradeToWriterLock())
                        {
                            Log.LogsSummaries.Add(new LogsSummary
                            {
                                Guid = guid,
                                Time = dateTime,
                                Type = (int)type,
                                Summary = JsonConvert.SerializeObject(summary)
                            });
                            // Saved at once, unlike the other tasks, so detail and update tasks
                            // queued next can find this row by querying.
                            Log.SaveChanges();
                        }
                }
            });
        }

        /// <summary>
        /// Example: three tasks queued together run back to back with 1 ms pauses, a throwing task
        /// is skipped, and all changes are committed in one SaveChanges before the loop idles 500
        /// ms.
        /// </summary>
        private static void QueueExecuter()
        {
            // Starts false, so the first pass saves once even with an empty queue.
            var saved = false;
            while (!Environment.HasShutdownStarted)
            {
                while (queue.TryDequeue(out var action))
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch
                    {
                    }

                    Thread.Sleep(1);
                    saved = false;
                }

                if (!saved)
                {
                    using (new WriterGuard(DataBaseLock))
                    {
                        Log.SaveChanges();
                    }

                    saved = true;
                }
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// When passed as a summary object, JsonConvert writes these as ScanType, FileCount and
    /// ThreatCount fields.
    /// </summary>
    public class ScanLogSummary
    {
        public int ScanType { get; set; }
        public int FileCount { get; set; }
        public int ThreatCount { get; set; }
    }

    /// <summary>
    /// Stored as int in LogsSummary.Type.
    /// </summary>
    public enum LogEventSetType
    {
        /// <summary>
        /// Stored values follow declaration order, Scan as 0 and FileMon as 1, so reordering
        /// members changes what existing rows mean.
        /// </summary>
        Scan,
        FileMon
    }

    /// <summary>
    /// Stored as int in LogsDetails.Type.
    /// </summary>
    public enum LogEventDetailType
    {
        /// <summary>
        /// Scan_Start is stored as 0 and FileMon_Detect as 4; new members added at the end keep
        /// stored rows readable.
        /// </summary>
        Scan_Start,
        Scan_Detect,
        Scan_Solve_Quarantine,
        Scan_Solve_Delete,
        FileMon_Detect
    }
}
