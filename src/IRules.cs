/*
 * Contract for testing folders, files and sizes against rules. Some methods return lists of names
 * and others return a MatchResult. The Match overloads take an optional destination plus either a
 * FileSystemInfo or a path with a byte count.
 */
using System;
using System.Collections.Generic;
using WDIO;

namespace WDEngine
{
    public interface IRules
    {
        void RaiseEvents(string destination);
        List<String> MatchFolder(String path, uint attributes);
        List<String> MatchFile(string path, string file, uint attributes);
        MatchResult Match(string destination, WDIO.FileSystemInfo info);
        MatchResult Match(string destination, string path, Int64 bytes);
        MatchResult Match(WDIO.FileSystemInfo info);
        MatchResult Match(string path, Int64 bytes);
    }
}
