/*
 * Tests RestartManagerFileLocks.GetLockingApplicationText by running copies of /bin/sleep from a
 * temporary folder, so that each running process holds its own executable file open. The
 * constructor creates the folder. Hold starts a process and records it in _holders. Dispose kills
 * and waits for every recorded process and only then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MobilePhoneUpdater.Tests
{
    /// <summary>
    /// Needs librstrtmgr.so, the rstrtmgr.dll stand-in, on LD_LIBRARY_PATH (see README).
    /// </summary>
    public class RestartManagerFileLocksTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder named by a
        /// fresh GUID.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly List<Process> _holders = new List<Process>();

        public RestartManagerFileLocksTests()
        {
            Directory.CreateDirectory(_folder);
        }

        [Fact]
        public void NamesTheProcessThatHoldsAFileAndNoneForAFreeFile()
        {
            string held = Path.Combine(_folder, "holder");
            File.Copy("/bin/sleep", held);
            Hold(held);
            string free = Path.Combine(_folder, "free.txt");
            File.WriteAllText(free, "free");

            // The process name is the copied file's name, so the returned text names "holder".
            Assert.Contains("holder", RestartManagerFileLocks.GetLockingApplicationText(held));
            Assert.Equal(string.Empty, RestartManagerFileLocks.GetLockingApplicationText(free));
        }

        [Fact]
        public void ShowsEachNameOnceAndAtMostThreeNames()
        {
            // Hard links to one executable: every process holds the same file under its own name.
            string held = Path.Combine(_folder, "a");
            File.Copy("/bin/sleep", held);
            foreach (string name in new[] { "b", "c", "d" })
            {
                // ln without -s makes hard links, so a, b, c and d are one file that each process
                // runs under its own name.
                Process.Start(new ProcessStartInfo("ln", held + " " + Path.Combine(_folder, name)) { UseShellExecute = false }).WaitForExit();
            }

            // Five processes but four distinct names, because "a" runs twice; the assertions
            // expect the count in the suffix to be 4 and exactly three names joined by '、'.
            foreach (string name in new[] { "a", "a", "b", "c", "d" })
            {
                Hold(Path.Combine(_folder, name));
            }

            string text = RestartManagerFileLocks.GetLockingApplicationText(held);

            Assert.EndsWith(" 等 4 个程序", text);
            Assert.Equal(3, text.Split('、').Length);
        }

        public void Dispose()
        {
            foreach (Process holder in _holders)
            {
                holder.Kill();
                holder.WaitForExit();
            }

            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Process.Start may return before the child has run the file; waits until its name is the file's.
        /// </summary>
        private void Hold(string executable)
        {
            // The argument 60 keeps sleep alive for 60 seconds, long enough for the test; Dispose
            // kills it sooner.
            Process holder = Process.Start(new ProcessStartInfo(executable, "60") { UseShellExecute = false });
            _holders.Add(holder);
            string comm = "/proc/" + holder.Id + "/comm";
            // /proc/<pid>/comm shows the name of the program the process is running; polling waits
            // up to 500 × 10 ms, about 5 seconds, then goes on without failing.
            for (int tries = 0; tries < 500 && File.ReadAllText(comm).Trim() != Path.GetFileName(executable); tries++)
            {
                Thread.Sleep(10);
            }
        }
    }
}
