/*
 * Collects launcher log lines in memory and appends them to a local log file every ten seconds
 * once startDump runs, writes the latest exception chain to a separate error file, and posts
 * analytics events as JSON over HTTP. One shared instance, reached through getSingleton, holds the
 * download counters that other code fills in and that the send methods read and then reset. Each
 * send method picks its collector endpoint from UpdateService's version suffix, and it catches a
 * failed request and prints the failure to the console.
 */
using System;
using System.IO;
using System.Net;
using System.Timers;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace Chaos.GameLauncher
{
    public class LogService
    {
        /// <summary>
        /// Sent as download_sdk in the full update and by-part events; it stays "none" unless other
        /// code assigns it, and this class never resets it.
        /// </summary>
        public string m_download_sdk_type = "none";

        /// <summary>
        /// Sent in the update events; unlike the two version strings, the update type is not
        /// cleared after a full update report.
        /// </summary>
        public string m_update_type = "";

        public string m_current_version = "";

        public string m_target_version = "";

        public DateTime m_download_start_time = DateTime.MinValue;

        public DateTime m_download_end_time = DateTime.MinValue;

        /// <summary>
        /// Running size sent with two decimals in the pause, full update and by-part events; only
        /// sendCheckPoint_UpdateGameInfo zeroes it, together with the time and speed below.
        /// </summary>
        public double m_download_size = 0;

        public double m_download_time = 0;

        public double m_download_speed = 0;

        /// <summary>
        /// Phase window for the by-part event: the start keeps the earliest start seen, and
        /// MinValue means no phase is open.
        /// </summary>
        public DateTime m_download_phase_start_time = DateTime.MinValue;

        public DateTime m_download_phase_end_time = DateTime.MinValue;

        /// <summary>
        /// Amount counted toward the current phase; it is divided by the non-paused seconds to give
        /// the phase speed, then zeroed whether the send works or fails.
        /// </summary>
        public double m_download_phase_size = 0;

        /// <summary>
        /// Created once per instance and sent as guid in the SDK and operation-log events.
        /// </summary>
        private string m_start_guid;

        /// <summary>
        /// The interval is 10,000 ms; each tick calls dumpLog on a thread-pool thread, which is why
        /// m_logs is always accessed under a lock.
        /// </summary>
        private Timer m_dump_log_timer = new Timer(1000*10);

        /// <summary>
        /// Built when the class is first used and returned by getSingleton; the public constructor
        /// still allows other instances, each with its own GUID and timer.
        /// </summary>
        protected static LogService m_singleton_instance = new LogService();

        /// <summary>
        /// Timestamped lines waiting for the next dumpLog; the list is also the lock object for
        /// every access to it.
        /// </summary>
        private List<String> m_logs = new List<string>();

        /// <summary>
        /// Used unless UpdateService's version suffix is "_mg_obt", which selects m_mg_superset_url
        /// instead.
        /// </summary>
        private string m_superset_url = "https://collector.example/collector/upload";

        private string m_mg_superset_url = "https://collector-eu.example/collector/upload";

        private string m_project_id = "YOUR_PROJECT_ID";

        /// <summary>
        /// Sent as click_id; it stays empty when config.dat, its token or the decoding is missing.
        /// </summary>
        private string m_current_user_click_id = "";

        public LogService()
        {
            // This only subscribes the handler; nothing is written until startDump starts the
            // timer.
            m_dump_log_timer.Elapsed += onDumpLogTimerElapsed;
            m_start_guid = GuidGenerator.generateNewGuid();
            // Only the first line of config.dat in the working directory is read; a missing file
            // or an empty line leaves the click id empty.
            if (File.Exists(".\\config.dat"))
            {
                StreamReader read_config = new StreamReader(".\\config.dat");
                string config_dat_secure_content = read_config.ReadLine();
                read_config.Close();
                if (String.IsNullOrEmpty(config_dat_secure_content) == false)
                {
                    // Matches an underscore, then the shortest run of base64 characters, then a
                    // dot or whitespace, and only the first match is used; for "pkg_ab12.exe" the
                    // match is "_ab12." and the next step trims it to "ab12".
                    string decode_pattern = @"_[A-Za-z0-9+/=]*?[\.\s]";
                    if (Regex.IsMatch(config_dat_secure_content, decode_pattern))
                    {
                        string base64_str = Regex.Match(config_dat_secure_content, decode_pattern).Value;
                        // Drops the leading underscore and the trailing delimiter, both of which
                        // the pattern always includes, so the length is at least 2.
                        base64_str = base64_str.Substring(1, base64_str.Length - 2);
                        string outstr;
                        // Text that is not valid base64 leaves the click id empty instead of
                        // throwing.
                        if(tryDecodeBaseString(base64_str, out outstr))
                            m_current_user_click_id = outstr;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false with an empty string when FromBase64String rejects the input; bytes that
        /// are not valid UTF-8 become replacement characters rather than causing a failure.
        /// </summary>
        private bool tryDecodeBaseString(String str, out string decode_str)
        {
            try
            {
                decode_str = "";
                decode_str = Encoding.UTF8.GetString(Convert.FromBase64String(str));
                return true;
            }
            catch (Exception)
            {
                decode_str = "";
                return false;
            }
        }

        public void startDump()
        {
            m_dump_log_timer.Start();
        }

        /// <summary>
        /// Stops further ticks without flushing, so lines still buffered stay there until dumpLog
        /// is called.
        /// </summary>
        public void stopDump()
        {
            m_dump_log_timer.Stop();
        }

        /// <summary>
        /// Each line is prefixed with the current local long-time string and a colon, with no date.
        /// </summary>
        public void outputLog(String log)
        {
            lock(m_logs)
            {
                m_logs.Add(DateTime.Now.ToLongTimeString() + ":" + log);
            }
        }

        public void dumpLog()
        {
            // The lock is held through the file write, so outputLog callers wait until the batch
            // has been written.
            lock (m_logs)
            {
                if (m_logs.Count != 0)
                {
                    try
                    {
                        // Once the file passes 30 MB (31,457,280 bytes), buffered lines are
                        // dropped without being written, so the file stops growing.
                        if (File.Exists("game_launcher_log.other") == true && new FileInfo("game_launcher_log.other").Length > 1024 * 1024 * 30)
                        {
                            m_logs.Clear();
                            return;
                        }

                        // Append mode keeps lines from earlier runs, and the path is relative to
                        // the working directory.
                        using (FileStream wfs = new FileStream("game_launcher_log.other", FileMode.Append, FileAccess.Write))
                        {
                            StreamWriter sw = new StreamWriter(wfs);
                            foreach (var log in m_logs)
                            {
                                sw.WriteLine(log);
                            }
                            sw.Flush();
                            sw.Close();
                            wfs.Close();
                        }
                    }
                    catch { }
                    // This runs after success or after any swallowed I/O error, so a failed write
                    // loses that batch instead of retrying it.
                    m_logs.Clear();
                }
            }
        }

        static public LogService getSingleton()
        {
            return m_singleton_instance;
        }

        private void onDumpLogTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            dumpLog();
        }

        /// <summary>
        /// Works apart from the buffer: it overwrites error.other with only the latest exception,
        /// and any file error propagates to the caller.
        /// </summary>
        static public void dumpError(Exception ex)
        {
            string  message = "";
            string stack_trace = "";
            Exception current_ex = ex;
            // Walks the InnerException chain with one message per line, outermost first; only the
            // outermost stack trace is kept.
            do
            {
                if (current_ex.Message != null)
                {
                    message += current_ex.Message + "\r\n";
                }

                current_ex = current_ex.InnerException;
            } while (current_ex != null);

            if (ex.StackTrace != null)
            {
                stack_trace = ex.StackTrace;
            }

            using (FileStream wfs = File.Open(".\\error.other",FileMode.OpenOrCreate))
            {
                StreamWriter write_stream = new StreamWriter(wfs);
                // OpenOrCreate does not truncate, so the length is reset here to stop a shorter
                // report from leaving old text behind.
                wfs.SetLength(0);
                write_stream.WriteLine(message + "\r\n\r\n");
                write_stream.WriteLine(stack_trace + "\r\n\r\n");
                write_stream.Flush();
                wfs.Close();
            }
        }

        /// <summary>
        /// Sends the stream's bytes as the body and closes the stream first, so callers pass a
        /// fresh MemoryStream each time. time_out is in milliseconds and covers both the connection
        /// and the body transfer; a non-success status makes GetResponse throw, and the callers
        /// catch that.
        /// </summary>
        void HttpPostWithJsonContent(string url, MemoryStream mem_stream, int time_out)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = "POST";
            request.Timeout = time_out;
            request.ReadWriteTimeout = time_out;
            using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                byte[] bytes = mem_stream.ToArray();
                mem_stream.Close();
                // Round-trips the bytes through a string so that the StreamWriter re-encodes them
                // as UTF-8 without a byte-order mark.
                streamWriter.Write(Encoding.UTF8.GetString(bytes, 0, bytes.Length));
            }

            // The status and the body are only printed to the console, and the response is closed
            // in finally even if reading fails.
            var response = request.GetResponse();
            Console.WriteLine(((HttpWebResponse)response).StatusDescription);
            try
            {
                using (var dataStream = response.GetResponseStream())
                {
                    Console.WriteLine(new StreamReader(dataStream).ReadToEnd());
                }
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// Posts the download_sdk event with this instance's GUID; unlike the other senders, the
        /// timeout here comes from the caller.
        /// </summary>
        public void sendCheckPoint_LauncherSDK(string sdk_type, int time_out)
        {
            try
            {
                StringBuilder http_json_info = new StringBuilder();
                http_json_info.Append("{");
                http_json_info.Append("\"project_id\": \"" + m_project_id + "\"");
                http_json_info.Append(", \"event_name\": \"dev_launcher_download_sdk\"");
                http_json_info.Append(", \"properties\": { \"guid\":\"" + m_start_guid + "\", \"download_sdk\":\"" + sdk_type + "\" }");
                http_json_info.Append("}");
                string send_string = http_json_info.ToString();
                MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(send_string));
                // The suffix "_mg_obt" routes to the second collector, and every other value,
                // including an empty one, goes to the default.
                if (UpdateService.getSingleton().k_version_suffix == "_mg_obt")
                    HttpPostWithJsonContent(m_mg_superset_url, inputMemoryStream, time_out);
                else
                    HttpPostWithJsonContent(m_superset_url, inputMemoryStream, time_out);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reports a pause with the running download size and the given pause length and index; the
        /// CDN path is filled only when either CDN flag in UpdateService is set.
        /// </summary>
        public void sendCheckPoint_PauseUpdateGameInfo(double pause_time, int pause_index)
        {
            try
            {
                string cdn_path = "";
                if (UpdateService.getSingleton().k_use_awscdn || UpdateService.getSingleton().k_use_cloudflarecdn)
                {
                    cdn_path = UpdateService.getSingleton().m_random_cdn_path;
                }
                StringBuilder http_json_info = new StringBuilder();
                http_json_info.Append("{");
                http_json_info.Append("\"project_id\": \"" + m_project_id + "\"");
                http_json_info.Append(", \"event_name\": \"dev_pause_update_game_info\"");
                // ToString("0.00") uses the current culture, so 1234.5 becomes "1234.50" or
                // "1234,50".
                http_json_info.Append(", \"properties\": { \"download_size\":\"" + m_download_size.ToString("0.00") + "\", \"pause_time\":\"" + pause_time.ToString("0.00") + "\", \"pause_index\":\"" + pause_index.ToString("0") + "\", \"dowload_cdn_url\": \"" + cdn_path + "\", \"version_suffix\": \"" + UpdateService.getSingleton().k_version_suffix + "\"}");
                http_json_info.Append("}");
                string send_string = http_json_info.ToString();
                MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(send_string));
                if (UpdateService.getSingleton().k_version_suffix == "_mg_obt")
                    HttpPostWithJsonContent(m_mg_superset_url, inputMemoryStream, 1000);
                else
                    HttpPostWithJsonContent(m_superset_url, inputMemoryStream, 1000);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        public void sendCheckPoint_UpdateGameInfo()
        {
            try
            {
                string cdn_path = "";
                if (UpdateService.getSingleton().k_use_awscdn || UpdateService.getSingleton().k_use_cloudflarecdn)
                {
                    cdn_path = UpdateService.getSingleton().m_random_cdn_path;
                }
                StringBuilder http_json_info = new StringBuilder();
                http_json_info.Append("{");
                http_json_info.Append("\"project_id\": \"" + m_project_id + "\"");
                http_json_info.Append(", \"event_name\": \"dev_update_game_info\"");
                http_json_info.Append(", \"properties\": { \"download_size\":\"" + m_download_size.ToString("0.00") + "\", \"download_speed\":\"" + m_download_speed.ToString("0.00") + "\", \"download_time\":\"" + m_download_time.ToString("0.00") + "\", \"download_sdk\":\"" + m_download_sdk_type + "\", \"update_type\": \"" + m_update_type + "\", \"current_version\": \"" + m_current_version + "\", \"target_version\": \"" + m_target_version + "\", \"dowload_cdn_url\": \"" + cdn_path + "\", \"version_suffix\": \"" + UpdateService.getSingleton().k_version_suffix + "\"}");
                http_json_info.Append("}");
                string send_string = http_json_info.ToString();
                MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(send_string));
                if (UpdateService.getSingleton().k_version_suffix == "_mg_obt")
                    HttpPostWithJsonContent(m_mg_superset_url, inputMemoryStream, 1000);
                else
                    HttpPostWithJsonContent(m_superset_url, inputMemoryStream, 1000);

                // The counters are cleared only when the post returns normally; after a failure
                // they remain and go out again with the next report.
                m_download_size = 0;
                m_download_speed = 0;
                m_download_time = 0;
                m_current_version = "";
                m_target_version = "";
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Widens the phase start to the earliest start_time seen, but sets the end to this call's
        /// end_time even when it is earlier, then reports and closes the phase.
        /// </summary>
        public void trySendCheckPoint_UpdateGameInfoByPart(DateTime start_time, DateTime end_time, string server_file_path)
        {
            if (m_download_phase_start_time == DateTime.MinValue)
                m_download_phase_start_time = start_time;
            else
            {
                if (m_download_phase_start_time > start_time)
                    m_download_phase_start_time = start_time;
            }
            m_download_phase_end_time = end_time;

            // Keeps the text after the last "/" and then after the last "\"; with neither, the
            // whole path stays. For example, "v2/pak\a.bin" becomes "pak\a.bin" and then "a.bin".
            // A null path throws here, before the try.
            string file_name = server_file_path.Substring(server_file_path.LastIndexOf("/") + 1, server_file_path.Length - (server_file_path.LastIndexOf("/") + 1));
            file_name = file_name.Substring(file_name.LastIndexOf("\\") + 1, file_name.Length - (file_name.LastIndexOf("\\") + 1));
            try
            {
                string cdn_path = "";
                if (UpdateService.getSingleton().k_use_awscdn || UpdateService.getSingleton().k_use_cloudflarecdn)
                {
                    cdn_path = UpdateService.getSingleton().m_random_cdn_path;
                }
                // The elapsed time between the phase ends, less pauses, as computed by
                // UpdateService; for example, a phase size of 50000000 over 20 seconds is sent as
                // "2500000".
                TimeSpan no_pause_time = UpdateService.getSingleton().GetDeltaTimeWithoutPauseTime(m_download_phase_start_time, m_download_phase_end_time);
                StringBuilder http_json_info = new StringBuilder();
                http_json_info.Append("{");
                http_json_info.Append("\"project_id\": \"" + m_project_id + "\"");
                http_json_info.Append(", \"event_name\": \"dev_update_game_info_by_part\"");
                http_json_info.Append(", \"properties\": { \"download_size\":\"" + m_download_size.ToString("0.00") + "\", \"download_phase_speed\":\"" + (m_download_phase_size / no_pause_time.TotalSeconds).ToString() + "\", \"download_phase_time\":\"" + no_pause_time.TotalSeconds.ToString() + "\", \"download_sdk\":\"" + m_download_sdk_type + "\", \"update_type\": \"" + m_update_type + "\", \"current_version\": \"" + m_current_version + "\", \"target_version\": \"" + m_target_version + "\", \"download_phase_size\": \"" + m_download_phase_size.ToString() + "\", \"dowload_cdn_url\": \"" + cdn_path + "\", \"file_name\": \"" + file_name +
                                        "\", \"version_suffix\": \"" + UpdateService.getSingleton().k_version_suffix + "\"}");
                http_json_info.Append("}");
                string send_string = http_json_info.ToString();
                MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(send_string));
                if (UpdateService.getSingleton().k_version_suffix == "_mg_obt")
                    HttpPostWithJsonContent(m_mg_superset_url, inputMemoryStream, 1000);
                else
                    HttpPostWithJsonContent(m_superset_url, inputMemoryStream, 1000);

                m_download_phase_size = 0;
                m_download_phase_start_time = DateTime.MinValue;
                m_download_phase_end_time = DateTime.MinValue;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                // Phase state is also reset on failure, so a failed report's amount is not carried
                // into the next phase.
                m_download_phase_size = 0;
                m_download_phase_start_time = DateTime.MinValue;
                m_download_phase_end_time = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Sends launcher_operation_log with the given status, the host's first resolved address,
        /// the raw first line of config.dat as the package name and the click id decoded at
        /// startup.
        /// </summary>
        public void sendCheckPoint_cb_obt_LauncherLog(string launcher_status)
        {
            try
            {
                String hostname = Dns.GetHostName();
                // Takes the first entry of the resolved address list, whatever its address family;
                // an empty list throws, and the catch skips the event.
                var firstIPv4Address = Dns.GetHostEntry(hostname).AddressList[0].ToString();

                string package_name = "";
                if (File.Exists(".\\config.dat"))
                {
                    using (StreamReader read_config = new StreamReader(".\\config.dat"))
                    {
                        package_name = read_config.ReadLine();
                    }
                }

                StringBuilder http_json_info = new StringBuilder();
                http_json_info.Append("{");
                http_json_info.Append("\"project_id\": \"" + m_project_id + "\"");
                http_json_info.Append(", \"event_name\": \"launcher_operation_log\"");
                http_json_info.Append(", \"properties\": { \"guid\":\"" + m_start_guid + "\", \"launcher_status\":\"" + launcher_status + "\", \"click_id\":\"" + m_current_user_click_id + "\", \"download_package_name\":\"" + package_name + "\", \"version_suffix\": \"" + UpdateService.getSingleton().k_version_suffix + "\", \"ip_address\": \"" +
                                        firstIPv4Address + "\", \"version_suffix\": \"" + UpdateService.getSingleton().k_version_suffix + "\" }");
                http_json_info.Append("}");
                string send_string = http_json_info.ToString();
                MemoryStream inputMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(send_string));
                if (UpdateService.getSingleton().k_version_suffix == "_mg_obt")
                    HttpPostWithJsonContent(m_mg_superset_url, inputMemoryStream, 1000);
                else
                    HttpPostWithJsonContent(m_superset_url, inputMemoryStream, 1000);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }
    }
}
