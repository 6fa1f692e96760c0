using System;
using System.IO;	// NotifyFilters

namespace WDEngine
{
	public enum ItemOp { added, modified, deleted }

	// A folder to watch, or to stop watching
	public class WatchDirectoryInfo
	{
		public readonly string FullName;
		public WatchType watchType;
		public NotifyFilters filters;
		public bool includeSubDirectories;

		public WatchDirectoryInfo(string path)
		{
			FullName = path;
		}
	};

	// A volume whose change journal to monitor, or to stop monitoring
	public class WatchVolumeInfo
	{
		public string volumePath;
		public WatchType watchType;
	};

	// A change of a file: its folder, its name and what happened to it
	public class ChangeInfo
	{
		public string path;
		public string file;
		public ItemOp op;

		public override string ToString()
		{
			return String.Format("{0} {1}", op, WDIO.Path.Combine(path, file));
		}
	};
}
