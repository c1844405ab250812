/*
 * Runs the built updater end to end and checks what it leaves on disk. The source folder holds a
 * nested file and an executable main.sh, and target holds an old app.txt. The test expects app.txt
 * to be overwritten, sub/data.txt copied, main.sh started from target, and the staging folder
 * removed. It passes both --target and --Target and asserts that the --target path is never
 * created.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MobilePhoneUpdater.Tests
{
    /// <summary>
    /// Runs the built updater as the main program does. Needs a display, and stubs/ on PATH for
    /// the cmd.exe stand-in (see README).
    /// </summary>
    public class UpdaterTests
    {
        [Fact]
        public void UpdatesTargetStartsMainProgramAndRemovesStaging()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "source");
            string target = Path.Combine(root, "target");
            string staging = Path.Combine(root, "staging");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(target);
            Directory.CreateDirectory(staging);
            File.WriteAllText(Path.Combine(source, "app.txt"), "new");
            File.WriteAllText(Path.Combine(source, "sub", "data.txt"), "data");
            // main.sh writes its working directory to ran.txt, so finding target's path in
            // target/ran.txt shows it ran from target.
            File.WriteAllText(Path.Combine(source, "main.sh"), "#!/bin/sh\npwd > ran.txt\n");
            Run("chmod", "+x " + Path.Combine(source, "main.sh"));
            File.WriteAllText(Path.Combine(target, "app.txt"), "old");
            File.WriteAllText(Path.Combine(staging, "package.zip"), "package");
            // Running true returns the ID of a process that has already exited, so --PID names no
            // live process.
            int exitedPid = Run("true", string.Empty);

            string arguments = string.Format(
                "--PID {0} --source \"{1}\" --target \"{2}\" --Target \"{3}\" --exe main.sh --staging \"{4}\"",
                exitedPid, source, Path.Combine(root, "wrong"), target, staging);
            // The updater executable is expected in the test assembly's output directory.
            using (Process updater = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MobilePhoneUpdater.exe"), arguments) { UseShellExecute = false }))
            {
                // Without this 60-second limit, a blocked updater would hang the test run.
                if (!updater.WaitForExit(60000))
                {
                    updater.Kill();
                    Assert.Fail("The updater did not exit; it is showing an error box.");
                }
            }

            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "app.txt")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(target, "sub", "data.txt")));
            Assert.False(Directory.Exists(Path.Combine(root, "wrong")));
            string ran = Path.Combine(target, "ran.txt");
            // The main program may still be starting after the updater exits. The length check
            // skips a ran.txt that exists but is not yet written.
            Assert.True(WaitUntil(() => File.Exists(ran) && File.ReadAllText(ran).Length > 0), "The main program did not start.");
            // Trim drops the newline that pwd appends.
            Assert.Equal(target, File.ReadAllText(ran).Trim());
            Assert.True(WaitUntil(() => !Directory.Exists(staging)), "The staging folder was not removed.");
        }

        private static int Run(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                // The ID stays readable after exit because the Process object is not yet disposed.
                return process.Id;
            }
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds. The final call re-checks the
            // condition, so a success on the last sleep still counts.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            return condition();
        }
    }
}
