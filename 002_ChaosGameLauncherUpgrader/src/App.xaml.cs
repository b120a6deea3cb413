/*
 * Runs at startup to decide whether this process should update and launch GameLauncher.exe, defer
 * to a copy that is already running, or hand off to Starter.exe. The first command-line argument
 * selects the path: without "yimingjingren" or "ngp", Starter.exe is started and this process
 * exits. Otherwise, any other running GameLauncherUpgrader or GameLauncher ends this run; only in
 * "yimingjingren" mode is that process's window brought forward. When no launcher remains, a
 * MainWindow is created, and its constructor starts the update. Unhandled exceptions are written
 * to a crash file in the working directory.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.Diagnostics;
using System.IO;

namespace Chaos.GameLauncherUpgrader
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The three user32 imports are used as a pair of steps on another process's main window
        /// handle: make it the foreground window, then restore it if it is minimized.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern int SetForegroundWindow(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern Boolean IsIconic(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "OpenIcon")]
        private static extern Boolean OpenIcon(IntPtr hWnd);

        /// <summary>
        /// Holds the window created in OnStartup; in "ngp" mode it is created but never shown.
        /// </summary>
        private MainWindow mainWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Registered before any other startup work so that failures in the checks below also
            // reach the crash file.
            AppDomain.CurrentDomain.UnhandledException +=new UnhandledExceptionEventHandler(onCrashed);

            // The path is built from Environment.CurrentDirectory, so Starter.exe is looked up in
            // the working directory, not beside this executable.
            if (e.Args.Count() < 1 || (e.Args[0] != "yimingjingren" && e.Args[0] != "ngp"))
            {
                Process.Start(Environment.CurrentDirectory + "\\Starter.exe");
                this.Shutdown();
                return;
            }

            // The list includes this process, so a length above one means at least one other
            // instance with the same name is running.
            Process[] my_process = Process.GetProcessesByName("GameLauncherUpgrader");
            if (my_process.Length > 1)
            {
                // Only "yimingjingren" brings the other instance forward; in "ngp" mode this copy
                // exits silently.
                if (e.Args[0] == "yimingjingren")
                {
                    foreach (Process p in my_process)
                    {
                        if(p.Id != Process.GetCurrentProcess().Id)
                        {
                            SetForegroundWindow(p.MainWindowHandle);
                            if (IsIconic(p.MainWindowHandle))
                            {
                                OpenIcon(p.MainWindowHandle);
                            }
                        }
                    }
                }
                Shutdown();
                return;
            }



            // Launcher processes with no main window handle are killed, and the list is queried
            // again so the count below includes only those that are still alive.
            Process[] game_launcher_processes = Process.GetProcessesByName("GameLauncher");
            foreach(Process p in game_launcher_processes)
            {
                if(p.MainWindowHandle == IntPtr.Zero)
                {
                    p.Kill();
                }
            }
            game_launcher_processes = Process.GetProcessesByName("GameLauncher");
            if (game_launcher_processes.Length == 0)
            {
                // The running mode is passed to the window, which forwards it to GameLauncher.exe
                // after the update.
                mainWindow = new MainWindow(e.Args[0]);
                if (e.Args[0] == "yimingjingren")
                {
                    mainWindow.Show();
                }
            }
            else
            {
                // A launcher with a window is already running, so only the first one found is
                // raised, and only in "yimingjingren" mode.
                if (e.Args[0] == "yimingjingren")
                {
                    SetForegroundWindow(game_launcher_processes[0].MainWindowHandle);
                    if (IsIconic(game_launcher_processes[0].MainWindowHandle))
                    {
                        OpenIcon(game_launcher_processes[0].MainWindowHandle);
                    }
                }
                Shutdown();
                return;
            }
        }

        private void onCrashed(object sender, UnhandledExceptionEventArgs e)
        {
            // The message and stack trace each fall back to empty text when they are null.
            Exception exception = e.ExceptionObject as Exception;
            string exception_message = "";
            string exception_stack_trace = "";
            if(exception.Message != null)
            {
                exception_message = exception.Message;
            }
            if (exception.StackTrace != null)
            {
                exception_stack_trace = exception.StackTrace;
            }
            using (FileStream fs = new FileStream("game_launcher_upgrader_crash_info.other", FileMode.OpenOrCreate, FileAccess.Write))
            {
                StreamWriter sw = new StreamWriter(fs);
                // OpenOrCreate keeps old content, so the length is reset to zero and the file
                // holds only the latest crash.
                fs.SetLength(0);
                sw.WriteLine(exception_message + "\r\n\r\n");
                sw.WriteLine(exception_stack_trace + "\r\n\r\n");
                sw.Flush();
                fs.Close();
            }
        }
    }
}
