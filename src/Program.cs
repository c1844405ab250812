/*
 * Entry point for the updater. It reads "--name value" pairs from the command line, requires pid,
 * source, target and exe, and checks that pid is an integer. It then hands all values to
 * UpdateForm, which runs until the message loop ends. A missing or invalid value shows an error
 * box and exits before any form opens.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MobilePhoneUpdater
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var opts = ParseArguments(args);
            if (!opts.ContainsKey("pid") || !opts.ContainsKey("source") || !opts.ContainsKey("target") || !opts.ContainsKey("exe"))
            {
                MessageBox.Show("更新参数不完整。", "麒麟高清手机摄像头更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            int mainProcessId;
            if (!int.TryParse(opts["pid"], out mainProcessId))
            {
                MessageBox.Show("更新进程参数无效。", "麒麟高清手机摄像头更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // staging is optional; when it is absent an empty string is passed, which makes the
            // staging cleanup step skip itself.
            Application.Run(new UpdateForm(mainProcessId, opts["source"], opts["target"], opts["exe"], opts.ContainsKey("staging") ? opts["staging"] : string.Empty));
        }

        private static Dictionary<string, string> ParseArguments(string[] args)
        {
            // Keys compare case-insensitively, so "--PID" and "--pid" fill the same entry.
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (args == null)
            {
                return results;
            }

            for (int i = 0; i < args.Length; i++)
            {
                string current = args[i] ?? string.Empty;
                if (!current.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                string key = current.Substring(2);
                // The next argument is always taken as the value, even if it begins with "--", so
                // "--pid --source" stores "--source" under pid. A trailing key gets an empty
                // value, and a repeated key keeps its last value.
                string value = i + 1 < args.Length ? args[++i] : string.Empty;
                results[key] = value;
            }

            return results;
        }
    }
}
