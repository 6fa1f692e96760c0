/*
 * Runs as a worker thread that starts and stops two kinds of filesystem monitoring: a
 * FileSystemWatcher per drive root and native change-journal monitoring per volume. Requests
 * arrive through EnqueueTask into a locked FIFO list, which sets QueuedTask. DoQueuedTask drains
 * the list and dispatches each item by its exact type. Watcher callbacks turn each event into an
 * item through the abstract GetItem and hand it to the Controller's queue, not back to this one.
 * DoClearAll empties the queue and then stops every watcher and journal.
 */
using System;
using System.Collections.Generic;
using System.IO;    // FileSystemWatcher
using System.Threading;
using System.Linq;

using WDIO;
using WDUtilities;

using Path = WDIO.Path;

namespace WDEngine
{
	/// <summary>
	/// Monitors changes in the filesystem
	/// </summary>
	public abstract class FileWatch : IWorkerThread
	{
		/// <summary>
		/// Passed to each FileSystemWatcher as InternalBufferSize after a cast to int.
		/// </summary>
		protected static long BufferSize		= 65536;
		protected IRules _rules;
		protected Thread _owner;
		protected readonly ManualResetEvent _started;
		protected readonly ManualResetEvent _stop;
		protected readonly ManualResetEvent _queuedTask;
		protected readonly ManualResetEvent _isActive;
		protected readonly ManualResetEvent _clearAll;

		// Queue and list
		protected List<object> _watchQueue;
		
		/// <summary>
		/// Keyed by the result of VolumeInfo.PathAsDriveLetter, which AddWatcher and RemoveWatcher
		/// both apply, so a path given to either maps to the same entry.
		/// </summary>
		protected Dictionary<string, FileSystemWatcher> _watcherList;
		/// <summary>
		/// Volume roots on which ProcessChangeJournal started journal monitoring. DoStop checks
		/// only whether this list is non-empty before stopping all journals.
		/// </summary>
		protected List<string> _journalList;
		
		// Worker routines
		protected virtual void DoQueuedTask()
		{
		    // Parse work queue items
		    object obj = null;
		    // Repeats until DequeueTask returns null, which also resets QueuedTask. Matching uses
		    // exact type equality, so a subclass of any of these types, or any unknown type, is
		    // dequeued and dropped. An exception while handling one item is logged, and the loop
		    // goes on with the next item.
		    do
		    {
		        try
		        {
		            obj = DequeueTask();
		            if (null != obj)
		            {
		                Type type = obj.GetType();
		                if (typeof(WatchDirectoryInfo) == type)
		                {
		                    ProcessFileWatch(obj as WatchDirectoryInfo);
		                }
		                else if (typeof(WatchVolumeInfo) == type)
		                {
		                    ProcessChangeJournal(obj as WatchVolumeInfo);
		                }
		                else if (typeof(ChangeInfo) == type)
		                {
		                    ProcessChangeInfo(obj as ChangeInfo);
		                }
		            }
		        }
		        catch (Exception e)
		        {
		            EventLogger.Singleton.LogError("FileWatch::DoQueuedTask", e.ToString());
		        }

		    } while (null != obj);
		}

		protected virtual void DoStop()
		{
		    // Stop all watchers in list
		    foreach (string path in new List<string>(_watcherList.Keys))
		    {
		        try
		        {
		            WatchDirectoryInfo info = new WatchDirectoryInfo(path);
		            info.watchType = WatchType.Stop;
		            ProcessFileWatch(info);
		        }
		        catch (Exception e)
		        {
		            EventLogger.Singleton.LogError("FileWatch::DoStop", String.Format("Path = {0}", e.ToString()));
		        }
		    }

		    // Stop all change journals monitoring
		    {
		        try
		        {
		            // StopMonitoringAll is called only if this instance started at least one
		            // journal.
		            if (null != _journalList && 0 < _journalList.Count)
		            {
		                ChangeJournal.StopMonitoringAll();
		                EventLogger.Singleton.LogInformation("FileWatch::DoStop",
		                  "Stopped monitoring all change journals");
		            }
		        }
		        catch (Exception e)
		        {
		            EventLogger.Singleton.LogError("FileWatch::DoStop",
		              String.Format("ChangeJournal::StopMonitoringAll - {0}", e.ToString()));
		        }
		    }
		}

