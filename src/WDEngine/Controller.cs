/*
 * Runs a worker loop on its own thread that waits on its events and, for each one signalled,
 * passes the matching TaskType to PerformTask, which queues it. The drain methods then take queued
 * objects until the queue returns null and log each one.
 */
using System;
using System.Threading;

using WDIO;

namespace WDEngine
{
	/// <summary>
	/// The engine's own worker: takes the changes handed on to it and reports each
	/// </summary>
	public class Controller : Engine
	{
		#region Instance
		protected static Controller _instance;
		#endregion

		#region Data Members
		protected IRules _rules;
		#endregion

		#region Constructors
		protected Controller() : base(false)
		{
		}
		#endregion

		#region Properties
		/// <summary>
		/// Made on first access, then kept for the life of the process.
		/// </summary>
		public static Controller Singleton
		{
			get
			{
				if (null == _instance)
				{
					_instance = new Controller();
				}
				return _instance;
			}
		}
		#endregion

		#region Methods
		public IRules GetRulesManager()
		{
			return _rules;
		}
		public override void PerformTask(object obj)
		{
			EnqueueTask(obj);
		}
		public override void DoVerify()
		{
			object obj;
			while (null != (obj = DequeueVerify()))
			{
				EventLogger.Singleton.LogInformation("Controller::DoVerify", obj.ToString());
			}
		}
		public override void Main()
		{
			_owner = Thread.CurrentThread;
			Started.Set();

			// Stop sits at index 0. WaitAny reports the lowest signalled index, so a pending Stop
			// beats the rest, and a timeout returns a value that matches no case, so the loop
			// waits again.
			WaitHandle[] events = new WaitHandle[] { Stop, ClearAll, InitTask, QueuedTask, WorkNow, TimerTask, IsVerifying };
			int idx;
			while (0 != (idx = WaitHandle.WaitAny(events, WaitTimeout)))
			{
				switch (idx)
				{
					case 1: PerformTask(TaskType.ClearAll); break;
					case 2: PerformTask(TaskType.Init); break;
					case 3: PerformTask(TaskType.Queue); break;
					case 4: PerformTask(TaskType.WorkNow); break;
					case 5: PerformTask(TaskType.Timer); break;
					case 6: PerformTask(TaskType.Verify); break;
				}
			}
			DoStop();
		}
		#endregion

		#region Protected Methods
		protected override void DoInit()
		{
			EventLogger.Singleton.LogInformation("Controller::DoInit", "Started");
		}
		protected override void DoQueuedTask()
		{
			object obj;
			while (null != (obj = DequeueTask()))
			{
				EventLogger.Singleton.LogInformation("Controller::DoQueuedTask", obj.ToString());
			}
		}
		protected override void DoWorkNow()
		{
			// Reset before draining, so a WorkNow set while the queue is read stays set for the
			// next wait.
			WorkNow.Reset();
			DoQueuedTask();
		}
		protected override void DoTimerEvent()
		{
			TimerTask.Reset();
		}
		#endregion
	};
}
