/*
 * Chooses a mode by the shape of the arguments: exactly two arguments with a known flag run
 * UpdateInstaller on the second argument and return its exit code; anything else starts the WPF
 * desktop app.
 */
using System;
using System.Windows;
using Robot.Config;
using WeComSever.Updates;

namespace WeComSever
{
    internal static class Program
    {
        /// <summary>
        /// 更新程序模式不创建窗口；Main 本身不涉及 WPF 类型，因此在 Mono 下也能启动
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--apply-update") return UpdateInstaller.Run(args[1]);
            if (args.Length == 2 && args[0] == "--recover-update") return UpdateInstaller.Run(args[1], true);
            return RunDesktop(args);
        }

        private static int RunDesktop(string[] args)
        {
            // 上次更新中断时由恢复程序接手，本进程退出
            if (DesktopUpdates.RecoverInterruptedUpdate(args)) return 0;
            // Only the process that owns the guard goes on; a later one brings the existing
            // instance forward and exits with 0.
            using (var guard = new DesktopInstanceGuard(DesktopInstanceGuard.Name))
            {
                if (!guard.IsOwner)
                {
                    DesktopInstanceGuard.ActivateExisting();
                    return 0;
                }
                var app = new Application();
                // The window is built before StartWebServer, so its constructor has already
                // attached the server callbacks and the log handler.
                var window = new MainWindow();
                DesktopUpdates.Start();
                WebApiFactory.Server.StartWebServer();
                try
                {
                    return app.Run(window);
                }
                finally
                {
                    DesktopUpdates.Stop();
                    WebApiFactory.Server.StopWebServer();
                }
            }
        }
    }
}