		// File watch
		protected virtual object GetItem(string filePath, ItemOp op)
		{
		    // The path is put in volume form before it is split, so subclasses receive a directory
		    // and file name derived from that form.
		    filePath = VolumeInfo.PathAsVolume(filePath);

		    return GetItem(Path.GetDirectoryName(filePath), Path.GetFileName(filePath), op);

		}
		protected abstract object GetItem(string path, string file, ItemOp op);

		// Queue and list access
		protected virtual void ClearWatchQueue()
		{
		    Monitor.Enter(_watchQueue);

		    try
		    {
		        _watchQueue.Clear();
		    }
		    finally
		    {
		        Monitor.Exit(_watchQueue);
		    }
		}

		// Processing
		protected virtual void ProcessFileWatch(WatchDirectoryInfo info)
		{
		    if (null != info)
		    {
		        switch (info.watchType)
		        {
		            // Any other watch type is ignored.
		            case WatchType.Start: AddWatcher(info); break;
		            case WatchType.Stop: RemoveWatcher(info.FullName); break;
		        }
		    }
		}
		protected abstract void ProcessChangeInfo(ChangeInfo info);
		public abstract void Main();

		protected virtual void AddWatcher(WatchDirectoryInfo info)
		{
		    FileSystemWatcher fsw = null;

		    // Path must be expressed as a simple drive letter or else an exception is thrown
		    string path = VolumeInfo.PathAsDriveLetter(info.FullName);

		    // A watcher already stored under this key is only re-enabled; the filters and
		    // subfolder flag in info are not applied to it.
		    if (_watcherList.ContainsKey(path))
		    {
		        FileSystemWatcher watcher = _watcherList[path];
		        StartWatcher(watcher);
		        EventLogger.Singleton.LogInformation("FileWatch::AddWatcher",
		          "Restarting " + watcher.Path);
		    }
		    else
		    {
		        try
		        {
		            fsw = new FileSystemWatcher(path);
		        }
		        catch (Exception e)
		        {
		            // If no watcher can be built for the path, the failure is logged as
		            // information and skipped, and the list is left unchanged.
		            EventLogger.Singleton.LogInformation("FileWatch::AddWatcher", e.ToString());
		            return;
		        }

		        fsw.NotifyFilter = info.filters;
		        fsw.IncludeSubdirectories = info.includeSubDirectories;
		        fsw.InternalBufferSize = (int)BufferSize;

		        // Handlers are attached before StartWatcher enables raising events, so no event is
		        // raised while a handler is missing.
		        fsw.Changed += OnChanged;
		        fsw.Created += OnCreated;
		        fsw.Deleted += OnDeleted;
		        fsw.Renamed += OnRenamed;

		        StartWatcher(fsw);
		        // The watcher is stored only after it has started. Add would throw on a duplicate
		        // key, but the ContainsKey branch above rules that out.
		        _watcherList.Add(path, fsw);

		        EventLogger.Singleton.LogInformation("FileWatch::AddWatcher",
		          String.Format("Added {0}, watch subfolders = {1}", fsw.Path, info.includeSubDirectories));
		    }
		}
		protected virtual void RemoveWatcher(string path)
		{
		    // Uses the same drive-letter conversion as AddWatcher, so the keys match. An unknown
		    // path does nothing.
		    string root = VolumeInfo.PathAsDriveLetter(path);

		    // Stop the watcher, then remove it
		    if (_watcherList.ContainsKey(root))
		    {
		        FileSystemWatcher watcher = _watcherList[root];
		        StopWatcher(watcher);
		        _watcherList.Remove(root);
		        EventLogger.Singleton.LogInformation("FileWatch::RemoveWatcher",
		          "Removed " + watcher.Path);
		    }
		}

