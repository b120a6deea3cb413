/*
 * Static helpers for the launcher: Win32 idle-timer resets, timestamps, HTTP requests routed
 * through the proxy settings held by the DownloadService singleton, opening web pages, WMI
 * hardware queries, telemetry, icon-cache refresh, MD5 hashing and extraction of embedded
 * resources. Telemetry gathers values through the get* helpers, serializes DataContract types with
 * DataContractJsonSerializer and posts them through HttpPostWithJsonContent, while the
 * UpdateService singleton supplies CDN flags, byte counters, the update start time and the API
 * URL. Many helpers catch every exception and, where they return anything, fall back to a value
 * such as "Unknown" or an empty string; HttpPostWithJsonContent and sendStageInfo do not catch,
 * and their callers in this file wrap them in try blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Chaos.GameLauncher
{
    class UtilityService
    {
        /// <summary>
        /// Values are the Win32 ES_SYSTEM_REQUIRED, ES_DISPLAY_REQUIRED and ES_CONTINUOUS flags
        /// that SetThreadExecutionState expects.
        /// </summary>
        [Flags]
        enum ExecutionFlag : uint
        {
            System = 0x00000001,
            Display = 0x00000002,
            Continuous = 0x80000000,
        }
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(ExecutionFlag flags);

        /// <summary>
        /// Without the Continuous flag the call only resets the idle timers once, so it must be
        /// repeated periodically to keep the system, and optionally the display, from sleeping.
        /// </summary>
        public static void resetSleepTimer(bool include_display = false)
        {
            if (include_display)
            {
                SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display);
            }
            else
            {
                SetThreadExecutionState(ExecutionFlag.System);
            }
        }

        /// <summary>
        /// Local time in the form YYYY_MM_DD_hh_mm_ss, with a four-digit year, every other field
        /// zero-padded to two digits and a 24-hour clock (dt.Hour is 0–23); it contains no colons
        /// or slashes.
        /// </summary>
        public static string getTimeStamp()
        {
            DateTime dt = DateTime.Now;
            return string.Format("{0:D4}", dt.Year) + "_" + string.Format("{0:D2}", dt.Month) + "_" +
                string.Format("{0:D2}", dt.Day) + "_" + string.Format("{0:D2}", dt.Hour) + "_" +
                string.Format("{0:D2}", dt.Minute) + "_" + string.Format("{0:D2}", dt.Second);
        }

        /// <summary>
        /// Synchronous GET with 10 s connect and read timeouts, returning the body decoded as
        /// UTF-8. Any failure, including an error status (GetResponse throws a WebException),
        /// returns an empty string, which callers cannot tell apart from an empty body.
        /// </summary>
        public static string HttpGet(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // A non-blank proxy address on DownloadService routes the request through that
                // proxy with the stored account, password and domain.
                if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                {
                    request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                    request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account
                        , DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                }
                else
                {
                    // A null proxy makes a direct connection, bypassing the system default proxy.
                    request.Proxy = null;
                }
                request.Timeout = 10 * 1000;
                request.ReadWriteTimeout = 10 * 1000;
                request.Method = "GET";
                request.ContentType = "text/html;charset=UTF-8";
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream s = response.GetResponseStream();
                StreamReader sr = new StreamReader(s, Encoding.GetEncoding("utf-8"));
                string ret = sr.ReadToEnd();
                sr.Close();
                s.Close();
                response.Close();
                request.Abort();
                return ret;
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Sends a form-urlencoded POST with a UTF-8 body, applying time_out in milliseconds to
        /// both connect and read. No response is read or returned, and every exception is
        /// swallowed.
        /// </summary>
        public static void HttpPost(string url, string content, int time_out)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                {
                    request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                    request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account
                        , DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                }
                else
                {
                    request.Proxy = null;
                }
                request.Timeout = time_out;
                request.ReadWriteTimeout = time_out;
                request.Method = "POST";
                byte[] content_bytes = Encoding.GetEncoding("UTF-8").GetBytes(content);
                // ContentLength must be the encoded byte count, not the character count; "é", for
                // example, is one character but two UTF-8 bytes.
                request.ContentLength = content_bytes.Length;
                request.ContentType = "application/x-www-form-urlencoded";
                Stream newStream = request.GetRequestStream();
                newStream.Write(content_bytes, 0, content_bytes.Length);
                newStream.Flush();
                newStream.Close();
                request.Abort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Posts JSON read from mem_stream, taking ownership of it and closing it. Nothing here
        /// catches, so network or HTTP errors propagate to the caller; the status description and
        /// response body are only written to the console.
        /// </summary>
        public static void HttpPostWithJsonContent(string url, MemoryStream mem_stream, int time_out)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Timeout = time_out;
            request.ReadWriteTimeout = time_out;

            if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
            {
                request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account
                    , DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
            }
            else
            {
                request.Proxy = null;
            }

            using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
            {
                // ToArray copies the whole buffer whatever the current Position, so the stream
                // need not be rewound after the serializer writes to it.
                byte[] bs = mem_stream.ToArray();
                mem_stream.Close();

                // The bytes are decoded as UTF-8, then re-encoded by the StreamWriter, whose
                // default encoding is UTF-8.
                writer.Write(Encoding.UTF8.GetString(bs, 0, bs.Length));
            }

            // The using block above disposes the writer and closes the request stream, which has
            // to happen before GetResponse sends the request.
            System.Net.WebResponse tmp_response = request.GetResponse();
            Console.WriteLine(((HttpWebResponse)tmp_response).StatusDescription);

            using (Stream stream = tmp_response.GetResponseStream())
            {
                Console.WriteLine(new StreamReader(stream).ReadToEnd());
            }
            tmp_response.Close();
        }

        public static void openWebsite(string target_website)
        {
            if (string.IsNullOrWhiteSpace(target_website))
                return;

            try
            {
                if (target_website.StartsWith("http://") || target_website.StartsWith("https://"))
                {
                    System.Diagnostics.Process.Start(target_website);
                }
                else
                {
                    System.Diagnostics.Process.Start("http://" + target_website);
                }
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start("iexplore", target_website);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Relative path, so it resolves against the process's current working directory.
        /// </summary>
        static string k_hardware_info_file_path = "hardware.di";

        /// <summary>
        /// Runs on a background thread, which does not keep the process alive. At most once every
        /// 30 days, judged by the dump file's last write time, it writes a text summary of the
        /// hardware and then posts the same values as JSON; every exception is swallowed.
        /// </summary>
        public static void dumpHardwareInfo()
        {
            new Thread(() =>
            {
                try
                {

                    FileInfo file_info = new FileInfo(k_hardware_info_file_path);
                    if (file_info.Exists)
                    {
                        // A file written 10 days ago ends the thread here with no post; one
                        // written 31 days ago is rewritten and posted again.
                        if ((DateTime.Now - file_info.LastWriteTime).TotalDays < 30)
                        {
                            return;
                        }
                    }
                    // Each value is queried once, so the file and the JSON carry the same results,
                    // apart from the MAC, which is read separately for each.
                    string cpu = getCPUInfo();
                    string gpu = getGPUInfo();
                    string memory = getMemoryInfo();
                    string disk = getDiskInfo();
                    string os_ver = getOSInfo();
                    // Is64BitOperatingSystem reports the OS bitness, not the bitness of this
                    // process.
                    string plat_form = System.Environment.Is64BitOperatingSystem ? "x64" : "x86";

                    // OpenOrCreate followed by SetLength(0) empties the file, so a shorter new dump
                    // leaves no bytes of the old one.
                    using (FileStream fs = new FileStream(k_hardware_info_file_path, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        StreamWriter writer = new StreamWriter(fs);
                        fs.SetLength(0);
                        writer.WriteLine("MAC:{0}", getMac());
                        writer.WriteLine("CPU:{0}", cpu);
                        writer.WriteLine("Memory:{0}", memory);
                        writer.WriteLine("OS:{0}", os_ver);
                        writer.WriteLine("platform:{0}", plat_form);
                        writer.WriteLine("GPU:{0}", gpu);
                        writer.WriteLine("DISK:{0}", disk);

                        // The writer is never disposed, so this Flush is what moves its buffered
                        // lines into the file before the stream closes.
                        writer.Flush();
                        fs.Close();
                    }

                    DeviceInfo dev_info = new DeviceInfo();
                    dev_info.mac_address = getMac();
                    dev_info.cpu = cpu;
                    dev_info.gpu = gpu;
                    dev_info.memory = memory;
                    dev_info.disk = disk;
                    dev_info.platform = plat_form;
                    dev_info.os = os_ver;

                    // HttpPostWithJsonContent closes this stream.
                    MemoryStream mem = new MemoryStream();
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(DeviceInfo));
                    serializer.WriteObject(mem, dev_info);
                    // The file is written before this post, so a failed post is not retried until
                    // the file is 30 days old.
                    UtilityService.HttpPostWithJsonContent("https://device-stats.example/v0/device", mem, 3000);
                }
                catch (Exception)
                {
                }
            })
            { Name = "DumpHardwareInfo", IsBackground = true }.Start();
        }


        /// <summary>
        /// Returns the Name of the first Win32_Processor instance only; with no instances or on a
        /// query error it returns "Unknown".
        /// </summary>
        public static string getCPUInfo()
        {
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");

                foreach (ManagementObject mo in mos.Get())
                {
                    return mo["Name"].ToString();
                }
            }
            catch
            {

            }
            return "Unknown";
        }

        /// <summary>
        /// Adds up the Capacity in bytes of every memory module and integer-divides by 1024³,
        /// truncating: two 4294967296-byte modules give 8589934592 bytes, which is "8GB", and a
        /// total of 7.5 GiB shows as "7GB".
        /// </summary>
        public static string getMemoryInfo()
        {
            try
            {
                long capacity = 0;
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");

                foreach (ManagementObject mo in mos.Get())
                {
                    capacity += long.Parse(mo["Capacity"].ToString());
                }

                long tmp = (capacity / 1024) / 1024 / 1024;

                return tmp.ToString() + "GB";
            }
            catch
            {
            }
            return "Unknown";
        }

        /// <summary>
        /// Returns the same byte sum unrounded. No modules gives 0, while a query or parse error
        /// gives the fixed fallback below instead.
        /// </summary>
        public static long getMemoryCapacity()
        {
            try
            {
                long capacity = 0;
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory");

                foreach (ManagementObject mo in mos.Get())
                {
                    capacity += long.Parse(mo["Capacity"].ToString());
                }

                return capacity;
            }
            catch
            {
            }
            return 5368709120;
        }

        /// <summary>
        /// Maps Environment.OSVersion major and minor numbers to a name; any 10.x maps to "Windows
        /// 10", and pairs not listed, such as 6.4 or 5.3, fall through to "Unknown".
        /// </summary>
        public static string getOSInfo()
        {
            try
            {
                if (System.Environment.OSVersion.Version.Major == 10)
                {
                    return "Windows 10";
                }
                else if (System.Environment.OSVersion.Version.Major == 6)
                {
                    if (System.Environment.OSVersion.Version.Minor == 3)
                    {
                        return "Windows 8.1";
                    }
                    else if (System.Environment.OSVersion.Version.Minor == 2)
                    {
                        return "Windows 8";
                    }
                    else if (System.Environment.OSVersion.Version.Minor == 1)
                    {
                        return "Windows 7";
                    }
                    else if (System.Environment.OSVersion.Version.Minor == 0)
                    {
                        return "Windows Vista";
                    }
                }
                else if (System.Environment.OSVersion.Version.Major == 5)
                {
                    if (System.Environment.OSVersion.Version.Minor == 2)
                    {
                        return "Windows Server 2003";
                    }
                    else if(System.Environment.OSVersion.Version.Minor == 1)
                    {
                        return "Windows XP";
                    }
                    else if (System.Environment.OSVersion.Version.Minor == 0)
                    {
                        return "Windows 2000";
                    }
                }
            }catch
            {

            }
            return "Unknown";
        }

        /// <summary>
        /// Joins the Caption of every video controller with commas; two adapters A and B give
        /// "A,B".
        /// </summary>
        public static string getGPUInfo()
        {
            try
            {
                string ret = "";
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");

                foreach (ManagementObject mo in mos.Get())
                {
                    ret += mo["Caption"].ToString()+",";
                }
                // Strips the trailing comma; with no controllers ret is empty, Remove(-1, 1)
                // throws, and the catch returns "Unknown".
                ret = ret.Remove(ret.Length - 1, 1);
                return ret;
            }
            catch
            {

            }
            return "Unknown";
        }

        /// <summary>
        /// Same comma-joining as getGPUInfo, using each disk drive's Model; no drives likewise
        /// leads to "Unknown".
        /// </summary>
        public static string getDiskInfo()
        {

            try
            {
                string ret = "";
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");

                foreach (ManagementObject mo in mos.Get())
                {
                    ret += mo["Model"].ToString() + ",";
                }
                ret = ret.Remove(ret.Length - 1, 1);
                return ret;
            }
            catch
            {

            }
            return "Unknown";
        }

        /// <summary>
        /// Takes the physical address of the first interface whose status is Up, as
        /// PhysicalAddress.ToString renders it (hex digits, no separators); it is null when no
        /// interface is up. Nothing here catches.
        /// </summary>
        public static string getMac()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault();
        }

        public static string m_current_app_language = "";

        /// <summary>
        /// DataContractJsonSerializer emits one JSON property per DataMember, named after the
        /// field; the attribute lets the serializer include these fields even though they are
        /// internal.
        /// </summary>
        [DataContract]
        internal class DeviceInfo
        {
            [DataMember]
            internal string mac_address;
            [DataMember]
            internal string cpu;
            [DataMember]
            internal string gpu;
            [DataMember]
            internal string memory;
            [DataMember]
            internal string disk;
            [DataMember]
            internal string platform;
            [DataMember]
            internal string os;
        }

        /// <summary>
        /// Returns one of two fixed labels: the first when any of the three CDN flags on
        /// UpdateService is set, the second otherwise. sendCheckPoint applies the same test to pick
        /// its host.
        /// </summary>
        public static string getPublisher()
        {
            if (UpdateService.getSingleton().k_use_hwcdn || UpdateService.getSingleton().k_use_awscdn
                    || UpdateService.getSingleton().k_use_cloudflarecdn)
            {
                return "booming";
            }
            else
            {
                return "zenvalor";
            }
        }

        /// <summary>
        /// Average download rate, bytes divided by seconds since the update started, divided by
        /// 1024: 10485760 bytes over 20 s give 512. It returns -1 for stages other than the three
        /// listed, and when the elapsed time is under a millisecond either way, which avoids
        /// dividing by about zero.
        /// </summary>
        static double getAverageDownloadSpeed(ProgramExecStage stage)
        {
            if (stage == ProgramExecStage.StartUpdateHotPatch
                || stage == ProgramExecStage.UpdateFinished
                || stage == ProgramExecStage.Close)
            {
                long downloaded_size = UpdateService.getSingleton().m_downloaded_size_sum;
                var period = (DateTime.Now - UpdateService.getSingleton().m_update_start_time).TotalSeconds;
                if (System.Math.Abs(period) < 0.001)
                {
                    return -1;
                }
                else
                {
                    return downloaded_size / period / 1024;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Same formula and -1 rules as getAverageDownloadSpeed, applied to m_check_size_sum.
        /// </summary>
        static double getAverageCheckSpeed(ProgramExecStage stage)
        {
            if (stage == ProgramExecStage.StartUpdateHotPatch
                || stage == ProgramExecStage.UpdateFinished
                || stage == ProgramExecStage.Close)
            {
                long downloaded_size = UpdateService.getSingleton().m_check_size_sum;
                var period = (DateTime.Now - UpdateService.getSingleton().m_update_start_time).TotalSeconds;
                if (System.Math.Abs(period) < 0.001)
                {
                    return -1;
                }
                else
                {
                    return downloaded_size / period / 1024;
                }
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds one stage record with a fresh GUID, the MAC, the stage name, both speeds and the
        /// publisher label, then posts it as JSON with a 3000 ms timeout. Serialization or post
        /// errors are not caught here and reach the caller.
        /// </summary>
        static void sendStageInfo(ProgramExecStage stage)
        {
            LauncherStageInfo stage_info = new LauncherStageInfo();
            stage_info.uuid = Guid.NewGuid().ToString();
            stage_info.mac_address = getMac();
            stage_info.stage = stage.ToString();
            stage_info.download_speed = getAverageDownloadSpeed(stage);
            stage_info.process_speed = getAverageCheckSpeed(stage);
            stage_info.publisher = getPublisher();

            MemoryStream mem = new MemoryStream();
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LauncherStageInfo));
            serializer.WriteObject(mem, stage_info);

            UtilityService.HttpPostWithJsonContent(UpdateService.getSingleton().k_launcher_info_api_url, mem, 3000);
        }

        /// <summary>
        /// Sends telemetry on a background thread and returns at once: first a form POST of the
        /// step code to the stats endpoint on port 8005, then the JSON stage record. All errors are
        /// swallowed, and the thread may be cut off if the process exits.
        /// </summary>
        public static void sendCheckPoint(int code, ProgramExecStage stage, int time_out = 10000)
        {
            new Thread(() =>
            {
                try
                {
                    // Starts from one fixed host and switches to the other when any CDN flag is
                    // set.
                    string host_name = "203.0.113.10";
                    if (UpdateService.getSingleton().k_use_hwcdn || UpdateService.getSingleton().k_use_awscdn
                        || UpdateService.getSingleton().k_use_cloudflarecdn)
                    {
                        host_name = "203.0.113.20";
                    }

                    HttpPost("http://"
                        + host_name + ":8005/Stats/WriteClientStepInfo",
                        "mac=" + getMac() + "&id=" + DownloadService.getSingleton().m_download_channel + Process.GetCurrentProcess().Id.ToString() + "v4&stepNumber=" + code.ToString(),
                        time_out);

                    // HttpPost swallows its own errors, so the stage record is still sent when the
                    // step post fails.
                    sendStageInfo(stage);
                }
                catch (Exception)
                {
                }
            })
            { Name = "SendCheckPointThread", IsBackground = true }.Start();
        }

        /// <summary>
        /// Same as sendCheckPoint but on the caller's thread, blocking for up to time_out on the
        /// form post plus 3000 ms on the JSON post; its id has no channel prefix and ends in "v3".
        /// </summary>
        public static void sendCheckPointSync(int code, ProgramExecStage stage, int time_out = 10000)
        {
            try
            {
                string host_name = "203.0.113.10";

                if (UpdateService.getSingleton().k_use_hwcdn || UpdateService.getSingleton().k_use_awscdn
                    || UpdateService.getSingleton().k_use_cloudflarecdn)
                {
                    host_name = "203.0.113.20";
                }

                HttpPost("http://"
                    + host_name + ":8005/Stats/WriteClientStepInfo",
                    "mac=" + getMac() + "&id=" + Process.GetCurrentProcess().Id.ToString() + "v3&stepNumber=" + code.ToString(),
                    time_out);

                sendStageInfo(stage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes IconCache.db from local application data, then runs ie4uinit with
        /// -ClearIconCache and then -show, waiting for each to exit. When asked, it also kills the
        /// Windows Explorer process and starts a new one; every error is swallowed.
        /// </summary>
        public static void clearIconCache(bool restart_explorer)
        {
            try
            {
                string icon_cache_db = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\IconCache.db";
                if (File.Exists(icon_cache_db))
                {
                    File.Delete(icon_cache_db);
                }
                Process proc1 = new Process();
                proc1.StartInfo.CreateNoWindow = true;
                proc1.StartInfo.FileName = "ie4uinit.exe";
                proc1.StartInfo.Arguments = "-ClearIconCache";
                proc1.Start();
                proc1.WaitForExit();
                Process proc2 = new Process();
                proc2.StartInfo.CreateNoWindow = true;
                proc2.StartInfo.FileName = "ie4uinit.exe";
                proc2.StartInfo.Arguments = "-show";
                proc2.Start();
                proc2.WaitForExit();

                if (restart_explorer)
                {
                    // Reading MainModule throws for processes that cannot be opened, so each
                    // lookup has its own catch and the loop moves on.
                    Process[] processes = Process.GetProcesses();

                    foreach (Process p in processes)
                    {
                        try
                        {
                            // Lower-casing plus the ":\windows\explorer.exe" suffix matches
                            // Explorer on any drive letter, whatever the case of the path; only
                            // the first match is killed.
                            if (p.MainModule.FileName.ToLower().EndsWith(":\\windows\\explorer.exe"))
                            {
                                p.Kill();
                                break;
                            }
                        }
                        catch
                        {

                        }
                    }

                    // Explorer is started even when no running Explorer process was found.
                    Process.Start("explorer.exe");
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the file's MD5 as 32 lowercase hex digits. On any failure it returns a random
        /// number's text, which is never a 32-digit hex string, so it never matches a stored hash.
        /// </summary>
        public static string forceGetMD5HashFromFile(string file_path)
        {
            try
            {
                byte[] achash;
                using (FileStream file = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
                    achash = md5Provider.ComputeHash(file);
                    file.Close();
                }
                System.Text.StringBuilder hashstr = new System.Text.StringBuilder();
                for (int i = 0; i < achash.Length; ++i)
                {
                    hashstr.Append(achash[i].ToString("x2"));
                }

                return hashstr.ToString();
            }
            catch (Exception)
            {
                return new Random().NextDouble().ToString();
            }
        }

        /// <summary>
        /// Writes the embedded resource "Chaos.GameLauncher." + file_name to the current directory
        /// when the file is missing or its MD5 differs from md5, compared without regard to case;
        /// otherwise it leaves the file alone. Nothing here catches.
        /// </summary>
        public static void generateEmbeddedResource(string file_name, string md5)
        {
            if (!File.Exists(".\\" + file_name) ||
                !forceGetMD5HashFromFile(".\\" + file_name).Equals(md5, StringComparison.CurrentCultureIgnoreCase))
            {
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "Chaos.GameLauncher." + file_name))
                {
                    // The whole resource is read into one buffer sized by the stream's Length.
                    byte[] buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                    // File.Create truncates an existing file, so a stale copy is fully replaced.
                    using (FileStream fsDst = System.IO.File.Create(".\\" + file_name))
                    {
                        fsDst.Write(buffer, 0, buffer.Length); fsDst.Close();
                    }

                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Compares each video controller's driver date with a fixed cutoff date. If any driver is
        /// newer than the cutoff the result is OK; if every driver is at or before it, or there are
        /// no controllers, the result is Update; a query or parse error also gives OK.
        /// </summary>
        public static VideoDriverState getVideoDriverState()
        {
            try
            {
                bool is_latest = true;
                ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");

                foreach (ManagementObject mo in mos.Get())
                {
                    string drive_date = mo["DriverDate"].ToString();
                    // WMI's DriverDate text begins with yyyymmdd; the first eight characters are
                    // reshaped to yyyy/mm/dd so DateTime.Parse, which uses the current culture,
                    // can read them.
                    drive_date = drive_date.Substring(0, 4) + "/" + drive_date.Substring(4, 2) + "/" + drive_date.Substring(6, 2);

                    if (DateTime.Parse(drive_date) > DateTime.Parse("2017/6/1"))
                    {
                        is_latest = false;
                        break;
                    }
                }

                if (is_latest)
                {
                    return VideoDriverState.Update;
                }
                else
                {
                    return VideoDriverState.OK;
                }
            }
            catch
            {
                return VideoDriverState.OK;
            }
        }
    }
}
