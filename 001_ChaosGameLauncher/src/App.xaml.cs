/*
 * Starts the launcher only when its first argument is one of the two accepted mode names.
 * Otherwise it runs Starter.exe from the working directory and exits. Before anything else it
 * registers a crash handler and an assembly resolver that loads dependency DLLs from embedded
 * resources. If no other GameLauncher process exists, it creates and shows MainWindow, scaling and
 * centring it in the "yimingjingren" mode. If one does exist, that process's window is brought
 * forward and this one shuts down. Start-up failures and unhandled exceptions both overwrite
 * game_launcher_crash_info.other with the message and stack trace.
 */
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Management;
using System.Runtime.Serialization.Json;


namespace Chaos.GameLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds the first argument once it has passed the check in OnStartup; the default already
        /// equals one of the two accepted modes.
        /// </summary>
        public string m_running_mode = "yimingjingren";
        private MainWindow mainWindow;

        /// <summary>
        /// Win32 calls used only to raise and restore the window of an already running launcher.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool OpenIcon(IntPtr hWnd);

        protected override void OnStartup(StartupEventArgs e)
        {
            //设置未处理异常处理
            AppDomain.CurrentDomain.UnhandledException += onCrashed;

            //映射依赖项
            AppDomain.CurrentDomain.AssemblyResolve += onAssemblyResolve;

            //检查启动参数
            if (e.Args.Count() < 1 || (e.Args[0] != "yimingjingren" && e.Args[0] != "ngp"))
            {
                // No arguments, or an unrecognised first argument, ends here; the path is built
                // from Environment.CurrentDirectory, not from the executable's own folder.
                Process.Start(Environment.CurrentDirectory + "\\Starter.exe");
                Shutdown();
                return;
            }

            //防重复启动
            Process[] myprocess = Process.GetProcessesByName("GameLauncher");
            // GetProcessesByName includes this process, so a length of 1 means no other
            // GameLauncher is running.
            if (myprocess.Length <= 1)
            {
                try
                {
                    m_running_mode = e.Args[0];
                    this.mainWindow = new MainWindow();

                    //动态缩放
                    if (e.Args[0] == "yimingjingren")
                    {
                        // A work area under 500 units in either direction is treated as a start-up
                        // failure; the exception goes to the catch below, which writes the crash
                        // file and shuts down.
                        if (SystemParameters.WorkArea.Width < 500 ||
                            SystemParameters.WorkArea.Height < 500)
                        {
                            throw new Exception("woca");
                        }
                        mainWindow.Show();

                        // The scale starts at 1.0 and only shrinks, so that a 100-unit margin is
                        // kept; for example, a 1040-high work area and a 1000-high window give
                        // (1040-100)/1000 = 0.94, and the smaller of the height and width factors
                        // wins.
                        double scale = 1.0;
                        if (SystemParameters.WorkArea.Height - 100 < mainWindow.Height)
                        {
                            double hscale = (SystemParameters.WorkArea.Height - 100) / mainWindow.Height;
                            scale = Math.Min(scale, hscale);
                        }
                        if (SystemParameters.WorkArea.Width - 100 < mainWindow.Width)
                        {
                            double wscale = (SystemParameters.WorkArea.Width - 100) / mainWindow.Width;
                            scale = Math.Min(scale, wscale);
                        }
                        // The factor is stored on MainWindow, and Left and Top centre the scaled
                        // size; a 1920-wide work area and a 1000-wide window at 0.94 give Left =
                        // 960 - 470 = 490.
                        mainWindow.m_scale_x = scale;
                        mainWindow.m_scale_y = scale;
                        mainWindow.Left = SystemParameters.WorkArea.Width / 2 - mainWindow.Width * scale / 2;
                        mainWindow.Top = SystemParameters.WorkArea.Height / 2 - mainWindow.Height * scale / 2;
                    }
                    else
                    {
                        // The other accepted mode shows the window at its own size and position.
                        mainWindow.Show();
                    }
                }
                catch (Exception exception)
                {
                    // Both parts default to empty strings, so the report can be written even when
                    // either one is null.
                    string error_message = "";
                    string stack_trace = "";
                    if (exception.Message != null)
                    {
                        error_message = exception.Message;
                    }
                    if (exception.StackTrace != null)
                    {
                        stack_trace = exception.StackTrace;
                    }

                    // OpenOrCreate followed by SetLength(0) replaces any earlier report instead of
                    // appending to it.
                    using (FileStream fs = new FileStream("game_launcher_crash_info.other", FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
                        fs.SetLength(0);
                        sw.WriteLine(error_message + "\r\n\r\n");
                        sw.WriteLine(stack_trace + "\r\n\r\n");
                        sw.Flush();
                        fs.Close();
                    }

                    MessageService.showErrorMessage("launcher_crash_info", "can_not_start_launcher", "");
                    Shutdown();
                }
            }
            else
            {
                // Only the "yimingjingren" mode activates the existing window; in the other mode
                // the second instance simply exits.
                if (e.Args[0] == "yimingjingren")
                {
                    foreach (Process target_process in myprocess)
                    {
                        // The list includes the current process, so its own id is skipped; after a
                        // window is brought forward, OpenIcon restores it if it is minimised.
                        if (target_process.Id != Process.GetCurrentProcess().Id)
                        {
                            SetForegroundWindow(target_process.MainWindowHandle);
                            if (IsIconic(target_process.MainWindowHandle))
                            {
                                OpenIcon(target_process.MainWindowHandle);
                            }
                        }
                    }
                }
                Shutdown();
            }
        }

        /// <summary>
        /// Looks for an embedded resource named "Chaos.GameLauncher.&lt;simple name&gt;.dll"; the
        /// requested version and culture are not used. Returns null when there is no such resource,
        /// as for satellite resource assemblies, so the runtime goes on with its own lookup.
        /// </summary>
        Assembly onAssemblyResolve(object sender, ResolveEventArgs args)
        {
            using (Stream myStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Chaos.GameLauncher." + new AssemblyName(args.Name).Name + ".dll"))
            {
                // Starts empty so the array exists when no resource matches; the null check on the
                // stream decides what is returned.
                byte[] assemblyData = new Byte[0];
                if (myStream != null)
                {
                    // The buffer is sized to the resource and filled by one Read call before the
                    // bytes are loaded as an assembly.
                    assemblyData = new Byte[myStream.Length];
                    myStream.Read(assemblyData, 0, assemblyData.Length);
                    myStream.Close();
                }
                return myStream == null ? null : Assembly.Load(assemblyData);
            }
        }

        /// <summary>
        /// Writes the same report as the start-up catch, for exceptions that escape any thread of
        /// the AppDomain, but shows no message and does not call Shutdown.
        /// </summary>
        private void onCrashed(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exception = e.ExceptionObject as Exception;
            string error_message = "";
            string stack_trace = "";
            if (exception.Message != null)
            {
                error_message = exception.Message;
            }
            if (exception.StackTrace != null)
            {
                stack_trace = exception.StackTrace;
            }

            using (FileStream fs = new FileStream("game_launcher_crash_info.other", FileMode.OpenOrCreate, FileAccess.Write))
            {
                StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);
                fs.SetLength(0);
                sw.WriteLine(error_message + "\r\n\r\n");
                sw.WriteLine(stack_trace + "\r\n\r\n");
                sw.Flush();
                fs.Close();
            }
        }
    }
}
