/*
 * Runs virus scans as queued background jobs. AddScanTask records a ScanInfo in ScanLists with a
 * copy of the current settings, and ArrangeScan queues an unstarted thread for it. ExecuteQueue's
 * loop starts queued threads while fewer than half the processor count of scans are running or
 * paused. Each job fills in its targets, then ScanThread runs one walker thread that fills a bag
 * of file paths and one or two scanner threads that drain it, while it polls the job's state.
 * ScanProgressState is shared with the window (3 queued, 1 running, 2 paused, 4 stopped or
 * removed, 5 finished), and RemoveScan, PauseOrResumeScan and StopScan act only by changing it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Windows;

namespace AldeRix
{
    public static class ScanTask
    {
        /// <summary>
        /// Added to and removed from by the window and the Explorer menu's watcher while the queue
        /// and list threads walk it, so it is a concurrent dictionary.
        /// </summary>
        public static ConcurrentDictionary<string, ScanInfo> ScanLists = new ConcurrentDictionary<string, ScanInfo>();
        /// <summary>
        /// Holds scan threads that are built but not yet started; only ExecuteQueue's loop dequeues
        /// and starts them, so a task added before ExecuteQueue runs waits here.
        /// </summary>
        private static readonly ConcurrentQueue<Thread> ScanQueue = new ConcurrentQueue<Thread>();

        /// <summary>
        /// Raised with a null sender and null args each time a job starts and records a new
        /// last-scan date.
        /// </summary>
        public static event EventHandler<EventArgs> SetLastScanTimeEvent;

        /// <summary>
        /// The values are the ScanInfo.Type codes that ArrangeScan switches on.
        /// </summary>
        public enum ScanTaskType
        {
            QuickScan = 1,
            FullScan = 2,
            CustomScan = 3
        }

        /// <summary>
        /// ScanThread walks only targets of type Folder; a file path is walked as itself.
        /// </summary>
        public enum ScanTaskScanLocationType
        {
            Folder = 1
        }

        /// <summary>
        /// targetPath matters only for custom scans, because quick and full scans overwrite
        /// ScanTarget when their thread runs. The settings are copied now, so later changes to
        /// ProgramConfig do not affect a task already added, and state 3 marks it as queued.
        /// </summary>
        public static void AddScanTask(int type, (int Type, string Path)[] targetPath = null)
        {
            var guid = Guid.NewGuid().ToString();
            ScanLists[guid] = new ScanInfo
            {
                Type = type,
                ScanGuid = guid,
                ScanTarget = targetPath,
                Scan_AutoRemove = ProgramConfig.Scan_AutoRemove,
                Scan_ScanPriority = ProgramConfig.Scan_ScanPriority,
                Scan_BackupBeforeResolve = ProgramConfig.Scan_BackupBeforeResolve,
                Scan_Cloud = ProgramConfig.Scan_Cloud,
                Scan_EnhancedMode = ProgramConfig.Scan_EnhancedMode,
                Scan_Heur = ProgramConfig.Scan_Heur,
                Scan_Log = ProgramConfig.Scan_Log,
                ProgramVersion = VersionInfo.ProgramVer,
                VirusDBVersion = VersionInfo.VirusDBVer,
                ScanProgressState = 3
            };
            // Reads the entry back under the fresh Guid, which no other task shares.
            ArrangeScan(ScanLists[guid]);
        }

        private static void ArrangeScan(ScanInfo info)
        {
            // The thread is only created here and starts when ExecuteQueue dequeues it, so the
            // switch picks the targets at that time, not when the task is added.
            ScanQueue.Enqueue(new Thread(() =>
            {
                switch (info.Type)
                {
                    case (int)ScanTaskType.QuickScan:
                        // Names wrapped in question marks are environment variables that
                        // SearchFiles expands, e.g. "?TEMP?" becomes the TEMP folder; system32 and
                        // the desktop are resolved here. CommonProgramW6432 is added only on a
                        // 64-bit OS.
                        info.ScanTarget = (OSUtil.Is64BitOS()
                            ? new[] {(1, "?CommonProgramFiles?"), (1, "?CommonProgramW6432?")}
                            : new[] {(1, "?CommonProgramFiles?")}).Concat(new[]
                            {
                                    (1, "?TEMP?"),
                                    (1, "?APPDATA?"),
                                    (1, "?PUBLIC?"),
                                    (1, Environment.GetEnvironmentVariable("windir") + "\\system32"),
                                    (1, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
                                })
                            .ToArray();

                        // With logging on, each scan type opens a log event set under the task's
                        // Guid with zero counts, and ScanThread updates that summary when the job
                        // ends.
                        if (info.Scan_Log == 1)
                            LogsHelper.EnqueueNewEventSetTask(DateTime.Now, info.ScanGuid, LogEventSetType.Scan,
                                new ScanLogSummary
                                {
                                    FileCount = 0,
                                    ScanType = (int)ScanTaskType.QuickScan,
                                    ThreatCount = 0
                                });

                        ScanThread(info);
                        break;
                    case (int)ScanTaskType.FullScan: // scan of all fixed drives
                        // One target per fixed drive, such as "C:", which SearchFiles turns into
                        // "C:\" before listing it.
                        info.ScanTarget = GetDeviceId(false).Select(i => (1, i)).ToArray();
                        if (info.Scan_Log == 1)
                            LogsHelper.EnqueueNewEventSetTask(DateTime.Now, info.ScanGuid, LogEventSetType.Scan,
                                new ScanLogSummary
                                {
                                    FileCount = 0,
                                    ScanType = (int)ScanTaskType.FullScan,
                                    ThreatCount = 0
                                });

                        ScanThread(info);
                        break;
                    // Custom scans keep the targets that were passed to AddScanTask.
                    default: // scan of the given targets
                        if (info.Scan_Log == 1)
                            LogsHelper.EnqueueNewEventSetTask(DateTime.Now, info.ScanGuid, LogEventSetType.Scan,
                                new ScanLogSummary
                                {
                                    FileCount = 0,
                                    ScanType = (int)ScanTaskType.CustomScan,
                                    ThreatCount = 0
                                });

                        ScanThread(info);
                        break;
                }
            })
            {
                // Maps the copied priority: -2 gives Lowest, -1 BelowNormal, 0 Normal, 1
                // AboveNormal, and any other value Highest. The walker and scanner threads use the
                // same mapping.
                Priority = info.Scan_ScanPriority == -2
                    ? ThreadPriority.Lowest
                    : info.Scan_ScanPriority == -1
                        ? ThreadPriority.BelowNormal
                        : info.Scan_ScanPriority == 0
                            ? ThreadPriority.Normal
                            : info.Scan_ScanPriority == 1
                                ? ThreadPriority.AboveNormal
                                : ThreadPriority.Highest
            });
        }

        public static void ExecuteQueue()
        {
            // At most half the processor count of jobs run or pause at once, with a floor of one.
            // For example, 8 processors give 4, and a single processor gives 0, which becomes 1.
            var maxLimit = Environment.ProcessorCount / 2;
            if (maxLimit == 0) maxLimit = 1;
            new Thread(() =>
            {
                // Runs until the runtime starts shutting down, checking about once a second.
                while (!Environment.HasShutdownStarted)
                {
                    // Only states 1 and 2 count toward the limit, so queued (3), stopped (4) and
                    // finished (5) entries leave a slot free. At most one thread is started per
                    // second, and a started job counts only once ScanThread has set state 1.
                    while (ScanLists.Count(i => i.Value.ScanProgressState == 1 || i.Value.ScanProgressState == 2) <
                           maxLimit)
                    {
                        if (ScanQueue.TryDequeue(out var execute)) execute.Start();
                        Thread.Sleep(1000);
                    }

                    Thread.Sleep(1000);
                }
            }).Start();
        }

        private static void ScanThread(ScanInfo info)
        {
            // A scan stopped or removed while it waited in the queue does not run.
            if (info.ScanProgressState == 4) return;
            // From here the job counts as running. The start date is saved to the config under
            // Scan/LastScanTime, and the event lets listeners refresh the shown date.
            info.ScanProgressState = 1;
            info.StartTime = DateTime.Now;
            ProgramConfig.Scan_LastScanTime = info.StartTime.ToShortDateString();
            ProgramConfig.SetProgramConfig("Scan", "LastScanTime", ProgramConfig.Scan_LastScanTime);
            SetLastScanTimeEvent?.Invoke(null, null);

            if (info.Scan_Log == 1)
                LogsHelper.EnqueueNewEventDetailsTask(info.StartTime, info.ScanGuid,
                    LogEventDetailType.Scan_Start, info);

            // The walker and scanners share these locals through their lambdas: the bag of found
            // files, the count of finished top-level targets, the total of files found and the
            // count of files taken.
            var targetList =
                new ConcurrentBag<(int Type, string Path)>();
            var walkedTargetCount = 0;
            // lockObj guards the walker's counters; lockObjScan guards the fields of info that the
            // scanners write.
            var lockObj = new object();
            var lockObjScan = new object();


            var scan = new Scan();

            var fileCount = 0;

            var workerThreads = new List<Thread>();

            var totFileCount = 0;

            // The walker thread walks all targets in parallel, with one SearchFiles call per
            // target at step 0.
            workerThreads.Add(new Thread(() =>
            {
                Parallel.ForEach(info.ScanTarget, (i, state) =>
                {
                    if (i.Type != 1) state.Break();
                    SearchFiles(targetList, i.Path, 0, ref walkedTargetCount, ref lockObj, ref totFileCount);
                });
            })
            {
                Priority = info.Scan_ScanPriority == -2
                    ? ThreadPriority.Lowest
                    : info.Scan_ScanPriority == -1
                        ? ThreadPriority.BelowNormal
                        : info.Scan_ScanPriority == 0
                            ? ThreadPriority.Normal
                            : info.Scan_ScanPriority == 1
                                ? ThreadPriority.AboveNormal
                                : ThreadPriority.Highest
            });
            // Starts one scanner on a single-processor machine and two otherwise; all scanners
            // share the same Scan instance.
            for (var i = 0; i < (Environment.ProcessorCount == 1 ? 1 : 2); i++)
                workerThreads.Add(new Thread(() =>
                {
                    // The scanners exit only when every top-level target has been walked (each
                    // raises walkedTargetCount once) and the bag is drained. Until then an empty
                    // bag just means the walker is still behind.
                    while (walkedTargetCount != info.ScanTarget.Length || targetList.Count != 0)
                    {
                        // While paused, a scanner sleeps in one-second steps and takes nothing
                        // from the bag.
                        if (info.ScanProgressState == 2)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }

                        if (targetList.TryTake(out var target))
                        {
                            // A stop or removal seen after a take ends this scanner, and the taken
                            // path is dropped.
                            if (info.ScanProgressState < 1 || info.ScanProgressState > 2) break;
                            lock (lockObjScan)
                            {
                                // Counted under the lock because two scanners may raise it.
                                // totFileCount keeps growing while the walker runs, so progress is
                                // relative to the files found so far: 25 taken of 200 found gives
                                // floor(12.5) = 12.
                                info.FileCount = ++fileCount;
                                info.Progress = (int) Math.Floor((decimal) fileCount / totFileCount * 100);
                            }

                            // The path is checked again because the file may be gone by now; such
                            // a path still counts toward FileCount but is not scanned.
                            if (target.Type == 1 && File.Exists(target.Path))
                            {
                                lock (lockObjScan)
                                {
                                    info.CurrentFile = target.Path;
                                }

                                // The scan is waited for on this thread, so the thread lives until
                                // the bag is drained and ScanThread's watch loop sees the job end.
                                var scanResult =
                                    scan.ScanSingleFile(target.Path, info.Scan_Heur,
                                        info.Scan_Cloud).GetAwaiter().GetResult();
                                // A DetectEngine of "none" means no detection. Any other value
                                // adds the result to the threat list and, when logging is on, logs
                                // it.
                                if (scanResult.DetectEngine != "none")
                                {
                                    lock (lockObjScan)
                                    {
                                        info.ThreatList.Add(scanResult);
                                    }

                                    if (info.Scan_Log == 1)
                                        LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, info.ScanGuid,
                                            LogEventDetailType.Scan_Detect, scanResult);

                                    // Scan_AutoRemove 2 resolves a threat at once: with
                                    // Scan_BackupBeforeResolve 1 the file is quarantined,
                                    // otherwise it is deleted. ItemState becomes 1 on success and
                                    // 3 on failure, and the outcome is logged under the matching
                                    // event type.
                                    if (info.Scan_AutoRemove == 2)
                                        if (info.Scan_BackupBeforeResolve == 1)
                                        {
                                            scanResult.ItemState = Quarantine.Isolate(scanResult.ItemPath,
                                                scanResult.ScanResult, Quarantine.QuarantineDir)
                                                ? 1
                                                : 3;
                                            if (info.Scan_Log == 1)
                                                LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, info.ScanGuid,
                                                    LogEventDetailType.Scan_Solve_Quarantine, scanResult);
                                        }
                                        else
                                        {
                                            scanResult.ItemState = FileUtil.DeleteFile(scanResult.ItemPath)
                                                ? 1
                                                : 3;
                                            if (info.Scan_Log == 1)
                                                LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, info.ScanGuid,
                                                    LogEventDetailType.Scan_Solve_Delete, scanResult);
                                        }
                                }
                            }
                        }
                    }
                })
                {
                    Priority = info.Scan_ScanPriority == -2
                        ? ThreadPriority.Lowest
                        : info.Scan_ScanPriority == -1
                            ? ThreadPriority.BelowNormal
                            : info.Scan_ScanPriority == 0
                                ? ThreadPriority.Normal
                                : info.Scan_ScanPriority == 1
                                    ? ThreadPriority.AboveNormal
                                    : ThreadPriority.Highest
                });
            // The walker and scanners start together. The scanners begin with an empty bag and
            // keep polling it through their loop condition until the walker has finished every
            // target.
            foreach (var i in workerThreads) i?.Start();
            // Polls once a second until every worker has ended. A state outside 1..2 (stop or
            // removal) aborts all workers, ignoring any error from Abort, and leaves the loop.
            while (workerThreads.Any(i => i.IsAlive))
            {
                Thread.Sleep(1000);
                if (info.ScanProgressState < 1 || info.ScanProgressState > 2)
                {
                    foreach (var t in workerThreads)
                        try
                        {
                            t?.Abort();
                        }
                        catch
                        {
                            // ignored
                        }

                    break;
                }
            }

            // Replaces the zero-count summary written when the job began with the final file and
            // threat counts.
            if (info.Scan_Log == 1)
                LogsHelper.EnqueueUpdateEventSetSummaryTask(info.ScanGuid,
                    new ScanLogSummary
                    {
                        FileCount = fileCount,
                        ScanType = info.Type,
                        ThreatCount = info.ThreatList.Count
                    });

            targetList = null;

            GC.Collect();
            info.EndTime = DateTime.Now;
            // A stopped or removed job keeps state 4 and its partial progress; any other job is
            // marked finished at 100%.
            if (info.ScanProgressState != 4)
            {
                info.Progress = 100;
                info.ScanProgressState = 5;
            }
        }

        /// <summary>
        /// With Scan_AutoRemove 1, a task with any threat whose ItemState lies outside 1..3 asks
        /// for confirmation, and any answer but Yes keeps it. Otherwise state 4 makes a queued job
        /// return at once, or makes a running job's watch loop abort its workers, and the entry
        /// leaves ScanLists.
        /// </summary>
        public static void RemoveScan(string scanGuid)
        {
            if (string.IsNullOrEmpty(scanGuid) || !ScanLists.ContainsKey(scanGuid))
                return;
            var info = ScanLists[scanGuid];
            if (info != null)
            {
                if (info.Scan_AutoRemove == 1)
                    if (info.ThreatList.Any(i => i.ItemState < 1 || i.ItemState > 3))
                        if (MessageBox.Show(App.GetString("UnsolvedThreatNotice"), App.GetString("Warning"),
                                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                            return;

                info.ScanProgressState = 4;
                ScanLists.TryRemove(scanGuid, out _);
            }
        }

        /// <summary>
        /// Toggles only between running (1) and paused (2); queued, stopped and finished tasks are
        /// left unchanged. The scanners pick up the change within about a second.
        /// </summary>
        public static void PauseOrResumeScan(string scanGuid)
        {
            if (string.IsNullOrEmpty(scanGuid) || !ScanLists.ContainsKey(scanGuid))
                return;
            var info = ScanLists[scanGuid];
            if (info != null)
                switch (info.ScanProgressState)
                {
                    case 1:
                        info.ScanProgressState = 2;
                        break;
                    case 2:
                        info.ScanProgressState = 1;
                        break;
                }
        }

        /// <summary>
        /// Sets state 4 but keeps the entry in ScanLists, so the task stays listed. ScanThread then
        /// aborts the workers, or skips the job if it has not started yet.
        /// </summary>
        public static void StopScan(string scanGuid)
        {
            if (string.IsNullOrEmpty(scanGuid) || !ScanLists.ContainsKey(scanGuid))
                return;
            var info = ScanLists[scanGuid];
            if (info != null) info.ScanProgressState = 4;
        }

        /// <summary>
        /// Recursively adds every file under filePath to the bag and raises totFileCount under
        /// lockObj for each one. Each listing has its own catch, so a folder that cannot be read is
        /// skipped and the rest of the walk continues.
        /// </summary>
        private static void SearchFiles(ConcurrentBag<(int Type, string Path)> targetFileList, string filePath,
            int step, ref int walkedTargetCount, ref object lockObj, ref int totFileCount)
        {
            // Each pair of question marks encloses a variable name. For "?TEMP?", the first mark
            // sets pos to 0, the second at index 5 adds Substring(1, 4) = "TEMP", and the token is
            // then replaced by that variable's value.
            if (filePath.Contains("?"))
            {
                var sList = new List<string>();
                var flag = false;
                var pos = 0;
                var cA = filePath.ToCharArray();

                for (var i = 0; i < cA.Length; i++)
                    if (cA[i] == '?')
                    {
                        flag = !flag;
                        if (flag)
                            pos = i;
                        else
                            sList.Add(filePath.Substring(pos + 1, i - pos - 1));
                    }

                filePath = sList.Aggregate(filePath,
                    (current, i) => current.Replace($"?{i}?", Environment.GetEnvironmentVariable(i)));
            }

            try
            {
                if (File.Exists(filePath))
                {
                    lock (lockObj)
                    {
                        totFileCount++;
                    }

                    targetFileList.Add((1, filePath));
                }
            }
            catch (Exception)
            {
            }

            // A path that is a file was already added above, and with the backslash added
            // Directory.Exists is false for it; a drive such as "C:" becomes the root "C:\".
            if (!filePath.EndsWith("\\")) filePath += "\\";

            try
            {
                if (Directory.Exists(filePath))
                {
                    try
                    {
                        foreach (var fi in Directory.GetFiles(filePath))
                        {
                            lock (lockObj)
                            {
                                totFileCount++;
                            }

                            targetFileList.Add((1, fi));
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        foreach (var di in Directory.GetDirectories(filePath))
                            SearchFiles(targetFileList, di, step + 1, ref walkedTargetCount, ref lockObj, ref totFileCount);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // Only the top-level call (step 0) raises walkedTargetCount. This makes it equal to the
            // number of targets walked, which the scanners compare with ScanTarget.Length.
            if (step == 0)
                lock (lockObj)
                {
                    walkedTargetCount++;
                }
        }

        /// <summary>
        /// Lists drive letters such as "C:" from WMI's Win32_LogicalDisk. DriveType is compared
        /// with System.IO.DriveType values, so fixed drives are always included, removable drives
        /// only when asked, and other types never.
        /// </summary>
        public static List<string> GetDeviceId(bool withRemovableDevice = false)
        {
            var list = new List<string>();
            using (var search = new ManagementObjectSearcher("SELECT  *  From  Win32_LogicalDisk "))
            using (var disks = search.Get())
                foreach (ManagementObject mo in disks)
                    switch (int.Parse(mo["DriveType"].ToString()))
                    {
                        case (int) DriveType.Removable:
                            if (withRemovableDevice)
                                list.Add(mo["DeviceID"].ToString());
                            break;
                        case (int) DriveType.Fixed:
                            list.Add(mo["DeviceID"].ToString());
                            break;
                    }

            return list;
        }
    }
}
