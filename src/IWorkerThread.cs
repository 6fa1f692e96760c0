using System.Threading;
using WDIO;

namespace WDEngine
{
    public interface IWorkerThread // Base interface for all worker threads ( message queues )
    {
        ManualResetEvent Started { get; }// The thread has started
        ManualResetEvent Stop { get; } // The thread should stop
        ManualResetEvent ClearAll { get; } // Clear the queue
        ManualResetEvent QueuedTask { get; } // There are objects pending in the queue
        ManualResetEvent IsActive { get; } // The thread is doing serious work

        /// <summary>
        /// Engine splits this into a public object overload and a protected TaskType overload that
        /// wraps the Do* methods.
        /// </summary>
        void PerformTask(object obj);
        void EnqueueTask(object obj);
        object DequeueTask();
        void DoClearAll();
        void Initialize();
        void Main();

        /// <summary>
        /// In milliseconds. Timeout.Infinite means Engine creates no timer.
        /// </summary>
        int WaitTimeout { get; }
        string Name { get; }
        /// <summary>
        /// Engine orders by Name, which requires OwnerThread to be set.
        /// </summary>
        int CompareTo(IWorkerThread obj);

        Thread OwnerThread { get; }
    }
}
