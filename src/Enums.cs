/*
 * Defines enums for watch start and stop, and for rule match results.
 */
using System;
using System.Security.Permissions;

namespace WDEngine
{
    [Flags]
    public enum WatchType
    {
        Start,
        Stop
    }

    public enum MatchResult { matched, matchedShadowCopy, notMatched }
}
