// Stand-in for the xdelta3.exe that the launcher embeds: the Windows tool is not served here, so
// this hands its arguments on to the xdelta3 command (Debian package xdelta3), with the launcher's
// backslash paths turned into this machine's, passes its output and error text through and exits
// with its exit code.
using System;
using System.Diagnostics;
using System.Linq;

namespace XDelta3StandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string arguments = string.Join(" ", args.Select(arg => "\"" + arg.Replace('\\', '/') + "\""));
            ProcessStartInfo start_info = new ProcessStartInfo("xdelta3", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(start_info))
            {
                process.OutputDataReceived += (sender, e) => { if (e.Data != null) Console.Out.WriteLine(e.Data); };
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Console.Error.WriteLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
