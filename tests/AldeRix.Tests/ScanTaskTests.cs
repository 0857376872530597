using AldeRix;
using Xunit;

namespace AldeRix.Tests
{
    /// <summary>
    /// The scan list's row buttons go through these calls; ScanThread and ExecuteQueue read the
    /// state they leave (1 running, 2 paused, 3 waiting, 4 stopped, 5 finished).
    /// </summary>
    public class ScanTaskTests
    {
        private static ScanInfo AddScan(string guid, int state)
        {
            var info = new ScanInfo { ScanGuid = guid, ScanProgressState = state };
            ScanTask.ScanLists[guid] = info;
            return info;
        }

        [Fact]
        public void PauseAndResumeToggleOnlyARunningOrPausedScan()
        {
            var running = AddScan("pause-running", 1);
            var waiting = AddScan("pause-waiting", 3);
            var finished = AddScan("pause-finished", 5);

            ScanTask.PauseOrResumeScan("pause-running");
            Assert.Equal(2, running.ScanProgressState);
            ScanTask.PauseOrResumeScan("pause-running");
            Assert.Equal(1, running.ScanProgressState);

            ScanTask.PauseOrResumeScan("pause-waiting");
            ScanTask.PauseOrResumeScan("pause-finished");
            Assert.Equal(3, waiting.ScanProgressState);
            Assert.Equal(5, finished.ScanProgressState);
        }

        [Fact]
        public void StopMarksTheScanStoppedAndUnknownGuidsAreIgnored()
        {
            var paused = AddScan("stop-paused", 2);

            ScanTask.StopScan("stop-paused");
            ScanTask.StopScan("stop-unknown");
            ScanTask.StopScan(null);
            ScanTask.PauseOrResumeScan(null);

            Assert.Equal(4, paused.ScanProgressState);
            // A stopped scan no longer toggles.
            ScanTask.PauseOrResumeScan("stop-paused");
            Assert.Equal(4, paused.ScanProgressState);
        }

        /// <summary>
        /// ExecuteQueue's thread counts the running scans while the Explorer menu's watcher adds
        /// one, the way AddScanTask does.
        /// </summary>
        [Fact]
        public void AddingAScanWhileTheQueueWalksTheListDoesNotBreakTheWalk()
        {
            AddScan("walk-running", 1);

            using (var walk = ScanTask.ScanLists.GetEnumerator())
            {
                Assert.True(walk.MoveNext());
                AddScan("walk-added", 3);
                walk.MoveNext();
            }
        }
    }
}
