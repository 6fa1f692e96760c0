/*
 * Abstract base for worker threads that are driven by wait handles. Enqueue calls, the timer
 * callback or outside callers set signals such as QueuedTask, WorkNow, TimerTask, IsVerifying and
 * ClearAll. The protected PerformTask(TaskType) then runs the matching hook while holding off
 * system sleep. Tasks go either to an in-memory list or to a SQLite-backed queue, chosen by
 * UseSQLiteQueue, and a separate in-memory queue feeds verification. Dequeuing from an empty queue
 * returns null and resets the matching event, so a worker loop can drain until null and then wait
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

using WDIO;

namespace WDEngine
{
    /// <summary>
    /// The Win32 call returns the previous execution state, or 0 when it fails.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint SetThreadExecutionState(uint esFlags);
    }

    #region Abstract Engine Class
    public abstract class Engine : WDEngine.IWorkerThread
    {
        #region Data Members
        protected readonly ManualResetEvent _started = new ManualResetEvent(false);
        protected readonly ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// This is an auto-reset event that starts signaled, so the first wait on InitTask passes
        /// once and then resets by itself.
        /// </summary>
        protected readonly AutoResetEvent _initTask = new AutoResetEvent(true);
        protected readonly ManualResetEvent _queuedTask = new ManualResetEvent(false);
        protected readonly ManualResetEvent _workNow = new ManualResetEvent(false);
        protected readonly ManualResetEvent _isActive = new ManualResetEvent(false);
        protected readonly ManualResetEvent _isVerifying = new ManualResetEvent(false);
        protected readonly ManualResetEvent _clearAll = new ManualResetEvent(false);
        protected readonly ManualResetEvent _timerEvent = new ManualResetEvent(false);
        /// <summary>
        /// This stays null unless WaitTimeout is finite. The callback-only Timer constructor leaves
        /// due time and period infinite, so it never ticks until Change is called on it.
        /// </summary>
        protected readonly Timer _timer;

        /// <summary>
        /// Name and CompareTo dereference this through OwnerThread, so it must be assigned before
        /// either is used.
        /// </summary>
        protected Thread _owner;

        protected bool _useSQLiteQueue;
        /// <summary>
        /// A FIFO queue kept in a List: items are added at the end and removed from index 0.
        /// </summary>
        protected List<object> _engineQueue; // List Queue
        protected SQLiteQueue<object> _sqliteQueue; // SQLite Queue
        protected Queue<object> _verifyQueue;
        #endregion

        #region Constructors
        /// <summary>
        /// WaitTimeout and the UseSQLiteQueue setter are virtual and run here, before any derived
        /// constructor body, so overrides must not rely on fields a derived constructor sets.
        /// </summary>
        public Engine(bool useSQLiteQueue)
        {
            _owner = null;
            _sqliteQueue = null;
            if (Timeout.Infinite != WaitTimeout)
            {
                _timer = new Timer(OnTick);
            }
            SetQueues(useSQLiteQueue);
        }
        #endregion
        
        #region Properties
        public virtual string Name
        {
            get { return OwnerThread.Name; }
        }
        public virtual int WaitTimeout
        {
            get { return Timeout.Infinite; }
        }
        public virtual int VerifyTimeout
        {
            // 1000 * 60 * 60 * 10 = 36,000,000 ms, which is ten hours and fits in an int.
            get { return 1000 * 60 * 60 * 10; }
        }
        public virtual bool UseSQLiteQueue
        {
            get { return _useSQLiteQueue; }
            // Turning the flag on creates the SQLite queue once, in SQLiteQueue.db3 under the app
            // data folder. Turning it off keeps that instance and its items, but routes later
            // enqueue, dequeue and clear calls to the list. Items are never moved between the two
            // queues.
            set
            {
                _useSQLiteQueue = value;
                if (value && null == _sqliteQueue)
                {
                    _sqliteQueue =
                        new SQLiteQueue<object>(Path.Combine(WDIO.VolumeInfo.PathAsDriveLetter(WDIO.SpecialFolderPath.AppDataPath()), "SQLiteQueue.db3"));
                }
                EventLogger.Singleton.LogInformation("Engine::UseSQLiteQueue", Convert.ToString(_useSQLiteQueue));
            }
        }
        public virtual ManualResetEvent Started
        {
            get { return _started; }
        }
        public virtual ManualResetEvent Stop
        {
            get { return _stop; }
        }
        public virtual AutoResetEvent InitTask
        {
            get { return _initTask; }
        }
        public virtual ManualResetEvent QueuedTask
        {
            get { return _queuedTask; }
        }
        public virtual ManualResetEvent WorkNow
        {
            get { return _workNow; }
        }
        public virtual ManualResetEvent IsActive
        {
            get { return _isActive; }
        }
        public virtual ManualResetEvent IsVerifying
        {
            get { return _isVerifying; }
        }
        public virtual ManualResetEvent ClearAll
        {
            get { return _clearAll; }
        }
        public virtual ManualResetEvent TimerTask
        {
            get { return _timerEvent; }
        }
        #endregion

        #region Abstract Methods
        protected abstract void DoInit();
        protected abstract void DoQueuedTask();
        protected abstract void DoWorkNow();
        protected abstract void DoTimerEvent();
        /// <summary>
        /// This public overload takes an arbitrary object and is separate from the protected
        /// PerformTask(TaskType) dispatcher.
        /// </summary>
        public abstract void PerformTask(object obj);
        public abstract void DoVerify();
        public abstract void Main();
        #endregion

        #region Methods
        public virtual void Initialize() { }
        /// <summary>
        /// Only raises the signal; DoWorkNow runs later, when the worker loop notices it.
        /// </summary>
        public virtual void PerformWorkNow() { WorkNow.Set(); }
        /// <summary>
        /// The flag is read on every call, so switching it between an enqueue and a dequeue leaves
        /// earlier items in the other queue.
        /// </summary>
        public virtual void EnqueueTask(object obj)
        {
            if (_useSQLiteQueue)
                EnqueueSQLiteQueue(obj);
            else
                EnqueueListQueue(obj);
        }
        public virtual object DequeueTask()
        {
            if (_useSQLiteQueue)
                return DequeueSQLiteQueue();
            return DequeueListQueue();
        }
        public virtual void EnqueueVerify(object obj)
        {
            // The queue object itself is the lock shared with DequeueVerify and ClearVerifyQueue.
            lock (_verifyQueue)
            {
                _verifyQueue.Enqueue(obj);
            }
            IsVerifying.Set();
        }
        /// <summary>
        /// A null result marks the end of verification: the queue is cleared and IsVerifying is
        /// reset. Because EnqueueVerify accepts null, a null entry ends it early. For example, with
        /// the queue [a, null, b], the calls return a, then null, which also discards b.
        /// </summary>
        public virtual object DequeueVerify()
        {
            object verifyObj = null;
            lock (_verifyQueue)
            {
                if (0 < _verifyQueue.Count)
                    verifyObj = _verifyQueue.Dequeue();
                if (null == verifyObj)
                {
                    _verifyQueue.Clear();
                    _isVerifying.Reset();
                }
            }
            return verifyObj;
        }
        public virtual void DoClearAll()
        {
            ClearEngineQueue();
            ClearVerifyQueue();
            // ClearAll is reset only after both queues are emptied.
            _clearAll.Reset();
        }
        /// <summary>
        /// string.CompareTo compares with the current culture, so the order of workers can differ
        /// between locales.
        /// </summary>
        public virtual int CompareTo(IWorkerThread obj)
        {
            return this.Name.CompareTo(obj.Name);
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Runs on a thread-pool thread and only sets the event, so DoTimerEvent runs on the worker
        /// thread. Nothing here resets the event.
        /// </summary>
        protected void OnTick(Object stateInfo)
        {
            _timerEvent.Set();
        }
        /// <summary>
        /// Null items are dropped, so a null from DequeueSQLiteQueue can only mean the queue is
        /// empty.
        /// </summary>
        protected virtual void EnqueueSQLiteQueue(object obj)
        {
            if (null != obj)
            {
                lock (_sqliteQueue)
                {
                    _sqliteQueue.Enqueue(obj);
                }
                QueuedTask.Set();
            }
        }
        /// <summary>
        /// When the queue is empty, it also calls Clear and resets QueuedTask, so the worker waits
        /// again until the next enqueue sets it.
        /// </summary>
        protected virtual object DequeueSQLiteQueue()
        {
            object obj = null;
            lock (_sqliteQueue)
            {
                if (_sqliteQueue.Count > 0)
                    obj = _sqliteQueue.Dequeue();
                else
                {
                    _sqliteQueue.Clear();
                    QueuedTask.Reset();
                }
            }
            return obj;
        }
        protected virtual void EnqueueListQueue(object obj)
        {
            if (null != obj)
            {
                lock (_engineQueue)
                {
                    try
                    {
                        // If Add throws, the error is swallowed and QueuedTask is still set below.
                        _engineQueue.Add(obj); // add item to the end
                    }
                    catch (Exception) { }
                }
                QueuedTask.Set();
            }
        }
        protected virtual object DequeueListQueue()
        {
            object obj = null;
            lock (_engineQueue)
            {
                try
                {
                    if (0 < _engineQueue.Count)
                    {
                        // Get and remove the list head (first element)
                        obj = _engineQueue[0];
                        // RemoveAt(0) shifts every remaining element down, so each dequeue costs
                        // time in proportion to the queue length.
                        _engineQueue.RemoveAt(0);
                    }
                    else
                    {
                        // Once the queue is drained, its spare capacity is released before waiting
                        // resumes.
                        _engineQueue.TrimExcess();
                        QueuedTask.Reset();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Handled the same way as an empty queue: the capacity is trimmed and the
                    // signal reset.
                    _engineQueue.TrimExcess();
                    QueuedTask.Reset();
                }
            }
            return obj;
        }
        /// <summary>
        /// This is only reached when the SQLite flag is on, which guarantees the queue was created.
        /// Failures are logged instead of thrown, so DoClearAll still goes on to clear the verify
        /// queue.
        /// </summary>
        protected virtual void ClearSQLiteQueue()
        {
            try
            {
                _sqliteQueue.Clear();
            }
            catch (Exception exc)
            {
                WDIO.EventLogger.Singleton.LogError("Engine::ClearSQLiteQueue", exc.ToString());
            }
        }
        protected virtual void ClearListQueue()
        {
            lock (_engineQueue)
            {
                _engineQueue.Clear();
            }
        }
        /// <summary>
        /// Only the backend the flag currently selects is cleared; the other keeps its items.
        /// </summary>
        protected virtual void ClearEngineQueue()
        {
            if (_useSQLiteQueue)
                ClearSQLiteQueue();
            else
                ClearListQueue();
        }
        protected virtual void ClearVerifyQueue()
        {
            lock(_verifyQueue)
            {
                _verifyQueue.Clear();
            }
        }
        /// <summary>
        /// Each value maps to one hook in the PerformTask(TaskType) switch.
        /// </summary>
        protected enum TaskType { Init, Queue, WorkNow, Timer, Verify, ClearAll };
        protected enum QueueType { QueuedTask, Verify };
        /// <summary>
        /// Both in-memory queues are created before the property setter runs, so they exist
        /// whichever backend is chosen.
        /// </summary>
        protected virtual void SetQueues(bool useSQLiteQueue)
        {
            _engineQueue = new List<object>(); // empty queue
            _verifyQueue = new Queue<object>(); // empty queue
            
            UseSQLiteQueue = useSQLiteQueue;
        }
        #endregion

        #region Virtual Methods
        protected virtual void DoStart() {}
        protected virtual void DoStop() {}
        /// <summary>
        /// Asks Windows to keep the system awake while a hook runs, and logs and swallows any
        /// exception so the worker loop survives a failing hook.
        /// </summary>
        protected virtual void PerformTask(TaskType task)
        {
            try
            {
                const uint ES_SYSTEM_REQUIRED = 0x00000001; // Stop system standby or hibernate.
                const uint ES_AWAYMODE_REQUIRED = 0x00000040; // Stop system standby or hibernate, but allow below the user-observable state. (Used for recording TV, Processing bulk data, etc.)
                const uint ES_CONTINUOUS = 0x80000000;

                // Away mode is requested first, and if the call returns 0 (failure) it retries
                // with only ES_SYSTEM_REQUIRED.
                if (0 == NativeMethods.SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED | ES_CONTINUOUS))
                    NativeMethods.SetThreadExecutionState(ES_SYSTEM_REQUIRED | ES_CONTINUOUS);
                try
                {
                    // An unlisted value runs no hook, but the wake request is still set and then
                    // cleared.
                    switch (task)
                    {
                        case TaskType.Init: DoInit(); break;
                        case TaskType.Queue: DoQueuedTask(); break;
                        case TaskType.WorkNow: DoWorkNow(); break;
                        case TaskType.Timer: DoTimerEvent(); break;
                        case TaskType.Verify: DoVerify(); break;
                        case TaskType.ClearAll: DoClearAll(); break;
                    }
                }
                finally
                {
                    // Clear the ES_SYSTEM_REQUIRED bit, which enables the system
                    // to sleep when we were not performing any work.
                    NativeMethods.SetThreadExecutionState(ES_CONTINUOUS);
                }
            }
            catch (Exception exc)
            {
                WDIO.EventLogger.Singleton.LogError("Engine::PerformTask", exc.ToString());
            }
        }
        /// <summary>
        /// Waits until waitEvent reaches checkValue (true means signaled), Stop is set, or timeout
        /// passes, and returns at once if the event is already in that state. When waiting for the
        /// signal, a timeout forces the event set. When waiting for reset, it polls every 10 ms
        /// and, once the elapsed ticks reach timeout, forces a reset; an infinite timeout polls
        /// indefinitely. For example, with false and a timeout of 50, it returns within about 50 ms
        /// with the event reset. Index 0 means Stop fired, which ends the loop.
        /// </summary>
        protected virtual void WaitUntil(System.Threading.ManualResetEvent waitEvent, bool checkValue, int timeout)
        {
            if (checkValue != waitEvent.WaitOne(0))
            {
                // A set event can't be waited on until it is reset: then wait on stop alone and look at the event every 10 ms
                WaitHandle[] stopAndEvent = checkValue ? new WaitHandle[] { _stop, waitEvent } : new WaitHandle[] { _stop };
                // The difference between two Environment.TickCount values stays correct across the
                // int wrap, because it is computed by subtraction.
                int start = Environment.TickCount;
                int idx = WaitHandle.WaitAny(stopAndEvent, checkValue ? timeout : 10);
                while (0 != idx)
                {
                    if (checkValue == waitEvent.WaitOne(0))
                        return;
                    if (WaitHandle.WaitTimeout == idx && (checkValue || (Timeout.Infinite != timeout && Environment.TickCount - start >= timeout)))
                    {
                        if (checkValue)
                            waitEvent.Set();
                        else
                            waitEvent.Reset();
                        return;
                    }
                    idx = WaitHandle.WaitAny(stopAndEvent, checkValue ? timeout : 10);
                }
                // Reached only when Stop fired while waiting, including when Stop was already set
                // on entry.
                DoStop();
            }
        }
        #endregion

        #region IWorkerThread Members
        /// <summary>
        /// This stays null unless a derived class assigns _owner.
        /// </summary>
        public virtual System.Threading.Thread OwnerThread
        {
            get { return _owner; }
        }

        #endregion
    }
    #endregion
}