		protected virtual void StartWatcher(FileSystemWatcher watcher)
		{
		    if (null != watcher)
		    {
		        watcher.EnableRaisingEvents = true;
		    }
		}
		protected virtual void StopWatcher(FileSystemWatcher watcher)
		{
		    if (null != watcher)
		    {
		        watcher.EnableRaisingEvents = false;
		    }
		}

		// File Watch callbacks
		protected virtual void OnChanged(Object sender, FileSystemEventArgs e)
		{
		    try
		    {
		        ProcessWatchItem(GetItem(e.FullPath, ItemOp.modified));
		    }
		    catch (Exception ex)
		    {
		        EventLogger.Singleton.LogError("FileWatch::OnChanged",
		          String.Format("{0} - {1}", e.FullPath, ex.ToString()));
		    }
		}
		protected virtual void OnCreated(Object sender, FileSystemEventArgs e)
		{
		    try
		    {
		        ProcessWatchItem(GetItem(e.FullPath, ItemOp.added));
		    }
		    catch (Exception ex)
		    {
		        EventLogger.Singleton.LogError("FileWatch::OnCreated",
		          String.Format("{0} - {1}", e.FullPath, ex.ToString()));
		    }
		}
		protected virtual void OnDeleted(Object sender, FileSystemEventArgs e)
		{
		    try
		    {
		        ProcessWatchItem(GetItem(e.FullPath, ItemOp.deleted));
		    }
		    catch (Exception ex)
		    {
		        EventLogger.Singleton.LogError("FileWatch::OnDeleted",
		          String.Format("{0} - {1}", e.FullPath, ex.ToString()));
		    }
		}
		protected virtual void OnRenamed(Object sender, RenamedEventArgs e)
		{
		    // A rename becomes two separate items, in this order: a delete of the old path, then
		    // an add of the new one.
		    try
		    {
		        // Delete old, then add new
		        ProcessWatchItem(GetItem(e.OldFullPath, ItemOp.deleted));
		        ProcessWatchItem(GetItem(e.FullPath, ItemOp.added));
		    }
		    catch (Exception ex)
		    {
		        EventLogger.Singleton.LogError("FileWatch::OnRenamed",
		          String.Format("Old: {0}, New: {1} - {2}", e.OldFullPath, e.FullPath, ex.ToString()));
		    }
		}
		protected virtual void ProcessWatchItem(object obj)
		{
		    // Items go to the Controller's queue, so they are processed outside this class's own
		    // queue.
		    Controller.Singleton.EnqueueTask(obj);
		}

		// Change Journal
		protected virtual unsafe void ProcessChangeJournal(WatchVolumeInfo info)
		{
		    if (null != info)
		    {
		        try
		        {
		            string volume = Path.GetPathRoot(VolumeInfo.PathAsVolume(info.volumePath));
		            // The string is pinned inside fixed, so the char pointer stays valid across
		            // IsMonitoring and Start/StopMonitoring. The same root string also becomes the
		            // _journalList entry.
		            fixed (char* volumeChars = volume)
		            {
		                switch (info.watchType)
		                {
		                    case WatchType.Start:
		                        // Checking IsMonitoring first makes a repeated Start do nothing,
		                        // so neither the native start nor the log runs twice. Stop is
		                        // guarded the same way below.
		                        if (!ChangeJournal.IsMonitoring(volumeChars))
		                        {
		                            ChangeJournal.StartMonitoring(volumeChars);

		                            if (!_journalList.Contains(volume))
		                            {
		                                _journalList.Add(volume);
		                            }
		                            EventLogger.Singleton.LogInformation("FileWatch::ProcessChangeJournal",
		                              String.Format("Added change journal monitoring for {0}", volume));
		                        }
		                        break;

		                    case WatchType.Stop:
		                        if (ChangeJournal.IsMonitoring(volumeChars))
		                        {
		                            ChangeJournal.StopMonitoring(volumeChars);

		                            if (_journalList.Contains(volume))
		                            {
		                                _journalList.Remove(volume);
		                            }
		                            EventLogger.Singleton.LogInformation("FileWatch::ProcessChangeJournal",
		                              String.Format("Removed change journal monitoring for {0}", volume));
		                        }
		                        break;
		                }
		            }
		        }
		        catch (Exception e)
		        {
		            EventLogger.Singleton.LogError("FileWatch::ProcessChangeJournal", e.ToString());
		        }
		    }
		}

