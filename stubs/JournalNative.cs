// Stand-in for the native change-journal reader (WDUtilities.JournalNative): this host has no NTFS
// change journal. It keeps the set of monitored volumes, answers IsMonitoring from it, signals its
// two events around StopMonitoringAll, and reads no records.
using System.Collections.Generic;
using System.Threading;

namespace WDUtilities
{
	public static class JournalNative
	{
		private static readonly HashSet<string> _volumes = new HashSet<string>();
		private static readonly ManualResetEvent _closeJournals = new ManualResetEvent(false);
		private static readonly ManualResetEvent _closedJournals = new ManualResetEvent(false);

		public static unsafe void* CloseJournalsEvent
		{
			get { return _closeJournals.SafeWaitHandle.DangerousGetHandle().ToPointer(); }
		}
		public static unsafe void* ClosedJournalsEvent
		{
			get { return _closedJournals.SafeWaitHandle.DangerousGetHandle().ToPointer(); }
		}

		// The set is guarded by its own lock: there is no critical section to make or delete
		public static void InitializeCriticalSection() { }
		public static void DeleteCriticalSection() { }

		public static unsafe bool StartMonitoring(char* volume)
		{
			lock (_volumes)
			{
				_closeJournals.Reset();
				_closedJournals.Reset();
				_volumes.Add(new string(volume));
			}
			return true;
		}
		public static unsafe bool StopMonitoring(char* volume)
		{
			lock (_volumes)
			{
				return _volumes.Remove(new string(volume));
			}
		}
		public static void StopMonitoringAll()
		{
			lock (_volumes)
			{
				_closeJournals.Set();
				_volumes.Clear();
				_closedJournals.Set();
			}
		}
		public static unsafe bool IsMonitoring(char* volume)
		{
			lock (_volumes)
			{
				return _volumes.Contains(new string(volume));
			}
		}
	}
}
