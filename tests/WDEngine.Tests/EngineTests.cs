/*
 * Drives a Controller through its thread loop and through its SQLite queue. The tests check that a
 * ClearAll set before Main drops earlier work, and that tasks, verify items and WorkNow are each
 * logged. They also check that queued rows survive in order in the shared file.
 */
using System;
using System.Threading;
using WDIO;
using Xunit;

namespace WDEngine.Tests
{
    public class EngineTests
    {
        // A Controller of its own, so that each test has fresh queues and events
        private class QueueController : Controller
        {
            /// <summary>
            /// Exposes the protected WaitUntil, asking it to wait for the event to become reset.
            /// </summary>
            public void WaitUntilReset(ManualResetEvent waitEvent, int timeout) { WaitUntil(waitEvent, false, timeout); }
        }

        private static ChangeInfo Change(string file)
        {
            return new ChangeInfo { path = "/engine", file = file, op = ItemOp.modified };
        }

        [Fact]
        public void ControllerOnItsThreadReportsQueuedVerifiedAndWorkNowItemsAndClearAllDropsTheQueue()
        {
            QueueController controller = new QueueController();
            // A fresh id keeps lines from other tests in the shared log from matching.
            string id = Guid.NewGuid().ToString();
            controller.EnqueueTask(Change("dropped" + id));
            // Set before Main runs, so its first wake-up clears the queue and "dropped" is never
            // logged.
            controller.ClearAll.Set();
            Thread thread = new Thread(controller.Main) { Name = "Controller" + id };
            thread.Start();
            // Waits for Main to have handled ClearAll, so later tasks are not cleared.
            Assert.True(SpinWait.SpinUntil(() => !controller.ClearAll.WaitOne(0), 5000));

            controller.EnqueueTask(Change("queued" + id));
            Assert.True(Log.WaitFor("Controller::DoQueuedTask: modified /engine/queued" + id));
            controller.EnqueueVerify(Change("verified" + id));
            Assert.True(Log.WaitFor("Controller::DoVerify: modified /engine/verified" + id));
            controller.EnqueueTask(Change("now" + id));
            controller.PerformWorkNow();
            Assert.True(Log.WaitFor("modified /engine/now" + id));
            // WorkNow is no longer set once the requested work is done.
            Assert.True(SpinWait.SpinUntil(() => !controller.WorkNow.WaitOne(0), 5000));
            Assert.DoesNotContain("dropped" + id, Log.Text);

            // A set event waited on until it is reset: reset at the timeout
            ManualResetEvent set = new ManualResetEvent(true);
            // Nothing resets the event, so the wait runs to its timeout of 100 and the event is
            // found reset after it.
            Thread waiter = new Thread(() => controller.WaitUntilReset(set, 100)) { IsBackground = true };
            waiter.Start();
            Assert.True(waiter.Join(5000));
            Assert.False(set.WaitOne(0));

            controller.Stop.Set();
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void SQLiteQueueKeepsItemsInOrderAcrossANewQueueOnTheSameFileAndClearEmptiesIt()
        {
            QueueController controller = new QueueController();
            controller.UseSQLiteQueue = true;
            // Clears rows left in the shared SQLiteQueue.db3 by earlier runs, so the counts below
            // start from zero.
            controller.DoClearAll();
            controller.EnqueueTask(Change("first"));
            controller.EnqueueTask(Change("second"));

            // A second queue on the same file sees both items. Taking "first" from it leaves
            // "second" for the Controller, so both read the same rows.
            SQLiteQueue<object> again = new SQLiteQueue<object>(Path.Combine(SpecialFolderPath.AppDataPath(), "SQLiteQueue.db3"));
            Assert.Equal(2, again.Count);
            Assert.Equal("modified /engine/first", Assert.IsType<ChangeInfo>(again.Dequeue()).ToString());
            Assert.Equal("modified /engine/second", Assert.IsType<ChangeInfo>(controller.DequeueTask()).ToString());

            controller.EnqueueTask(Change("third"));
            again.Clear();
            // After the other queue's Clear, the Controller finds nothing and QueuedTask is not
            // set.
            Assert.Null(controller.DequeueTask());
            Assert.False(controller.QueuedTask.WaitOne(0));
        }
    }
}
