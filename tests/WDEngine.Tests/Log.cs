/*
 * Redirects the console into one shared StringWriter as the test module loads, and lets tests read
 * or wait for its text.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace WDEngine.Tests
{
    // What EventLogger writes to standard output, kept for the tests to read
    internal static class Log
    {
        private static readonly StringWriter _out = new StringWriter();

        [ModuleInitializer]
        internal static void Capture()
        {
            Console.SetOut(_out);
        }

        public static string Text
        {
            // Console.Out is the synchronized wrapper SetOut puts around _out, so locking it keeps
            // a read from overlapping a write.
            get { lock (Console.Out) { return _out.ToString(); } }
        }

        public static bool WaitFor(string text)
        {
            // Polls for up to 10 s; false means the text never appeared.
            return SpinWait.SpinUntil(() => Text.Contains(text), 10000);
        }
    }
}
