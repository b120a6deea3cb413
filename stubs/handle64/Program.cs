// Stand-in for the handle64.exe that the launcher embeds: the outside handle-listing tool is not
// served here. Called as `handle64.exe "<folder>" /accepteula`, it prints a line
// `name pid: 1234 path` for each file under that folder that a process holds open, read from
// /proc/<pid>/fd.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Handle64StandIn
{
    static class Program
    {
        [DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                return 1;
            }
            string folder = Path.GetFullPath(args[0].Replace('\\', '/')).TrimEnd('/');
            foreach (string process_folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(process_folder), out pid))
                {
                    continue;
                }
                try
                {
                    string name = File.ReadAllText(process_folder + "/comm").Trim();
                    foreach (string fd in Directory.GetFiles(process_folder + "/fd"))
                    {
                        string target = readLink(fd);
                        if (target != null && (target == folder || target.StartsWith(folder + "/")))
                        {
                            Console.WriteLine(name + " pid: " + pid + " " + target);
                        }
                    }
                }
                catch (Exception)
                {
                    // The process ended or its descriptors are not readable.
                }
            }
            return 0;
        }

        static string readLink(string path)
        {
            byte[] buffer = new byte[4096];
            int length = readlink(path, buffer, buffer.Length);
            return length < 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
        }
    }
}
