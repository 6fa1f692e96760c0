/*
 * Runs the built WDEngine.dll as a child process on a new temp folder and on a path that does not
 * exist, and collects its output line by line. The test checks that the program watches the folder
 * and reports the missing path. It also checks that a file made there is logged and that closing
 * standard input ends the program with code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace WDEngine.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void ProgramReportsAChangeInItsFolderAndStopsCleanlyWhenInputEnds()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string missing = Path.Combine(folder, "missing");
            StringBuilder output = new StringBuilder();
            // Each check polls the output for up to 10 s under the lock the output handler appends
            // with.
            Func<string, bool> printed = text => SpinWait.SpinUntil(() => { lock (output) return output.ToString().Contains(text); }, 10000);

            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WDEngine.dll"));
            start.ArgumentList.Add(folder);
            start.ArgumentList.Add(missing);
            using (Process program = Process.Start(start))
            {
                program.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                program.BeginOutputReadLine();
                Assert.True(printed("Added " + folder + ", watch subfolders = True"));
                Assert.True(printed("Added change journal monitoring for /"));
                Assert.True(printed("'" + missing + "' does not exist"));

                File.WriteAllText(Path.Combine(folder, "new.txt"), "text");
                Assert.True(printed("Controller::DoQueuedTask: added " + Path.Combine(folder, "new.txt")));

                // Closing standard input is what ends the program.
                program.StandardInput.Close();
                Assert.True(program.WaitForExit(10000));
                // A wait with a timeout may return before asynchronous output is drained; this
                // call also waits for the output, so the checks on the exit messages see them.
                program.WaitForExit(); // the rest of the output
                Assert.Equal(0, program.ExitCode);
            }
            // On the way out the program logs removing the folder watch and stopping all journal
            // monitoring.
            Assert.Contains("Removed " + folder, output.ToString());
            Assert.Contains("Stopped monitoring all change journals", output.ToString());
            Directory.Delete(folder, true);
        }
    }
}
