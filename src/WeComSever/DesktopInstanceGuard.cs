/*
 * Keeps one desktop instance per session with a named mutex, and can bring an already running
 * instance's window to the front. Callers build the guard with Name, check IsOwner, and may call
 * ActivateExisting when it is false.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WeComConsoleServer.Core;

namespace WeComSever
{
    internal sealed class DesktopInstanceGuard : IDisposable
    {
        private readonly Mutex mutex;
        private bool ownsMutex;

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr window, int command);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        public DesktopInstanceGuard(string name)
        {
            mutex = new Mutex(false, name);
            // A zero timeout takes ownership without blocking; AbandonedMutexException means the
            // previous owner exited without releasing, and ownership passes here.
            try { ownsMutex = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { ownsMutex = true; }
        }

        public bool IsOwner { get { return ownsMutex; } }

        public static string Name
        {
            // The Local prefix scopes the mutex to the logon session; upper-casing Root makes
            // paths that differ only in case give the same name.
            get { return "Local\\WeComManager.Desktop." + NativeBridge.Hash(Encoding.UTF8.GetBytes(NativeBridge.Root.ToUpperInvariant())); }
        }

        public static bool ActivateExisting()
        {
            using (var current = Process.GetCurrentProcess())
            {
                foreach (var process in Process.GetProcessesByName("AI客服").Concat(Process.GetProcessesByName("WeComSever")))
                {
                    using (process)
                    {
                        try
                        {
                            // Property reads throw InvalidOperationException once a process has
                            // exited, and the catch turns that into a skip.
                            if (process.Id == current.Id || process.SessionId != current.SessionId || process.MainWindowTitle != "企微管家")
                                continue;
                            var handle = process.MainWindowHandle;
                            if (handle == IntPtr.Zero) continue;
                            ShowWindowAsync(handle, 9);
                            SetForegroundWindow(handle);
                            return true;
                        }
                        catch (InvalidOperationException) { }
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            // ReleaseMutex must run on the thread that acquired the mutex; a non-owner only closes
            // its handle.
            if (ownsMutex) { mutex.ReleaseMutex(); ownsMutex = false; }
            mutex.Dispose();
        }
    }
}
