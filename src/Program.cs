/*
 * Starts the Controller and a FolderWatch on threads of their own, hands each folder named in args
 * to the FolderWatch twice, as a directory watch and as a volume watch, then blocks on
 * Console.ReadLine, which returns on Enter or at the end of standard input. The workers are then
 * stopped one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;    // NotifyFilters
using System.Threading;

namespace WDEngine
{
    // The start: watches each folder named on the command line until Enter or the end of standard input
    public static class Program
    {
        public static int Main(string[] args)
        {
            FileWatch fileWatch = new FolderWatch();
            // Order matters: the Controller starts first and, since the loop at the end walks
            // backwards, stops last.
            IWorkerThread[] workers = new IWorkerThread[] { Controller.Singleton, fileWatch };
            List<Thread> threads = new List<Thread>();
            foreach (IWorkerThread worker in workers)
            {
                // Initialize runs on this thread before the worker's own thread starts.
                worker.Initialize();
                Thread thread = new Thread(worker.Main);
                thread.Name = worker.GetType().Name;
                thread.Start();
                threads.Add(thread);
            }

            foreach (string folder in args)
            {
                WatchDirectoryInfo info = new WatchDirectoryInfo(folder);
                info.watchType = WatchType.Start;
                info.filters = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite;
                info.includeSubDirectories = true;
                fileWatch.EnqueueTask(info);

                WatchVolumeInfo volume = new WatchVolumeInfo();
                volume.volumePath = folder;
                volume.watchType = WatchType.Start;
                fileWatch.EnqueueTask(volume);
            }

            Console.ReadLine();

            // Stop the workers in the reverse order of their start
            for (int i = workers.Length - 1; i >= 0; i--)
            {
                workers[i].Stop.Set();
                threads[i].Join();
            }
            return 0;
        }
    }
}
