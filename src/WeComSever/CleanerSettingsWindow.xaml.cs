/*
 * Edits the folder cleaner's folder path and a schedule picked from CronHelper.Presets, while the
 * running state, the statistics and the timer itself belong to the owning MainWindow. The
 * constructor fills the preset list before LoadConfig, so the saved cron expression can be matched
 * to a list index. Each button handler pushes values into MainWindow, calls into it, and then
 * calls UpdateUI so the dialog shows MainWindow's new state. _currentCronExpression carries the
 * chosen schedule from the combo box handler to StartCleaner_Click.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Robot.Utils;
using WeComSever.Utils;

namespace WeComSever
{
    public partial class CleanerSettingsWindow : Window
    {
        private MainWindow _mainWindow;
        /// <summary>
        /// Seeded from the saved config in LoadConfig and replaced whenever the combo box selects a
        /// valid preset.
        /// </summary>
        private string _currentCronExpression;
        
        public CleanerSettingsWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            
            // Items must exist before LoadConfig sets SelectedIndex, since that index addresses
            // this list.
            InitializeCronPresets();
            LoadConfig();
            UpdateUI();
        }

        private void InitializeCronPresets()
        {
            // Item i holds the name of Presets[i], and every index lookup in this class relies on
            // that.
            CronPresetComboBox.Items.Clear();
            foreach (var preset in CronHelper.Presets)
            {
                CronPresetComboBox.Items.Add(preset.Name);
            }
        }

        private void LoadConfig()
        {
            // 从 MainWindow 获取配置
            FolderPathTextBox.Text = _mainWindow.CleanerFolderPath;
            // The folder comes from MainWindow's in-memory value, but the schedule is read from
            // the config file.
            _currentCronExpression = ConfigManager.GetCleanerCron();
            
            // Falls back to the first preset when nothing matches; the comparison is exact string
            // equality, so an expression that differs only in spacing also shows preset 0.
            int presetIndex = 0;
            for (int i = 0; i < CronHelper.Presets.Count; i++)
            {
                if (CronHelper.Presets[i].Expression == _currentCronExpression)
                {
                    presetIndex = i;
                    break;
                }
            }
            CronPresetComboBox.SelectedIndex = presetIndex;
        }

        public void UpdateUI()
        {
            // State is read fresh from MainWindow on every call, so this public method can be
            // called after any change there.
            bool isRunning = !_mainWindow.IsCleanerStopped;
            
            // 更新状态显示
            if (isRunning)
            {
                StatusText.Text = "运行中";
                StatusBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            }
            else
            {
                StatusText.Text = "未启动";
                StatusBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#27272A"));
            }

            // 更新按钮显示
            StartButton.Visibility = isRunning ? Visibility.Collapsed : Visibility.Visible;
            StopButton.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;

            // 更新控件可用状态
            FolderPathTextBox.IsEnabled = !isRunning;
            CronPresetComboBox.IsEnabled = !isRunning;

            // 更新统计信息
            StatsText.Text = _mainWindow.CleanerStatsText;
            LastCleanText.Text = _mainWindow.CleanerLastCleanText;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择要清理的文件夹";
                dialog.ShowNewFolderButton = true;
                
                // Opens at the typed folder only if it exists; otherwise the dialog uses its
                // default location.
                if (!string.IsNullOrEmpty(FolderPathTextBox.Text) && Directory.Exists(FolderPathTextBox.Text))
                {
                    dialog.SelectedPath = FolderPathTextBox.Text;
                }

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FolderPathTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void CronPresetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The check excludes -1, which the combo box reports when nothing is selected.
            if (CronPresetComboBox.SelectedIndex >= 0 && CronPresetComboBox.SelectedIndex < CronHelper.Presets.Count)
            {
                var preset = CronHelper.Presets[CronPresetComboBox.SelectedIndex];
                _currentCronExpression = preset.Expression;
            }
        }

        /// <summary>
        /// Runs one clean on the typed folder without starting the schedule or writing the config;
        /// only MainWindow's folder path changes.
        /// </summary>
        private void CleanNow_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = FolderPathTextBox.Text;
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                MessageBox.Show("请先选择要清理的文件夹！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show("指定的文件夹不存在！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 设置路径并执行清理
            _mainWindow.CleanerFolderPath = folderPath;
            _mainWindow.ExecuteCleanNow();
            UpdateUI();
        }

        private void StartCleaner_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = FolderPathTextBox.Text;
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                MessageBox.Show("请先选择要清理的文件夹！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show("指定的文件夹不存在！", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 保存配置到 MainWindow
            _mainWindow.CleanerFolderPath = folderPath;
            // The combo index can be passed as a preset index because the two lists share the same
            // order.
            _mainWindow.CronExpression = _currentCronExpression;
            _mainWindow.CronPresetIndex = CronPresetComboBox.SelectedIndex;

            // 保存到配置文件（使用 ConfigManager）
            ConfigManager.SetCleanerFolderPath(folderPath);
            ConfigManager.SetCleanerCron(_currentCronExpression);

            // 启动定时器
            _mainWindow.StartCleanerFromDialog();
            UpdateUI();
        }

        private void StopCleaner_Click(object sender, RoutedEventArgs e)
        {
            // Stopping needs no validation and leaves the saved config as it is.
            _mainWindow.StopCleanerFromDialog();
            UpdateUI();
        }
    }
}
