/*
 * Watches the file system of each drive root that ScanTask.GetDeviceId(true) yields, scans changed
 * files and passes detections to the callback given to Start. A background thread compares the
 * drive list once a second and adds or disposes one FileSystemWatcher per root. Each Changed,
 * Created or Renamed event starts a thread that skips trusted and already-alerting paths, scans
 * the file and calls Alert on a hit. AlertingFiles is shared by those threads under
 * AlertingFilesLock and keeps a path from its alert until RemoveFromList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

namespace AldeRix
{
    public static class FilesMonitor
    {
        private static readonly Dictionary<string, FileSystemWatcher> BeldaLinFileSystemWatcher =
            new Dictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Set by Start; it receives the detection with an exclusively opened stream on the file,
        /// or with null when anything in Alert throws.
        /// </summary>
        private static Action<ItemScanInfo, FileStream> _fileMonitorInvokeAction;
        /// <summary>
        /// Paths whose alert has been raised and not yet released through RemoveFromList; while a
        /// path is here it is neither rescanned nor alerted again.
        /// </summary>
        private static readonly List<string> AlertingFiles = new List<string>();

        private static readonly ReaderWriterLockSlim AlertingFilesLock = new ReaderWriterLockSlim(
            LockRecursionPolicy.SupportsRecursion);

        private static Thread RefreshThread;

        private static void CreateWatcher(string path)
        {
            BeldaLinFileSystemWatcher[path] = new FileSystemWatcher
            {
                Path = path,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes |
                               NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess |
                               NotifyFilters.CreationTime | NotifyFilters.Security,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };
            // Deletions are not subscribed; for Renamed, FullPath is the new name, so the file is
            // scanned under its new path.
            BeldaLinFileSystemWatcher[path].Changed += (sender, args) => { ProcessFiles(args.FullPath); };
            BeldaLinFileSystemWatcher[path].Created += (sender, args) => { ProcessFiles(args.FullPath); };
            BeldaLinFileSystemWatcher[path].Renamed += (sender, args) => { ProcessFiles(args.FullPath); };
        }

        private static void RemoveWatcher(string id)
        {
            if (BeldaLinFileSystemWatcher.ContainsKey(id))
            {
                BeldaLinFileSystemWatcher[id].EnableRaisingEvents = false;
                BeldaLinFileSystemWatcher[id].Dispose();
                BeldaLinFileSystemWatcher[id] = null;
                BeldaLinFileSystemWatcher.Remove(id);
            }
        }

        /// <summary>
        /// For example, going from C:\ and D:\ to C:\ and E:\ creates a watcher for E:\, removes
        /// the one for D:\ and leaves C:\ untouched; the loop ends when the runtime begins shutting
        /// down or Stop aborts the thread.
        /// </summary>
        private static void RefreshWatcher()
        {
            var oldDrives = new List<string>();
            var currentDrives = new List<string>();
            while (!Environment.HasShutdownStarted)
            {
                currentDrives = ScanTask.GetDeviceId(true).Select(i => i + "\\").ToList();
                foreach (var drive in currentDrives)
                    if (!oldDrives.Contains(drive))
                        CreateWatcher(drive);
                foreach (var drive in oldDrives)
                    if (!currentDrives.Contains(drive))
                        RemoveWatcher(drive);
                oldDrives = currentDrives;


                //每秒查询一遍，以保证动态插入的驱动器能被监控
                Thread.Sleep(1000);
            }
        }

        private static void ProcessFiles(string fileName)
        {
            // The lambda is async void: the new thread runs only until the first await, and later
            // exceptions are still caught by the try block below.
            new Thread(async () =>
            {
                var scan = new Scan();
                try
                {
                    using (new ReaderGuard(App.TemporaryTrustListLock))
                    {
                        // String == is an exact, case-sensitive match, so a path that differs only
                        // in letter case is not treated as trusted.
                        if (TemporaryTrustList.FilePath.Any(i => i == fileName))
                            return;
                    }

                    // A quick check under a read lock; Alert repeats it under an upgradeable lock
                    // because two threads can both pass here for the same file.
                    using (new ReaderGuard(AlertingFilesLock))
                    {
                        if (AlertingFiles.Any(i => i == fileName))
                            return;
                    }

                    var scanResult = await scan.ScanSingleFile(fileName, ProgramConfig.Protection_Heur,
                        ProgramConfig.Protection_Cloud);

                    if (scanResult.DetectEngine != "none")
                    {
                        scanResult.ItemType = ITEMTYPE.ITEM_FILE;
                        Alert(scanResult);
                    }
                }
                catch
                {
                    // ignored
                }
            }).Start();
        }

        /// <summary>
        /// Only one thread can hold the upgradeable lock at a time, so the duplicate check and the
        /// add happen with no other alert slipping in between.
        /// </summary>
        private static void Alert(ItemScanInfo info)
        {
            try
            {
                using (new ReaderGuard(App.TemporaryTrustListLock))
                {
                    if (TemporaryTrustList.FilePath.Any(i => i == info.ItemPath))
                        return;
                }

                using (var guard = new UpgradeableGuard(AlertingFilesLock))
                {
                    if (AlertingFiles.Any(i => i == info.ItemPath))
                        return;

                    using (guard.UpgradeToWriterLock())
                    {
                        AlertingFiles.Add(info.ItemPath);
                    }
                }

                // FileShare.None keeps other processes from opening the file while the callback
                // holds the stream, which is not disposed here.
                var filestream = new FileStream(info.ItemPath, FileMode.Open, FileAccess.Read, FileShare.None);
                _fileMonitorInvokeAction(info, filestream);
            }
            catch
            {
                // Any failure above, such as the exclusive open failing because the file is in
                // use, still alerts with a null stream, and the path stays in AlertingFiles.
                _fileMonitorInvokeAction(info, null);
            }
        }

        /// <summary>
        /// Watchers appear only on the refresh thread's first pass. A Thread object starts only
        /// once, so Start must be the first call or follow Stop.
        /// </summary>
        public static void Start(Action<ItemScanInfo, FileStream> fileMonitorInvokeAction)
        {
            _fileMonitorInvokeAction = fileMonitorInvokeAction;
            if (RefreshThread == null)
            {
                RefreshThread = new Thread(RefreshWatcher);
            }

            RefreshThread.Start();
        }

        public static void Stop()
        {
            // After the abort the dictionary is emptied, so a following Start recreates every
            // watcher from scratch.
            RefreshThread?.Abort();
            RefreshThread = null;
            //全局监控停止
            foreach (var watcher in BeldaLinFileSystemWatcher)
            {
                watcher.Value.EnableRaisingEvents = false;
                watcher.Value.Dispose();
            }

            BeldaLinFileSystemWatcher.Clear();
        }

        /// <summary>
        /// Releases a path so its next change can be scanned and alerted again; a path not in the
        /// list leaves it unchanged.
        /// </summary>
        public static void RemoveFromList(string filePath)
        {
            using (new WriterGuard(AlertingFilesLock))
            {
                AlertingFiles.Remove(AlertingFiles.FirstOrDefault(i => i == filePath));
            }
        }
    }
}