		public FileWatch()
		{
		    _owner = null;

		    // Every event starts unsignalled, so nothing counts as queued, started or stopping
		    // until something sets it.
		    _started = new ManualResetEvent(false);
		    _stop = new ManualResetEvent(false);
		    _queuedTask = new ManualResetEvent(false);
		    _isActive = new ManualResetEvent(false);
		    _clearAll = new ManualResetEvent(false);

		    _watchQueue = new List<object>();
		    _watcherList = new Dictionary<string, FileSystemWatcher>();
		    _journalList = new List<string>();
		}

		#region IWorkerThread implementation
		public virtual string Name
		{
		    // Reads the owning thread's name; CompareTo sorts workers by this value.
		    get { return OwnerThread.Name; }
		}

		public virtual Thread OwnerThread
		{
		    get { return _owner; }
		}

		public virtual int WaitTimeout
		{
            get { return Timeout.Infinite; }
		}

		public virtual ManualResetEvent Started
		{
		    get { return _started; }
		}

		public virtual ManualResetEvent Stop
		{
		    get { return _stop; }
		}

		public virtual ManualResetEvent QueuedTask
		{
		    get { return _queuedTask; }
		}

		public virtual ManualResetEvent IsActive
		{
		    get { return _isActive; }
		}

		public virtual ManualResetEvent ClearAll
		{
		    get { return _clearAll; }
		}

		public virtual void PerformTask(Object obj)
		{
		    EnqueueTask(obj);
		}

		public virtual void EnqueueTask(Object obj)
		{
		    // Null items are ignored and do not signal. QueuedTask is set after the lock is
		    // released, so a waiting consumer can take the item at once.
		    if (null != obj)
		    {
		        Monitor.Enter(_watchQueue);

		        try
		        {
		            _watchQueue.Add(obj);
		        }
		        catch (Exception)
		        {
		            // Ignore the error
		        }
		        finally
		        {
		            Monitor.Exit(_watchQueue);
		        }

		        this.QueuedTask.Set();
		    }
		}

		public virtual Object DequeueTask()
		{
		    Object obj = null;

		    Monitor.Enter(_watchQueue);

		    try
		    {
		        if (_watchQueue.Count > 0)
		        {
		            // Items leave from index 0, in the order they were enqueued.
		            obj = _watchQueue[0];
		            _watchQueue.RemoveAt(0);
		        }
		        else
		        {
		            // When the queue is empty, spare capacity is released and QueuedTask is reset,
		            // so the consumer waits until the next EnqueueTask sets it again.
		            _watchQueue.TrimExcess();
		            this.QueuedTask.Reset();
		        }
		    }
		    catch (InvalidOperationException)
		    {
		        _watchQueue.TrimExcess();
		        this.QueuedTask.Reset();
		    }
		    finally
		    {
		        Monitor.Exit(_watchQueue);
		    }

		    return obj;
		}

		// Prepare work queue and thread for the stop event
		public virtual void DoClearAll()
		{
		    // The queue is cleared first, so pending Start requests are discarded rather than run
		    // after DoStop. _clearAll is reset last, once cleanup has finished.
		    ClearWatchQueue();
		    DoStop();
		    _clearAll.Reset();
		}

		// Comparison method for sorting work threads
		public virtual int CompareTo(IWorkerThread obj)
		{
		    return this.Name.CompareTo(obj.Name);
		}

		// Prepare the instance for running.
		public virtual void Initialize()
		{
		    // The rules manager is fetched from the Controller only once; later calls keep the one
		    // already held.
		    if (null == _rules)
		    {
		        _rules = Controller.Singleton.GetRulesManager();
		    }
		}
		#endregion
	};
}
