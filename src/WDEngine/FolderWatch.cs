using System;
using System.Threading;

namespace WDEngine
{
	/// <summary>
	/// Watches folders and volumes' change journals, and hands each change on to the Controller
	/// </summary>
	public class FolderWatch : FileWatch
	{
		protected override object GetItem(string path, string file, ItemOp op)
		{
			ChangeInfo info = new ChangeInfo();
			info.path = path;
			info.file = file;
			info.op = op;
			return info;
		}

		protected override void ProcessChangeInfo(ChangeInfo info)
		{
			ProcessWatchItem(info);
		}

		public override void Main()
		{
			_owner = Thread.CurrentThread;
			Started.Set();

			WaitHandle[] events = new WaitHandle[] { Stop, ClearAll, QueuedTask };
			int idx;
			while (0 != (idx = WaitHandle.WaitAny(events, WaitTimeout)))
			{
				if (1 == idx)
					DoClearAll();
				else
					DoQueuedTask();
			}
			DoStop();
		}
	};
}
