/*
 * Asks the Windows Restart Manager which processes hold a given file open and turns the answer
 * into a short display string. GetLockingApplicationText wraps GetLockingApplications, which opens
 * a session, registers the single file, reads the process list in two RmGetList calls and ends the
 * session. TryGetProcessName resolves each process id to an executable name, and FormatApplication
 * merges that with the Restart Manager's application name into one label per process. Failures
 * yield an empty list or empty string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MobilePhoneUpdater
{
    /// <summary>
    /// Windows Restart Manager API (rstrtmgr)。
    /// 通过被锁文件路径查询占用该文件的进程，用于更新阶段自动识别虚拟摄像头占用。
    /// </summary>
    internal static class RestartManagerFileLocks
    {
        // ReSharper disable InconsistentNaming
        private const int ErrorSuccess = 0;
        /// <summary>
        /// The Win32 ERROR_MORE_DATA code, which RmGetList returns when the supplied array is too
        /// small for the list.
        /// </summary>
        private const int ErrorMoreData = 234;
        /// <summary>
        /// Session key length in characters; the buffer passed to RmStartSession gets one extra
        /// character for the terminating null.
        /// </summary>
        private const int CchRmSessionKey = 32;
        private const int CchRmMaxAppName = 255;
        private const int CchRmMaxSvcName = 63;

        private enum RM_APP_TYPE
        {
            RmUnknownApp = 0,
            RmMainWindow = 1,
            RmOtherWindow = 2,
            RmService = 3,
            RmExplorer = 4,
            RmConsole = 5,
            RmCritical = 1000
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        /// <summary>
        /// Unicode CharSet makes the two ByValTStr fields marshal as fixed inline UTF-16 buffers of
        /// 256 and 64 characters, matching the native structure; field order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxAppName + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CchRmMaxSvcName + 1)]
            public string strServiceShortName;
            public RM_APP_TYPE ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }
        // ReSharper restore InconsistentNaming

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(
            uint dwSessionHandle,
            uint nFiles,
            string[] rgsFilenames,
            uint nApplications,
            RM_UNIQUE_PROCESS[] rgApplications,
            uint nServices,
            string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(
            uint dwSessionHandle,
            out uint pnProcInfoNeeded,
            ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps,
            ref uint lpdwRebootReasons);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint dwSessionHandle);

        /// <summary>
        /// 返回可读的占用程序名称列表（如 "抖音直播伴侣（DouyinLiveAssistant.exe）"）。
        /// 如果查询失败或不知道是谁占用，返回空字符串。
        /// </summary>
        public static string GetLockingApplicationText(string filePath)
        {
            try
            {
                List<LockingApplication> apps = GetLockingApplications(filePath);
                if (apps.Count == 0)
                {
                    return string.Empty;
                }

                string[] names = apps
                    .Select(FormatApplication)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                if (names.Length == 0)
                {
                    return string.Empty;
                }

                // Three or fewer names are joined directly. With more, only the first three are
                // shown, followed by the total, e.g. five names give "A、B、C 等 5 个程序".
                if (names.Length <= 3)
                {
                    return string.Join("、", names);
                }

                return string.Join("、", names.Take(3)) + " 等 " + names.Length + " 个程序";
            }
            catch
            {
                // Any exception, including one from the native calls, becomes an empty string, so
                // the caller can still show its generic message.
                return string.Empty;
            }
        }

        private static List<LockingApplication> GetLockingApplications(string filePath)
        {
            var results = new List<LockingApplication>();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return results;
            }

            uint handle;
            StringBuilder key = new StringBuilder(CchRmSessionKey + 1);
            // If the session cannot be started there is nothing to end, which is why this early
            // return sits before the try block.
            int startResult = RmStartSession(out handle, 0, key);
            if (startResult != ErrorSuccess)
            {
                return results;
            }

            try
            {
                string[] resources = new[] { filePath };
                // Registers only this one file, with no processes or services, so the list that
                // follows covers just the programs holding this file.
                int registerResult = RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null);
                if (registerResult != ErrorSuccess)
                {
                    return results;
                }

                uint needed = 0;
                uint actual = 0;
                uint reasons = 0;

                // 第一次调用：取占用进程列表（返回 ErrorMoreData 表示有长度需求）
                int firstResult = RmGetList(handle, out needed, ref actual, null, ref reasons);
                // Success with a needed count of zero means no process holds the file.
                if (firstResult == ErrorSuccess && needed == 0)
                {
                    return results;
                }

                // needed is unsigned, so this test only rejects zero; any result other than
                // ERROR_MORE_DATA also ends the query.
                if (firstResult != ErrorMoreData || needed <= 0)
                {
                    return results;
                }

                // The second call passes an array sized to the reported count. If more processes
                // open the file between the two calls, it does not succeed and the method returns
                // an empty list.
                var processInfo = new RM_PROCESS_INFO[needed];
                actual = needed;
                int secondResult = RmGetList(handle, out needed, ref actual, processInfo, ref reasons);
                if (secondResult != ErrorSuccess)
                {
                    return results;
                }

                // The second call rewrites actual to the number of entries it filled, so only
                // those entries are read.
                for (int i = 0; i < actual; i++)
                {
                    int processId = processInfo[i].Process.dwProcessId;
                    string processName = TryGetProcessName(processId);
                    results.Add(new LockingApplication
                    {
                        ProcessId = processId,
                        ApplicationName = (processInfo[i].strAppName ?? string.Empty).Trim(),
                        ProcessName = processName
                    });
                }

                return results;
            }
            finally
            {
                // Runs on every return after a successful start, so the session is always closed.
                RmEndSession(handle);
            }
        }

        private static string FormatApplication(LockingApplication app)
        {
            if (app == null)
            {
                return string.Empty;
            }

            string appName = (app.ApplicationName ?? string.Empty).Trim();
            string processName = (app.ProcessName ?? string.Empty).Trim();

            // Process.ProcessName carries no extension, so ".exe" is added to give the usual
            // executable file name.
            if (!string.IsNullOrWhiteSpace(processName) && !processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                processName += ".exe";
            }

            // When both names are present, identical ones (ignoring case) collapse to one.
            // Otherwise the result has the form "app（proc.exe）", e.g. "Foo" and "foo" become
            // "Foo（foo.exe）".
            if (!string.IsNullOrWhiteSpace(appName) && !string.IsNullOrWhiteSpace(processName))
            {
                if (string.Equals(appName, processName, StringComparison.OrdinalIgnoreCase))
                {
                    return appName;
                }

                return appName + "（" + processName + "）";
            }

            if (!string.IsNullOrWhiteSpace(appName))
            {
                return appName;
            }

            if (!string.IsNullOrWhiteSpace(processName))
            {
                return processName;
            }

            // With neither name, the process id is the last resort; a non-positive id gives an
            // empty string, which the caller filters out.
            return app.ProcessId > 0 ? "PID " + app.ProcessId : string.Empty;
        }

        private static string TryGetProcessName(int processId)
        {
            try
            {
                // Throws when the process has already exited or cannot be queried; the catch turns
                // that into an empty name so FormatApplication falls back to the other data.
                using (Process process = Process.GetProcessById(processId))
                {
                    return process.ProcessName ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private sealed class LockingApplication
        {
            public int ProcessId { get; set; }

            public string ApplicationName { get; set; }

            public string ProcessName { get; set; }
        }
    }
}
