/*
 * Dialog that applies an update. Once shown, it waits for the main program to exit, copies every
 * source file over the target directory, restarts the main executable and schedules removal of the
 * staging directory. ApplyUpdateAsync drives this on the UI thread, moving only the wait to a
 * worker thread. The only tolerated copy failure is the virtual camera DLL being in use, whose
 * lockers are reported through RestartManagerFileLocks. Any other error shows a message and closes
 * the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MobilePhoneUpdater
{
    internal sealed class UpdateForm : Form
    {
        private const string VirtualCameraDll = "PeldedorVirtualCamera.dll";

        private int _mainProcessId;
        private string _sourceDirectory;
        private string _targetDirectory;
        private string _exeName;
        private string _stagingDirectory;
        private Label _statusLabel;
        private ProgressBar _progressBar;

        public UpdateForm(int mainProcessId, string sourceDirectory, string targetDirectory, string exeName, string stagingDirectory)
        {
            InitializeComponent();

            _mainProcessId = mainProcessId;
            _sourceDirectory = sourceDirectory;
            _targetDirectory = targetDirectory;
            _exeName = exeName;
            _stagingDirectory = stagingDirectory;

            this.Text = "麒麟高清手机摄像头更新";
            this.Width = 470;
            this.Height = 180;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // With no control box the user cannot close the dialog while files are being replaced;
            // the form closes itself at the end of ApplyUpdateAsync.
            this.ControlBox = false;

            _statusLabel = new Label
            {
                Left = 24,
                Top = 24,
                Width = 410,
                Height = 24,
                Text = "正在等待主程序退出…"
            };

            _progressBar = new ProgressBar
            {
                Left = 24,
                Top = 65,
                Width = 410,
                Height = 16,
                Minimum = 0,
                Maximum = 100
            };

            this.Controls.Add(_statusLabel);
            this.Controls.Add(_progressBar);

            // Starting from Shown means the window is already painted before the wait begins. The
            // handler is async void, so ApplyUpdateAsync catches its own errors.
            this.Shown += async (_, __) => await ApplyUpdateAsync();
        }

        private async Task ApplyUpdateAsync()
        {
            try
            {
                // Only the wait runs on a worker thread; the await resumes on the UI thread, so
                // the copy loop can touch the controls directly.
                await Task.Run(() => WaitForMainProcessExit());

                if (!Directory.Exists(_sourceDirectory))
                {
                    throw new DirectoryNotFoundException("更新文件目录不存在。");
                }

                var files = Directory.GetFiles(_sourceDirectory, "*", SearchOption.AllDirectories);
                // At least 1, so the percentage division never divides by zero.
                int total = Math.Max(1, files.Length);
                bool vcamSkipped = false;
                string vcamLockedBy = string.Empty;

                for (int i = 0; i < files.Length; i++)
                {
                    string sourceFile = files[i];
                    // Assumes each path from GetFiles begins with _sourceDirectory exactly as
                    // given. Trimming separators keeps the result relative whether or not that
                    // directory ends with a slash.
                    string relative = sourceFile.Substring(_sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    string targetFile = Path.Combine(_targetDirectory, relative);
                    string targetParent = Path.GetDirectoryName(targetFile);
                    if (!string.IsNullOrWhiteSpace(targetParent))
                    {
                        Directory.CreateDirectory(targetParent);
                    }

                    try
                    {
                        // Overwrites existing files. A failure for any other file aborts through
                        // the outer catch without restarting the main program, leaving files
                        // already copied in place.
                        File.Copy(sourceFile, targetFile, true);
                    }
                    catch (IOException)
                    {
                        // 虚拟摄像头 DLL 仍被占用时跳过，其余文件照常更新。
                        if (!string.Equals(Path.GetFileName(targetFile), VirtualCameraDll, StringComparison.OrdinalIgnoreCase))
                        {
                            throw;
                        }

                        vcamSkipped = true;
                        // If files with this name exist in several subdirectories, the report from
                        // the last skipped one is kept.
                        vcamLockedBy = RestartManagerFileLocks.GetLockingApplicationText(targetFile);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        if (!string.Equals(Path.GetFileName(targetFile), VirtualCameraDll, StringComparison.OrdinalIgnoreCase))
                        {
                            throw;
                        }

                        vcamSkipped = true;
                        vcamLockedBy = RestartManagerFileLocks.GetLockingApplicationText(targetFile);
                    }

                    // Integer percentage of files done: with 3 files it shows 33, 66, then 100.
                    int percent = ((i + 1) * 100) / total;
                    _statusLabel.Text = "正在安装更新… " + percent + "%";
                    _progressBar.Value = Math.Max(0, Math.Min(100, percent));
                    // The copy loop runs synchronously on the UI thread, so pumping messages here
                    // lets the label and bar repaint between files.
                    Application.DoEvents();
                }

                _statusLabel.Text = "更新完成，正在重新启动…";
                _progressBar.Value = 100;

                if (vcamSkipped)
                {
                    if (string.IsNullOrWhiteSpace(vcamLockedBy))
                    {
                        MessageBox.Show("更新完成。虚拟摄像头正在使用，已跳过；其他内容已更新。",
                            "麒麟高清手机摄像头更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("更新完成。虚拟摄像头被 " + vcamLockedBy + " 占用，已跳过；其他内容已更新。",
                            "麒麟高清手机摄像头更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

                await Task.Delay(500);

                string mainExePath = Path.Combine(_targetDirectory, _exeName);
                if (!File.Exists(mainExePath))
                {
                    throw new FileNotFoundException("更新后找不到主程序。", mainExePath);
                }

                var info = new ProcessStartInfo
                {
                    FileName = mainExePath,
                    WorkingDirectory = _targetDirectory,
                    UseShellExecute = true
                };

                // Starts the updated program as a separate process with the target directory as
                // its working directory. Closing this form then ends the message loop and with it
                // the updater.
                Process.Start(info);
                ScheduleStagingCleanup();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("更新失败：\r\n" + ex.Message, "麒麟高清手机摄像头更新", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private void WaitForMainProcessExit()
        {
            try
            {
                Process process = Process.GetProcessById(_mainProcessId);
                if (!process.HasExited)
                {
                    // Waits at most 30 seconds; if the main process is still running after that,
                    // the update proceeds anyway.
                    process.WaitForExit(30000);
                }
            }
            catch
            {
                // 进程可能已经退出
            }

            // This pause applies in every case, even when the process lookup threw.
            Thread.Sleep(500);
        }

        private void ScheduleStagingCleanup()
        {
            if (string.IsNullOrWhiteSpace(_stagingDirectory) || !Directory.Exists(_stagingDirectory))
            {
                return;
            }

            // cmd expands %name% sequences even inside quotes, so a path containing '%' is left in
            // place rather than passed on the command line.
            if (_stagingDirectory.IndexOf('%') >= 0)
            {
                return;
            }

            string escaped = _stagingDirectory.Replace("\"", "\"\"");
            // ping with three echo requests delays rmdir by about two seconds, by which time this
            // form has closed. rmdir /s /q then removes the tree without prompting.
            string cmd = "/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"" + escaped + "\"";
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = cmd,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            });
        }

        /// <summary>
        /// Designer-generated: loads the form icon from resources. Its ClientSize is replaced by
        /// the Width and Height the constructor sets afterward.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateForm));
            this.SuspendLayout();
            // 
            // UpdateForm
            // 
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UpdateForm";
            this.ResumeLayout(false);
        }
    }
}
