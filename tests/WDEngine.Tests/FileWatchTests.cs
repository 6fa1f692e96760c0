/*
 * Runs FolderWatch loops on background threads. One test starts and then ends a volume's
 * change-journal monitoring through queued WatchVolumeInfo items. The other queues a ChangeInfo
 * that FolderWatch hands on to the Controller, which logs it.
 */
using System;
using System.Threading;
using Xunit;

namespace WDEngine.Tests
{
    public class FileWatchTests
    {
        private static Thread Start(IWorkerThread worker)
        {
            Thread thread = new Thread(worker.Main) { IsBackground = true };
            thread.Start();
            // Main sets Started once it owns the thread, so items queued after this are handled by
            // a running loop.
            Assert.True(worker.Started.WaitOne(5000));
            return thread;
        }

        private static unsafe bool IsMonitoring(string volume)
        {
            // Pins the string so the native call gets a char pointer to it.
            fixed (char* volumeChars = volume)
            {
                return ChangeJournal.IsMonitoring(volumeChars);
            }
        }

        [Fact]
        public void StopWatchTypeEndsTheVolumesChangeJournalMonitoring()
        {
            FolderWatch watch = new FolderWatch();
            Thread thread = Start(watch);
            string folder = System.IO.Path.GetTempPath();
            string volume = System.IO.Path.GetPathRoot(folder);

            watch.EnqueueTask(new WatchVolumeInfo { volumePath = folder, watchType = WatchType.Start });
            // A temp folder is queued, yet monitoring is checked under its root.
            Assert.True(SpinWait.SpinUntil(() => IsMonitoring(volume), 5000));
            watch.EnqueueTask(new WatchVolumeInfo { volumePath = folder, watchType = WatchType.Stop });
            Assert.True(SpinWait.SpinUntil(() => !IsMonitoring(volume), 5000));

            watch.Stop.Set();
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void ChangeInfoQueuedOnTheFileWatchIsReportedByTheController()
        {
            // The Controller is one per process and may already run from another test; it is
            // started only if its Started event is not set.
            if (!Controller.Singleton.Started.WaitOne(0))
                Start(Controller.Singleton);
            FolderWatch watch = new FolderWatch();
            Thread thread = Start(watch);
            string file = Guid.NewGuid().ToString();

            watch.EnqueueTask(new ChangeInfo { path = "/journal", file = file, op = ItemOp.deleted });
            // The log line shows op and joined path as ChangeInfo.ToString formats them.
            Assert.True(Log.WaitFor("Controller::DoQueuedTask: deleted /journal/" + file));

            watch.Stop.Set();
            Assert.True(thread.Join(5000));
        }
    }
}
