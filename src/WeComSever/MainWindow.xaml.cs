/*
 * Window code-behind that shows Logger output, desktop update status and a scheduled folder
 * cleaner. At construction the cleaner's folder, cron expression and enabled flag are read from
 * ConfigManager. The DispatcherTimer is one-shot in effect: each tick cleans the folder and then
 * re-arms the timer with the gap to the next cron time, instead of repeating a fixed period.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Robot.Config;
using Robot.Utils;
using WeComSever.Updates;
using WeComSever.Utils;

namespace WeComSever
{
    /// <summary>
    /// 主窗口：日志、客户端更新状态，以及定时清理的状态（CleanerSettingsWindow 通过这里读写）
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly DispatcherTimer _cleanerTimer = new DispatcherTimer();

        public string CleanerFolderPath { get; set; }
        public string CronExpression { get; set; }
        public int CronPresetIndex { get; set; }
        public bool IsCleanerStopped { get; private set; } = true;
        public string CleanerStatsText { get; private set; } = "";
        public string CleanerLastCleanText { get; private set; }

        public MainWindow()
        {
            InitializeComponent();
            // BeginInvoke queues the append on the window's dispatcher thread, so a logging caller
            // on another thread never touches the text box and does not wait for it.
            Logger.LogEvent += (level, message) => Dispatcher.BeginInvoke(new Action(() =>
            {
                LogTextBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
                LogTextBox.ScrollToEnd();
            }));

            // 首次访问 WebApiFactory 时加载 config.ini
            var server = WebApiFactory.Server;
            server.StartSuccessfulCallback = s => Logger.Info("API 服务已启动: " + s.BaseAddress);
            // Logs the inner exception when there is one, otherwise the exception passed in.
            server.StartExceptionCallback = (s, ex) => Logger.Error("API 服务启动失败: " + s.BaseAddress, ex.InnerException ?? ex);
            server.RunEndCallback = s => Logger.Info("API 服务已停止");

            DesktopUpdates.Changed += RefreshUpdateStatus;
            // Called once directly so the status shows before the first Changed event arrives.
            RefreshUpdateStatus();

            CleanerFolderPath = ConfigManager.GetCleanerFolderPath();
            CronExpression = ConfigManager.GetCleanerCron();
            CleanerLastCleanText = "上次清理：" + ConfigManager.GetCleanerLastCleanTime();
            // The order is clean, then reschedule; ScheduleNextClean stops the timer first, so
            // each tick leads to exactly one clean.
            _cleanerTimer.Tick += (s, e) => { ExecuteCleanNow(); ScheduleNextClean(); };
            // Uses the same path as the dialog, so the stored cron is checked again; if it is
            // invalid, the cleaner stays stopped and the stored enabled flag is not rewritten.
            if (ConfigManager.GetCleanerEnabled()) StartCleanerFromDialog();
        }

        private void RefreshUpdateStatus()
        {
            UpdateStatusText.Text = DesktopUpdates.Status;
            AutoUpdateCheckBox.IsChecked = DesktopUpdates.Automatic;
        }

        private void AutoUpdate_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only an explicit true turns automatic updates on.
            DesktopUpdates.SetAutomatic(AutoUpdateCheckBox.IsChecked == true);
        }

        private void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded, so the click handler returns at once while the check
            // runs.
            _ = DesktopUpdates.CheckAsync(true);
        }

        private void CleanerSettings_Click(object sender, RoutedEventArgs e)
        {
            new CleanerSettingsWindow(this) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// 按 CronExpression 安排下一次清理；表达式无效时返回 false
        /// </summary>
        private bool ScheduleNextClean()
        {
            // Stopping first means that a failed parse leaves no timer running on the old
            // interval.
            _cleanerTimer.Stop();
            var now = DateTime.Now;
            var next = CronHelper.GetNextOccurrence(CronExpression, now);
            if (next == null)
            {
                Logger.Warning("清理周期无效: " + CronExpression);
                return false;
            }
            // Example: at 23:00 with "0 3 * * *", next is 03:00 the following day, so the interval
            // is 4 hours.
            _cleanerTimer.Interval = next.Value - now;
            _cleanerTimer.Start();
            Logger.Info("下次清理时间: " + next.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            return true;
        }

        public void StartCleanerFromDialog()
        {
            // The enabled flag is saved and the stopped flag cleared only after a valid schedule
            // is armed.
            if (!ScheduleNextClean()) return;
            IsCleanerStopped = false;
            ConfigManager.SetCleanerEnabled(true);
        }

        public void StopCleanerFromDialog()
        {
            _cleanerTimer.Stop();
            IsCleanerStopped = true;
            ConfigManager.SetCleanerEnabled(false);
            Logger.Info("定时清理已停止");
        }

        /// <summary>
        /// 删除文件夹内的文件和子文件夹，文件夹本身保留；无法删除的跳过
        /// </summary>
        public void ExecuteCleanNow()
        {
            // A blank or missing folder only logs a warning; the stats text and last-clean time
            // keep their old values.
            if (string.IsNullOrWhiteSpace(CleanerFolderPath) || !Directory.Exists(CleanerFolderPath))
            {
                Logger.Warning("清理文件夹不存在: " + CleanerFolderPath);
                return;
            }
            int files = 0;
            long bytes = 0;
            CleanFolder(new DirectoryInfo(CleanerFolderPath), ref files, ref bytes);
            // 1048576 is bytes per MiB; for example, 3145728 freed bytes prints as 3.00 MB.
            CleanerStatsText = $"本次清理 {files} 个文件，释放 {bytes / 1048576.0:F2} MB";
            string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The time is saved as text so that the constructor can show it on the next start.
            ConfigManager.SetCleanerLastCleanTime(time);
            CleanerLastCleanText = "上次清理：" + time;
            Logger.Info("定时清理完成: " + CleanerFolderPath + "，" + CleanerStatsText);
        }

        /// <summary>
        /// Works depth first: the files in this folder go first, then each subfolder is emptied
        /// recursively and deleted. A file's size is added only after its Delete succeeds.
        /// sub.Delete is non-recursive, so a subfolder that still holds an undeletable file throws,
        /// and the catch leaves that subfolder in place.
        /// </summary>
        private static void CleanFolder(DirectoryInfo folder, ref int files, ref long bytes)
        {
            foreach (var file in folder.GetFiles())
            {
                try
                {
                    long size = file.Length;
                    file.Delete();
                    files++;
                    bytes += size;
                }
                catch (Exception) { }
            }
            foreach (var sub in folder.GetDirectories())
            {
                try
                {
                    CleanFolder(sub, ref files, ref bytes);
                    sub.Delete();
                }
                catch (Exception) { }
            }
        }
    }
}
