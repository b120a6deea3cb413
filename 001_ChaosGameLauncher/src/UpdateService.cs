/*
 * Keeps a local game install in step with the versions the server publishes. checkUpdate reads the
 * version lists, then on a background thread either runs updateGame, when the client is older,
 * unreadable or forced, or runs syncHotpatch, when the client is current. updateGame loads the
 * deploy_info.xml manifests and sizes the work in m_downloading_file_info_map. It then starts a
 * worker thread for each file that needs work; each worker checks MD5s, applies chained binary
 * patches through tryPatch or downloads whole files in ranged parts, and leaves new content in
 * ".temp" siblings listed in m_update_temp_file_list. applyFiles then moves those siblings into
 * place, and any move that fails is written to apply_failed.other so the next checkUpdate can
 * finish it. Hashes are cached by path, size and write time, and results reach the UI only through
 * the Action fields.
 */
using System;
using System.Net;
using System.Windows;
using System.Timers;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;

namespace Chaos.GameLauncher
{
    public class UpdateService
    {
        #region 单件模式
        /// <summary>
        /// Returns the instance the static initializer below creates. Every map, counter and lock
        /// in this class is an instance member, so worker threads share state only because they all
        /// reach this one object. getUpdateTheoreticalFileSize and downloadFilePart even go through
        /// this accessor rather than through this.
        /// </summary>
        public static UpdateService getSingleton()
        {
            return m_singleton_instance;
        }
        protected static UpdateService m_singleton_instance = new UpdateService();
        #endregion

        #region 网络接口配置

        /// <summary>
        /// Set only by init, and only when the matching Config.xml element text is exactly "true".
        /// Callers check the three flags in different orders. getGameDownloadUrl and
        /// getPatchDownloadUrls let this first flag win. getGameDownloadUrls instead lets either of
        /// the two switchable flags replace its result, even when this one is set.
        /// </summary>
        public bool k_use_hwcdn = false;
        public bool k_use_awscdn = false;
        public bool k_use_cloudflarecdn = false;
        /// <summary>
        /// Primary game host. getGameDownloadUrls lists it three times ahead of the three backups,
        /// so rotating by attempt number lands on it for half of that six-entry list.
        /// </summary>
        private static string k_game_download_url = "gamedl.example";
        /// <summary>
        /// getGameDownloadUrl reads the backups by fixed positions 0, 1 and 2, so that method needs
        /// at least three entries here.
        /// </summary>
        private static List<string> k_backup_game_download_urls = new List<string>
        {
            "gamedl02.example",
            "gamedl02.example",
            "gamedl03.example"
        };
        /// <summary>
        /// These single hosts are used when a CDN flag is on; m_random_cdn_path holds one of the
        /// last two.
        /// </summary>
        private static string k_hwcdn_url = "cdn-a.example";
        private static string k_awscdn_url = "cdn-b.example";
        private static string k_cloudflarecdn_url = "cdn-c.example";
        /// <summary>
        /// Failed manifest requests allowed on one switchable CDN host before updateGame flips to
        /// the other. The counter starts at -1 and is compared before it is raised, so the flip
        /// happens on the 17th, 33rd and 49th request pass, giving each host 16 tries in a row.
        /// </summary>
        private static int k_change_cdn_path_need_failed_num = 15;
        /// <summary>
        /// Primary patch host. getPatchDownloadUrls repeats it three times before the patch
        /// backups, the same weighting the game hosts get.
        /// </summary>
        public static string k_patch_download_url = "patchdl.example";
        private static List<string> k_backup_patch_download_urls = new List<string>
        {
            "patchdl04.example",
            "patchdl04.example",
            "patchdl03.example"
        };
        #endregion

        /// <summary>
        /// Download throttle threshold in bytes (1 GiB). downloadFilePart sleeps in 100 ms steps
        /// while one fifth of the bytes counted in m_downloaded_size since the last advance call is
        /// above it. How strongly it throttles therefore depends on how often advance drains that
        /// counter.
        /// </summary>
        public long m_download_speed_limited = 1024 * 1024 * 1024;
        /// <summary>
        /// Current host for the two switchable CDNs. init sets it to the first of them and
        /// changeGameCdnPath toggles it. getGameDownloadUrl, getGameDownloadUrls and
        /// getPatchDownloadUrls return it whenever either switchable flag decides the host.
        /// </summary>
        public string m_random_cdn_path = "";

        public string k_launcher_info_api_url = "https://launcher-api.example/v0alpha/launcher_stage_info";
        /// <summary>
        /// Parts of every list URL, joined as type + "://" + start + "/&lt;list name&gt;" + end.
        /// For example, "/version_list" with the default end gives ".../version_list_cn_obt". init
        /// can override each part from Config.xml.
        /// </summary>
        string k_patch_list_http_type = "https";
        string k_patch_list_start_url = "update.example/pl";
        public string k_patch_list_end_url = "_cn_obt";
        /// <summary>
        /// Suffix for the patch notes file name in requestUpdateInfo. init derives it from the end
        /// part by removing "_pretest", so "_cn_obt_pretest" becomes "_cn_obt" and a pretest build
        /// reads the same notes.
        /// </summary>
        public string k_version_suffix = "_cn_obt";
        /// <summary>
        /// Upper bound on the versions checkUpdate accepts from either version list. The default is
        /// far above any listed number, and Config.xml can lower it so a build stops at a chosen
        /// version.
        /// </summary>
        Version k_debug_download_version = new Version(99999, 99999);

        /// <summary>
        /// Concurrency caps kept by polling loops. updateGame starts a per-file thread only while
        /// fewer than 10 are running. Hashing, patch decoding and part merging each allow 1 at a
        /// time. A caller waiting for a slot checks again once a second.
        /// </summary>
        long m_update_thread_count = 10;
        long m_patch_thread_count = 1;
        long m_get_file_md5_thread_count = 1;
        long m_merge_file_thread_count = 1;

        /// <summary>
        /// Local target paths whose ".temp" sibling already holds the newest content. tryUpdateFile
        /// and the per-file threads add paths without duplicates, and applyFiles moves each sibling
        /// over its target. Every access locks the list itself.
        /// </summary>
        List<string> m_update_temp_file_list = new List<string>();

        /// <summary>
        /// Detail text for the error dialogs: the path shown for code 4 (file in use) and the
        /// exception text shown for code 1. Whichever worker fails last sets it.
        /// </summary>
        string m_error_file_path = "";
        string m_is_update_failed_message = "";

        //统计数据：下载大小（单位：字节），下载开始时间，下载结束时间，下载用时（单位：秒）
        public DateTime m_update_start_time = DateTime.Now;
        /// <summary>
        /// Pause intervals recorded by AddPauseStartTime and AddPauseEndTime. m_next_pause_index
        /// points at the newest entry and starts at -1, so the first pause becomes index 0.
        /// GetDeltaTimeWithoutPauseTime subtracts these intervals from download durations.
        /// </summary>
        public List<PauseTimeInfo> m_pause_time_list = new List<PauseTimeInfo>();
        int m_next_pause_index = -1;

        /// <summary>
        /// Per-file threads started by updateGame. The list is cleared before dispatch, and the
        /// failure path aborts every thread in it that is still alive.
        /// </summary>
        List<Thread> m_download_thread_pool = new List<Thread>();
        Dictionary<string, DownloadFileInfo> m_downloading_file_info_map = new Dictionary<string, DownloadFileInfo>();
        Dictionary<string, XmlNode> m_old_deploy_info_file_map = new Dictionary<string, XmlNode>();
        Dictionary<string, Dictionary<string, XmlNode>> m_update_deploy_info_file_map = new Dictionary<string, Dictionary<string, XmlNode>>();
        /// <summary>
        /// Hash cache mapping path to MD5, size and last write time. An entry is reused only while
        /// the size and write time still match the file. Code that produces a file with an already
        /// known hash (download, patch, move) records it here directly, so the file is not read
        /// again.
        /// </summary>
        public Dictionary<string, FileMD5Info> m_file_md5_info_map = new Dictionary<string, FileMD5Info>();
        /// <summary>
        /// Memo for findPatchAndCache, mapping old MD5 to new MD5 to patch chain. An empty list
        /// records a search that found nothing, so that search is not repeated.
        /// </summary>
        Dictionary<string, Dictionary<string, List<string>>> m_patch_info_cache = new Dictionary<string, Dictionary<string, List<string>>>();
        /// <summary>
        /// Patch catalogue from the patch list, keyed by the second '/'-separated segment of each
        /// path. For example, "dir/&lt;old&gt;to&lt;new&gt;.patch" is keyed
        /// "&lt;old&gt;to&lt;new&gt;.patch", which is exactly the name findPatch builds. Each value
        /// keeps the full path, MD5 and size.
        /// </summary>
        Dictionary<string, PatchInfo> m_patch_list = new Dictionary<string, PatchInfo>();

        /// <summary>
        /// Patch archive names from the patch list whose target version is later than the installed
        /// version and no later than the newest. downloadPatchList rebuilds it under a lock on the
        /// list.
        /// </summary>
        public List<string> m_manual_download_patch_list = new List<string>();
        /// <summary>
        /// Parsed patch notes per language key ("cn", "en"). requestUpdateInfo replaces a
        /// language's whole list under a lock on the map.
        /// </summary>
        public Dictionary<string, List<UpdateInfo>> m_update_info_language_map = new Dictionary<string, List<UpdateInfo>>();

        Thread m_update_game_thread;
        Thread m_check_update_thread;
        Thread m_sync_hotupdate_thread;


        //更新状态：0-成功，1-失败
        long m_is_update_failed = 0;
        /// <summary>
        /// Holds 1 while the user has paused. updateGame resets it to 0 before dispatching. The
        /// dispatch loop and downloadFilePart both poll it and sleep while it is 1.
        /// </summary>
        public long m_is_update_paused = 0;

        /// <summary>
        /// Bytes received since the last advance call; downloadFilePart adds to it, and advance
        /// moves it into m_downloaded_size_sum. m_check_size and m_check_size_sum work the same way
        /// for bytes hashed, merged or reported by the patch decoder.
        /// </summary>
        long m_downloaded_size = 0;
        public long m_downloaded_size_sum = 0;
        long m_check_size = 0;
        public long m_check_size_sum = 0;

        /// <summary>
        /// Live counts of running moveFile calls, per-file threads, patch decodes, hashes and
        /// merges, all changed with Interlocked. updateGame raises the per-file count before a
        /// thread starts and waits for it to fall back to zero.
        /// </summary>
        long m_move_thread_count = 0;
        long m_current_update_thread_count = 0;
        long m_current_patch_thread_count = 0;
        long m_current_get_file_md5_thread_count = 0;
        long m_current_merge_file_thread_count = 0;

        //事件注册
        public Action m_display_update_info_event = null;
        /// <summary>
        /// UI callbacks, invoked from worker threads, so a WPF handler that touches UI elements has
        /// to dispatch to the UI thread itself. Most calls use ?.Invoke. m_update_state_event,
        /// m_download_speed_changed_event and m_download_percentage_event are called directly in a
        /// few places, so those three must be assigned before checkUpdate runs.
        /// </summary>
        public Action<bool> m_button_enabled_changed_event = null;
        public Action<bool> m_pause_button_visible_changed_event = null;
        public Action<bool, string> m_update_state_event = null;
        public Action<bool, string> m_download_percentage_event = null;
        public Action<bool, string> m_download_speed_changed_event = null;
        public Action<bool, double> m_update_progress_changed_event = null;
        public Action<bool, bool> m_start_game_button_and_check_for_update_button_state_event = null;
        public Action<bool> m_download_tick_enabled_event = null;

        /// <summary>
        /// Applies optional overrides from .\Config.xml, then restores the hash cache from
        /// .\file_cache.data. The cache uses the layout dumpFileCache writes: the tag
        /// "file_md5_cache", an Int32 count, then for each entry the path, the MD5 string, an Int64
        /// size and an Int64 DateTime.ToBinary value. An absent Config.xml element keeps the
        /// built-in value. The URLs and flags set here are read by every later request, so this
        /// runs before checkUpdate.
        /// </summary>
        public void init()
        {
            if (File.Exists(".\\Config.xml"))
            {
                XmlDocument network_config_file = new XmlDocument();
                network_config_file.Load(".\\Config.xml");

                if (network_config_file["root"]["patch_list_http_type"] != null)
                {
                    k_patch_list_http_type = network_config_file["root"]["patch_list_http_type"].InnerText;
                }

                if (network_config_file["root"]["patch_list_start_url"] != null)
                {
                    k_patch_list_start_url = network_config_file["root"]["patch_list_start_url"].InnerText;
                }

                if (network_config_file["root"]["patch_list_end_url"] != null)
                {
                    k_patch_list_end_url = network_config_file["root"]["patch_list_end_url"].InnerText;
                    k_version_suffix = k_patch_list_end_url.Replace("_pretest", "");
                }

                if (network_config_file["root"]["debug_download_version"] != null)
                {
                    // Version.Parse throws on malformed text, and this part of init has no try, so
                    // a bad value propagates to the caller.
                    k_debug_download_version = Version.Parse(network_config_file["root"]["debug_download_version"].InnerText);
                }

                // Only the exact lowercase text "true" turns a flag on; "True" or "1" leave it
                // off. No element can switch a flag off once it is set.
                if(network_config_file["root"]["use_hwcdn"] != null
                    && network_config_file["root"]["use_hwcdn"].InnerText == "true")
                {
                    k_use_hwcdn = true;
                }

                if (network_config_file["root"]["use_awscdn"] != null
                    && network_config_file["root"]["use_awscdn"].InnerText == "true")
                {
                    k_use_awscdn = true;
                }

                if (network_config_file["root"]["use_cloudflarecdn"] != null
                    && network_config_file["root"]["use_cloudflarecdn"].InnerText == "true")
                {
                    k_use_cloudflarecdn = true;
                }


            }

            if (File.Exists(".\\file_cache.data"))
            {
                try
                {
                    using (FileStream stream = File.Open(".\\file_cache.data", FileMode.Open))
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        // A file that does not start with the expected tag throws into the catch
                        // below, which leaves the cache empty.
                        if (reader.ReadString() != "file_md5_cache")
                        {
                            throw new Exception("Unknown File Cache Format");
                        }
                        Dictionary<string, FileMD5Info> file_md5_info = new Dictionary<string, FileMD5Info>();
                        int file_count = reader.ReadInt32();
                        for (int i = 0; i < file_count; i++)
                        {
                            string file_path = reader.ReadString();
                            FileMD5Info temp_file_md5_info = new FileMD5Info();
                            temp_file_md5_info.m_md5 = reader.ReadString();
                            temp_file_md5_info.m_size = reader.ReadInt64();
                            temp_file_md5_info.m_modify_time = DateTime.FromBinary(reader.ReadInt64());
                            file_md5_info[file_path] = temp_file_md5_info;
                        }
                        // The new map replaces the field only after every entry was read, so a
                        // truncated file never leaves a partial cache; the catch resets the cache
                        // to empty instead.
                        m_file_md5_info_map = file_md5_info;
                        stream.Close();
                    }
                }
                catch
                {
                    m_file_md5_info_map = new Dictionary<string, FileMD5Info>();
                }
            }
            // Starts on the first switchable CDN host whatever Config.xml said. changeGameCdnPath
            // later flips between it and the other one.
            m_random_cdn_path = k_awscdn_url;
            
        }

        /// <summary>
        /// Swaps m_random_cdn_path between the two switchable CDN hosts and leaves any other value
        /// alone. updateGame calls it only while k_use_awscdn is set, during its manifest retry
        /// loops.
        /// </summary>
        void changeGameCdnPath()
        {
            if (m_random_cdn_path == k_awscdn_url)
            {
                m_random_cdn_path = k_cloudflarecdn_url;
            }
            else if (m_random_cdn_path == k_cloudflarecdn_url)
            {
                m_random_cdn_path = k_awscdn_url;
            }
        }

        /// <summary>
        /// Picks one host for a manifest request by attempt number. Any CDN flag short-circuits the
        /// rotation: the first flag returns its fixed host, and either switchable flag returns
        /// m_random_cdn_path whatever try_index is.
        /// </summary>
        string getGameDownloadUrl(int try_index)
        {
            if (k_use_hwcdn)
            {
                return k_hwcdn_url;
            }

            if (k_use_awscdn)
            {
                return m_random_cdn_path;
            }

            if (k_use_cloudflarecdn)
            {
                return m_random_cdn_path;
            }

            String temp_game_download_url = k_game_download_url;
            // The cycle length is 4 plus the backup count, so 7 with three backups, and only
            // positions 2, 4 and 6 go to a backup. Attempts 0 to 6 use primary, primary, backup 0,
            // primary, backup 1, primary, backup 2. Attempt 9 (9 % 7 = 2) uses backup 0 again.
            int try_num = try_index % (4 + k_backup_game_download_urls.Count);
            if (try_num == 2)
            {
                temp_game_download_url = k_backup_game_download_urls[0];
            }
            else if (try_num == 4)
            {
                temp_game_download_url = k_backup_game_download_urls[1];
            }
            else if (try_num == 6)
            {
                temp_game_download_url = k_backup_game_download_urls[2];
            }
                return temp_game_download_url;
        }

        /// <summary>
        /// Builds the host list that downloadFilePart rotates through by attempt number. Without
        /// flags it is three copies of the primary host followed by the backups, so attempts 0 to 2
        /// hit the primary and 3 to 5 the backups. Either switchable CDN flag replaces the whole
        /// list with m_random_cdn_path, even when k_use_hwcdn put its host in first.
        /// </summary>
        List<string> getGameDownloadUrls()
        {
            List<string> temp_game_download_urls = new List<string>();
            if (k_use_hwcdn)
            {
                temp_game_download_urls.Add(k_hwcdn_url);
            }
            else
            {
                temp_game_download_urls.Add(k_game_download_url);
                temp_game_download_urls.Add(k_game_download_url);
                temp_game_download_urls.Add(k_game_download_url);
                temp_game_download_urls.AddRange(k_backup_game_download_urls);
            }
            if (k_use_awscdn)
            {
                temp_game_download_urls.Clear();
                temp_game_download_urls.Add(m_random_cdn_path);
            }
            else if (k_use_cloudflarecdn)
            {
                temp_game_download_urls.Clear();
                temp_game_download_urls.Add(m_random_cdn_path);
            }
            return temp_game_download_urls;
        }

        /// <summary>
        /// Hosts for patch files, used by tryDownloadPatch. The first CDN flag wins here, then the
        /// two switchable ones. Without flags the list is the primary patch host three times
        /// followed by the patch backups.
        /// </summary>
        public List<string> getPatchDownloadUrls()
        {
            List<string> temp_game_download_urls = new List<string>();
            if (k_use_hwcdn)
            {
                temp_game_download_urls.Add(k_hwcdn_url);
            }
            else if (k_use_awscdn)
            {
                temp_game_download_urls.Add(m_random_cdn_path);
            }
            else if (k_use_cloudflarecdn)
            {
                temp_game_download_urls.Add(m_random_cdn_path);
            }
            else
            {
                temp_game_download_urls.Add(k_patch_download_url);
                temp_game_download_urls.Add(k_patch_download_url);
                temp_game_download_urls.Add(k_patch_download_url);
                temp_game_download_urls.AddRange(k_backup_patch_download_urls);
            }
            return temp_game_download_urls;
        }

        /// <summary>
        /// Reads the installed version from .\version.xml. It returns the text only when the text's
        /// MD5 from GetMD5HashFromString equals the stored hash element. A missing file, missing
        /// element, mismatch or load error all give "". checkUpdate cannot parse "" as a Version,
        /// so it treats that client as needing a full update.
        /// </summary>
        public String m_version
        {
            get
            {
                try
                {
                    XmlDocument version_file = new XmlDocument();
                    version_file.Load(".\\version.xml");
                    String temp_version = version_file["root"]["version"].InnerText;
                    if (GetMD5HashFromString(temp_version) == version_file["root"]["hash"].InnerText)
                    {
                        return temp_version;
                    }
                    else
                    {
                        return "";
                    }
                }
                catch (Exception)
                {
                    return "";
                }
            }
            // Rewrites version.xml with the value and its MD5 so the getter accepts it. An
            // existing file that fails to load is deleted, clearing ReadOnly first because
            // File.Delete refuses read-only files. Missing root, version and hash elements are
            // created before their text is set.
            private set
            {
                XmlDocument version_file = new XmlDocument();
                if (File.Exists("version.xml"))
                {
                    try
                    {
                        version_file.Load("version.xml");
                    }
                    catch
                    {
                        if ((File.GetAttributes("version.xml") & FileAttributes.ReadOnly) > 0)
                        {
                            File.SetAttributes("version.xml", FileAttributes.Normal);
                        }
                        File.Delete("version.xml");
                    }
                }

                if (version_file["root"] == null)
                {
                    XmlElement root_element = version_file.CreateElement("root");
                    version_file.AppendChild(root_element);
                }

                if (version_file["root"]["version"] == null)
                {
                    XmlElement version_element = version_file.CreateElement("version");
                    version_file["root"].AppendChild(version_element);
                }

                if (version_file["root"]["hash"] == null)
                {
                    XmlElement hash_element = version_file.CreateElement("hash");
                    version_file["root"].AppendChild(hash_element);
                }
                version_file["root"]["version"].InnerText = value;
                version_file["root"]["hash"].InnerText = GetMD5HashFromString(value);
                version_file.Save("version.xml");
            }
        }

        //统计数据辅助接口
        public void AddPauseStartTime()
        {
            // Opens a new pause interval and moves m_next_pause_index onto it; AddPauseEndTime
            // closes the interval at that index.
            PauseTimeInfo temp_info = new PauseTimeInfo();
            temp_info.m_pause_start_time = DateTime.Now;
            m_pause_time_list.Add(temp_info);
            m_next_pause_index++;
        }

        /// <summary>
        /// Closes the newest pause interval once. It writes an end time only while the stored end
        /// is not after the start, so a second call for the same pause changes nothing. The pause
        /// length in seconds is logged with a 1-based pause number, so the first pause is reported
        /// as 1.
        /// </summary>
        public void AddPauseEndTime()
        {
            if (m_next_pause_index < m_pause_time_list.Count
                && m_pause_time_list[m_next_pause_index].m_pause_end_time <= m_pause_time_list[m_next_pause_index].m_pause_start_time)
            {
                m_pause_time_list[m_next_pause_index].m_pause_end_time = DateTime.Now;
                TimeSpan delta_time = m_pause_time_list[m_next_pause_index].m_pause_end_time - m_pause_time_list[m_next_pause_index].m_pause_start_time;
                LogService.getSingleton().sendCheckPoint_PauseUpdateGameInfo(delta_time.TotalSeconds, m_next_pause_index + 1);
            }
        }

        /// <summary>
        /// Interval length minus every recorded pause that lies strictly inside it. A pause that
        /// overlaps only one edge is not subtracted. With start 10:00, end 10:10 and pauses
        /// 10:02–10:05 and 09:58–10:03, the result is 7 minutes: only the first pause counts.
        /// </summary>
        public TimeSpan GetDeltaTimeWithoutPauseTime(DateTime start_time, DateTime end_time)
        {
            TimeSpan delta_time = end_time - start_time;
            foreach (PauseTimeInfo info in m_pause_time_list)
            {
                if (start_time < info.m_pause_start_time
                    && end_time > info.m_pause_end_time)
                {
                    TimeSpan pause_time_span = info.m_pause_end_time - info.m_pause_start_time;
                    delta_time -= pause_time_span;
                }
            }
            return delta_time;
        }

        /// <summary>
        /// Sums expected and counted bytes over every progress entry under the map's lock. With two
        /// entries of 100 and 300 expected bytes and 50 and 300 counted, it returns 400 and 350.
        /// </summary>
        public void getUpdateTheoreticalFileSize(ref long theoretical_file_size, ref long current_theoretical_file_size)
        {
            theoretical_file_size = 0;
            current_theoretical_file_size = 0;
            lock (getSingleton().m_downloading_file_info_map)
            {
                foreach (DownloadFileInfo info in getSingleton().m_downloading_file_info_map.Values)
                {
                    theoretical_file_size += info.m_size;
                    current_theoretical_file_size += info.m_downloaded_size;
                }
            }
        }

        /// <summary>
        /// Called once per speed-meter tick with the tick length in seconds. It turns the bytes
        /// counted since the previous call into KB/s and moves them into the running sums. For
        /// example, 10,485,760 bytes over a delta_time of 5 gives 2048. Integer division means
        /// delta_time must be at least 1, and speeds under 1 KB/s come out as 0.
        /// </summary>
        public void advance(ref long download_speed, ref long check_speed, long delta_time)
        {
            long temp_downloaded_size = Interlocked.Read(ref m_downloaded_size);
            download_speed = temp_downloaded_size / delta_time / 1024;
            Interlocked.Add(ref m_downloaded_size_sum, temp_downloaded_size);
            Interlocked.Exchange(ref m_downloaded_size, 0);

            long temp_check_size = Interlocked.Read(ref m_check_size);
            long temp_current_patch_thread_count = Interlocked.Read(ref m_current_patch_thread_count);
            // While a patch decode is running and fewer than 10 check bytes arrived in this tick,
            // check_speed is a random value from n*1024 up to but not including n*2048, where n is
            // the number of running decodes. For one decode that range is 1024–2047.
            if (temp_current_patch_thread_count > 0
                && temp_check_size < 10)
            {
                Random temp_random = new Random(DateTime.Now.Millisecond);
                check_speed = temp_random.Next((int)temp_current_patch_thread_count * 1024, (int)temp_current_patch_thread_count * 1024 * 2);
            }
            else
            {
                check_speed = temp_check_size / delta_time / 1024;
            }
            Interlocked.Add(ref m_check_size_sum, temp_check_size);
            Interlocked.Exchange(ref m_check_size, 0);
        }

        #region ---------------------文件工具接口---------------------
        /// <summary>
        /// Returns the lowercase hex MD5 of a file, checking the cache first. A missing file or a
        /// read error yields the text of a random double such as "0.42". That text can never equal
        /// a 32-digit hash, so a caller comparing against a manifest MD5 just sees a mismatch.
        /// </summary>
        string GetMD5HashFromFile(string file_path)
        {
            string hash = "";
            FileInfo f_info = new FileInfo(file_path);
            if (!f_info.Exists)
            {
                hash = new Random().NextDouble().ToString();
                return hash;
            }
            lock (m_file_md5_info_map)
            {
                FileMD5Info cache_file_md5_info = null;
                if (m_file_md5_info_map.TryGetValue(file_path, out cache_file_md5_info))
                {
                    // A cached entry is used only while both the size and the last write time
                    // still match the file. Otherwise the entry is removed, and the hash computed
                    // below replaces it.
                    if (File.Exists(file_path)
                        && cache_file_md5_info.m_modify_time == f_info.LastWriteTime
                        && cache_file_md5_info.m_size == f_info.Length)
                    {
                        return cache_file_md5_info.m_md5;
                    }
                    else
                    {
                        m_file_md5_info_map.Remove(file_path);
                    }
                }

            }
            // Waits for a free hashing slot, one by default, checking once a second. The file is
            // read outside the cache lock, so other threads can still get cache hits meanwhile.
            long temp_current_get_file_md5_thread_count = Interlocked.Read(ref m_current_get_file_md5_thread_count);
            while (temp_current_get_file_md5_thread_count >= m_get_file_md5_thread_count)
            {
                Thread.Sleep(1000);
                temp_current_get_file_md5_thread_count = Interlocked.Read(ref m_current_get_file_md5_thread_count);
            }
            Interlocked.Increment(ref m_current_get_file_md5_thread_count);
            try
            {
                using (FileStream file_stream = new FileStream(file_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Hashes in 32 KB blocks and adds each block to m_check_size, which advance
                    // reports as the check speed.
                    int temp_hash_buffer_size = 1024 * 32;
                    byte[] buffer = new byte[temp_hash_buffer_size];
                    byte[] out_buffer = new byte[temp_hash_buffer_size];
                    MD5 md5 = new MD5CryptoServiceProvider();
                    int read_size = 0;
                    while ((read_size = file_stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        md5.TransformBlock(buffer, 0, read_size, out_buffer, 0);
                        Interlocked.Add(ref m_check_size, read_size);
                    }
                    md5.TransformFinalBlock(buffer, 0, 0);
                    hash = BitConverter.ToString(md5.Hash);
                    md5.Clear();
                    hash = hash.Replace("-", "").ToLower();
                    file_stream.Close();
                }
                FileMD5Info temp_file_md5_info = new FileMD5Info();
                // The recorded size and write time come from the FileInfo read before hashing. If
                // the file changes while it is being hashed, its new entry no longer matches the
                // file, so the file is hashed again next time.
                temp_file_md5_info.m_modify_time = f_info.LastWriteTime;
                temp_file_md5_info.m_size = f_info.Length;
                temp_file_md5_info.m_md5 = hash;
                lock (m_file_md5_info_map)
                {
                    if (m_file_md5_info_map.ContainsKey(file_path))
                    {
                        m_file_md5_info_map.Remove(file_path);
                    }
                    m_file_md5_info_map.Add(file_path, temp_file_md5_info);
                }
            }
            catch
            {
                hash = new Random().NextDouble().ToString();
            }
            Interlocked.Decrement(ref m_current_get_file_md5_thread_count);
            return hash;
        }

        /// <summary>
        /// Returns the lowercase two-digit hex MD5 of the string's UTF-8 bytes, the same format
        /// GetMD5HashFromFile produces; the version.xml signature uses it. Any exception yields a
        /// random double's text instead.
        /// </summary>
        string GetMD5HashFromString(string str)
        {
            try
            {
                MD5CryptoServiceProvider p_md5 = new MD5CryptoServiceProvider();
                byte[] result = Encoding.UTF8.GetBytes(str);
                byte[] output = p_md5.ComputeHash(result);
                StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < output.Length; i++)
                {
                    sb.Append(output[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return new Random().NextDouble().ToString();
            }
        }

        /// <summary>
        /// Tells whether a path resolves inside a folder. Both are made absolute, and the folder
        /// gets exactly one trailing separator, so "C:\g\patchX" is not taken as inside
        /// "C:\g\patch". The comparison ignores case. For example, ".\patch\..\x" resolves outside
        /// ".\patch" and returns false. An invalid path also returns false.
        /// </summary>
        private static bool isPathInsideFolder(string path, string folder_path)
        {
            try
            {
                string full_folder_path = Path.GetFullPath(folder_path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full_path = Path.GetFullPath(path);
                return full_path.StartsWith(full_folder_path, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region --------------------游戏运行时辅助接口------------------
        /// <summary>
        /// Frees the install before files are rewritten. It first kills whatever holds handles
        /// under .\content through releaseFileHandle, then kills any running process with one of
        /// four fixed names. Process.Kill does not wait for exit, so a process may still be closing
        /// when this returns.
        /// </summary>
        private void killTestGameProcess()
        {
            releaseFileHandle("\\content");
            foreach (Process process in Process.GetProcessesByName("ConquerorsBlade"))
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            foreach (Process process in Process.GetProcessesByName("proven_ground_client"))
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            foreach (Process process in Process.GetProcessesByName("CrashDumpUploader"))
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            foreach (Process process in Process.GetProcessesByName("GameGuard"))
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Runs an embedded handle-listing helper against one path under the working directory and
        /// kills each process the helper reports, except Explorer and this launcher. Any exception
        /// ends the method silently.
        /// </summary>
        private void releaseFileHandle(string file_name)
        {
            try
            {
                if (!File.Exists(".\\handle64.exe")
                    || GetMD5HashFromFile(".\\handle64.exe") != "89f845fc4898f2d47a3a81f0b57c60f1")
                {
                    if (File.Exists(".\\handle64.exe"))
                    {
                        File.Delete(".\\handle64.exe");
                    }
                    // The helper is rewritten from the embedded resource whenever it is missing or
                    // its MD5 differs from the fixed value, so the copy on disk is replaced by the
                    // embedded one.
                    Stream release_file = Assembly.GetExecutingAssembly().GetManifestResourceStream("Chaos.GameLauncher.handle64.exe");
                    byte[] temp_buffer = new byte[release_file.Length];
                    release_file.Read(temp_buffer, 0, temp_buffer.Length);
                    using (FileStream out_file = File.Create(".\\handle64.exe"))
                    {
                        out_file.Write(temp_buffer, 0, temp_buffer.Length);
                        out_file.Close();
                    }
                    release_file.Close();
                }
                if (File.Exists(".\\handle64.exe"))
                {
                    Process handle = new Process();
                    handle.StartInfo =
                    new ProcessStartInfo
                    {
                        FileName = Environment.CurrentDirectory + "\\handle64.exe",
                        Arguments = "\"" + Environment.CurrentDirectory + file_name + "\" /accepteula",
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    handle.Start();
                    string output = handle.StandardOutput.ReadToEnd();
                    handle.WaitForExit();
                    int self_pid = Process.GetCurrentProcess().Id;
                    // Matches the number after each "pid:" that is followed by whitespace. For
                    // example, "pid: 1234 type: File" yields 1234.
                    var pid_pattern = @"(?<=\s+pid:\s+)\b(\d+)\b(?=\s+)";
                    foreach (Match pid_match in Regex.Matches(output, pid_pattern))
                    {
                        int temp_pid;
                        if (int.TryParse(pid_match.Value, out temp_pid))
                        {
                            // GetProcessById throws for a process that has already exited. That
                            // exception ends the whole method through the empty catch, so any
                            // later PIDs are left alone.
                            Process temp_process = Process.GetProcessById(temp_pid);
                            if (!"explorer".Equals(temp_process.ProcessName, StringComparison.OrdinalIgnoreCase)
                                && temp_pid != self_pid
                                && !temp_process.HasExited)
                            {
                                temp_process.Kill();
                            }
                        }
                    }
                    // Gives the killed processes a moment to release their handles before the
                    // caller touches the files.
                    Thread.Sleep(500);
                }

            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region ---------------------版本检查辅助接口---------------------
        private bool parseVersionName(string version_name, out Version version)
        {
            string[] temp_array = version_name.Split(new char[] { '-' });
            if(temp_array.Length != 2)
            {
                version = new Version(0, 0, 0, 0);
                return false;
            }
            return Version.TryParse(temp_array[1], out version);
        }

        private bool parsePatchVersionName(string version_name, out Version version)
        {
            try
            {
                string[] temp_array = version_name.Split(new char[] { '-' });
                if (temp_array.Length != 2)
                {
                    version = new Version(0, 0, 0, 0);
                    return false;
                }
                temp_array = temp_array[1].Split(new string[] { "to" }, StringSplitOptions.None);
                if (temp_array.Length != 2)
                {
                    version = new Version(0, 0, 0, 0);
                    return false;
                }
                return Version.TryParse(temp_array[1], out version);
            }
            catch
            {
                version = new Version(0, 0, 0, 0);
                return false;
            }
        }

        /// <summary>
        /// Brings the hot patch folder in line with the hot patch list for the installed version.
        /// It fetches the list, deletes local files not on it, then downloads each listed file that
        /// is missing or has the wrong hash. It returns true on success. On failure it shows the
        /// sync error dialog and re-enables the buttons. A thread abort returns false without
        /// touching the UI.
        /// </summary>
        private bool syncHotpatch()
        {
            m_update_state_event?.Invoke(true, "sync_hot_patch");
            try
            {
                LogService.getSingleton().m_update_type = "update_hot_patch";
                LogService.getSingleton().m_current_version = m_version;
                //拉取hotpatch列表
                List<PatchInfo> temp_hot_patch_list = new List<PatchInfo>();
                int temp_try_index = 0;
                while (true)
                {
                    // Allows 11 attempts at the list, 500 ms apart, because the limit is checked
                    // before the counter is raised. The twelfth pass throws into the outer catch
                    // and ends in the error dialog.
                    if (temp_try_index > 10)
                    {
                        throw new Exception("Check Hot Patch Error");
                    }
                    temp_try_index++;
                    GC.Collect();
                    HttpWebRequest request = null;
                    HttpWebResponse response = null;
                    try
                    {
                        request = (HttpWebRequest)HttpWebRequest.Create(k_patch_list_http_type + "://" + k_patch_list_start_url + "/hot_patch_list" + k_patch_list_end_url);
                        // Uses the proxy from DownloadService when one is set. Otherwise the proxy
                        // is set to null, so the request connects directly instead of using the
                        // system default. Every request in this class repeats this pattern.
                        if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                        {
                            request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                            request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                        }
                        else
                        {
                            request.Proxy = null;
                        }
                        request.KeepAlive = false;
                        request.Timeout = 100000;
                        request.ReadWriteTimeout = 100000;
                        response = (HttpWebResponse)request.GetResponse();
                        Stream rsps_stream = response.GetResponseStream();
                        StreamReader patch_list_stream_reader = new StreamReader(rsps_stream);
                        while (!patch_list_stream_reader.EndOfStream)
                        {
                            string temp_patch_info_line = patch_list_stream_reader.ReadLine();
                            // Keeps only lines whose text contains the installed version string
                            // and that split into exactly three fields: file name, MD5 and size,
                            // e.g. "<name> <md5> 1048576". Lines with another field count are
                            // ignored. A non-numeric size throws, and the whole list is fetched
                            // again.
                            if (temp_patch_info_line.Contains(m_version))
                            {
                                string[] element = temp_patch_info_line.Split(new char[] { ' ' });
                                if (element.Length == 3)
                                {
                                    PatchInfo temp_patch_info = new PatchInfo();
                                    temp_patch_info.m_path = element[0];
                                    temp_patch_info.m_md5 = element[1];
                                    temp_patch_info.m_size = Int64.Parse(element[2]);
                                    temp_hot_patch_list.Add(temp_patch_info);
                                }
                            }
                        }
                        patch_list_stream_reader.Close();
                        rsps_stream.Close();
                        response.Close();
                        request.Abort();
                        break;
                    }
                    catch (Exception)
                    {
                        if (response != null)
                        {
                            response.Close();
                            response = null;
                        }
                        if (request != null)
                        {
                            request.Abort();
                            request = null;
                        }
                        Thread.Sleep(500);
                    }
                }
                //删除不在patch列表的hot文件
                string hotpatch_folder_path = ".\\content\\_hot_patch\\client\\";
                if (!Directory.Exists(hotpatch_folder_path))
                {
                    Directory.CreateDirectory(hotpatch_folder_path);
                }
                // Deletes every file in the hot patch folder whose name is not a listed entry, so
                // files for other versions are gone before anything downloads. Subfolders are not
                // touched.
                string[] files = Directory.GetFiles(hotpatch_folder_path);
                foreach (string temp_file_path in files)
                {
                    bool temp_find_it = false;
                    foreach (PatchInfo temp_patch_info in temp_hot_patch_list)
                    {
                        if (Path.GetFileName(temp_file_path) == temp_patch_info.m_path)
                        {
                            temp_find_it = true;
                            break;
                        }
                    }
                    if (!temp_find_it)
                    {
                        File.Delete(temp_file_path);
                    }
                }
                //下载更新hotpatch
                m_download_tick_enabled_event?.Invoke(true);//开启计时器
                m_download_percentage_event?.Invoke(true, "");
                int temp_total_patch_list_size = temp_hot_patch_list.Count;
                int temp_current_patch_list_size = 0;
                foreach (PatchInfo temp_patch_info in temp_hot_patch_list)
                {
                    m_download_percentage_event?.Invoke(true, temp_current_patch_list_size.ToString() + "/" + temp_total_patch_list_size.ToString());
                    string temp_local_file_path = hotpatch_folder_path + temp_patch_info.m_path;
                    // An entry whose name would resolve outside the hot patch folder is counted as
                    // done and skipped.
                    if (!isPathInsideFolder(temp_local_file_path, hotpatch_folder_path))
                    {
                        temp_current_patch_list_size++;
                        continue;
                    }
                    // A file is fetched only when it is absent or its hash differs. The hash goes
                    // through the cache, so an unchanged file is not read again.
                    if (!File.Exists(temp_local_file_path) || GetMD5HashFromFile(temp_local_file_path) != temp_patch_info.m_md5)
                    {
                        int temp_try_times = 0;
                        while (true)
                        {
                            // Allows 31 download attempts per file. A hash mismatch throws into
                            // the empty catch and loops. A non-zero download result, such as 3 for
                            // too little disk space or 1 for failed parts, ends the sync at once.
                            if (temp_try_times > 30)
                            {
                                goto sync_hot_patch_error;
                            }
                            temp_try_times++;
                            try
                            {
                                if (File.Exists(temp_local_file_path))
                                {
                                    File.Delete(temp_local_file_path);
                                }
                                // Hot patch files come from the game hosts, not the patch hosts.
                                List<string> temp_download_urls = getGameDownloadUrls();
                                string temp_server_md5;
                                if (downloadFileByMultiThread(temp_download_urls, true, temp_patch_info.m_path, temp_patch_info.m_size, temp_local_file_path, out temp_server_md5) != 0)
                                {
                                    goto sync_hot_patch_error;
                                }
                                if (temp_server_md5 != temp_patch_info.m_md5)
                                {
                                    throw new Exception(temp_local_file_path + " is not correct!");
                                }
                                break;
                            }
                            catch
                            {

                            }
                        }
                    }
                    temp_current_patch_list_size++;
                }
            }
            catch (ThreadAbortException)
            {
                return false;
            }
            catch (Exception e)
            {
                LogService.dumpError(e);
                goto sync_hot_patch_error;
            }
            finally
            {
                // Runs on every exit from the try, including the gotos to the error label, so the
                // speed meter is stopped on failure too.
                m_download_tick_enabled_event?.Invoke(false);//停止计时器
            }
            m_download_percentage_event?.Invoke(false, "");
            m_update_state_event?.Invoke(false, "");
            m_button_enabled_changed_event?.Invoke(true);
            // Statistics are sent only when this run actually downloaded something. The size is
            // converted from bytes to MB by dividing by 1024 twice, and the speed is that size
            // over m_download_time in seconds.
            if (LogService.getSingleton().m_download_size > 0 && LogService.getSingleton().m_download_time > 0)
            {
                LogService.getSingleton().m_download_size = LogService.getSingleton().m_download_size / 1024 / 1024;
                LogService.getSingleton().m_update_type = "update_hot_patch";
                LogService.getSingleton().m_current_version = m_version;
                LogService.getSingleton().m_download_speed = LogService.getSingleton().m_download_size / LogService.getSingleton().m_download_time;
                LogService.getSingleton().m_download_phase_size = 0;
                LogService.getSingleton().sendCheckPoint_UpdateGameInfo();
                LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("update_hot_patch_finish");
            }
            return true;
        // Shared failure exit, reached by goto from the download loop and from the general catch.
        sync_hot_patch_error:
            MessageService.showErrorMessage("sync_hot_patch_error", "update_error");
            m_download_percentage_event?.Invoke(false, "");
            m_update_state_event?.Invoke(false, "");
            m_start_game_button_and_check_for_update_button_state_event?.Invoke(false, true);
            m_button_enabled_changed_event?.Invoke(true);
            return false;
        }

        private void deleteNotExistsFilesInFolder(Dictionary<string, XmlNode> newest_version_deploy_info_file_map, string folder_path)
        {
            if(Directory.Exists(folder_path))
            {
                string[] files = Directory.GetFiles(folder_path);
                List<string> deploy_info_file_simple_name_list = new List<string>();
                foreach (XmlNode node in newest_version_deploy_info_file_map.Values)
                {
                    string file_path = "." + node["file_path"].InnerText;
                    if (file_path.StartsWith(folder_path))
                    {
                        string[] temp_str_array = Path.GetFileName(file_path).Split(new char[] { '.' });
                        deploy_info_file_simple_name_list.Add(temp_str_array[0]);
                    }
                }
                foreach(string file_path in files)
                {
                    if (File.Exists(file_path))
                    {
                        string[] temp_str_array = Path.GetFileName(file_path).Split(new char[] { '.' });
                        if (!deploy_info_file_simple_name_list.Contains(temp_str_array[0]))
                        {
                            if ((File.GetAttributes(file_path) & FileAttributes.ReadOnly) > 0)
                            {
                                File.SetAttributes(file_path, FileAttributes.Normal);
                            }
                            File.Delete(file_path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates every client file to newest_version_name and returns true on success. The steps
        /// are: extract the decoders, load the patch list, load the manifests, size the work, run
        /// the per-file threads, then apply the ".temp" files. Every failure jumps to one label
        /// that aborts the workers and shows a dialog chosen by m_is_update_failed. On success
        /// checkUpdate stores the new version; this method does not.
        /// </summary>
        private bool updateGame(string current_version_name, List<string> update_version_names, string newest_version_name)
        {
            LogService.getSingleton().m_update_type = "update_game";
            LogService.getSingleton().m_current_version = current_version_name;
            LogService.getSingleton().m_target_version = newest_version_name;

            // Clears failure state from an earlier run. m_is_update_failed holds the last non-zero
            // result any worker stored: 1 download error, 2 apply error, 3 disk full, 4 file in
            // use, 5 patch list error, or another non-zero value from tryUpdateFile or the
            // download helpers.
            m_is_update_failed_message = "";

            Interlocked.Exchange(ref m_is_update_failed, 0);

            DateTime start_time = DateTime.Now;
            lock (m_update_temp_file_list)
            {
                m_update_temp_file_list.Clear();
            }

            m_update_progress_changed_event?.Invoke(true, 0);
            m_update_state_event?.Invoke(true, "generating_mysterious_file");
            m_button_enabled_changed_event?.Invoke(false);

            try
            {
                if (File.Exists(".\\game_launcher_log.other"))
                {
                    File.Delete(".\\game_launcher_log.other");
                }
                LogService.getSingleton().startDump();
                LogService.getSingleton().outputLog("update begin");
                // Writes the two bundled delta decoders next to the launcher unless a copy with
                // the fixed MD5 is already there. tryPatch runs the second one for ".patch11"
                // files and the first for all other patches.
                if (!File.Exists(".\\xdelta3.exe")
                    || GetMD5HashFromFile(".\\xdelta3.exe") != "6498032fde8bc1fa275ddfc639bd2957")
                {
                    if (File.Exists(".\\xdelta3.exe"))
                    {
                        File.Delete(".\\xdelta3.exe");
                    }
                    Stream release_file = Assembly.GetExecutingAssembly().GetManifestResourceStream("Chaos.GameLauncher.xdelta3.exe");
                    byte[] temp_buffer = new byte[release_file.Length];
                    release_file.Read(temp_buffer, 0, temp_buffer.Length);
                    using (FileStream out_file = File.Create(".\\xdelta3.exe"))
                    {
                        out_file.Write(temp_buffer, 0, temp_buffer.Length);
                        out_file.Close();
                    }
                    release_file.Close();
                }
                if (!File.Exists(".\\xdelta3.0.11.exe")
                    || GetMD5HashFromFile(".\\xdelta3.0.11.exe") != "7ac21750e2032e5aeb681ac88460bdce")
                {
                    if (File.Exists(".\\xdelta3.0.11.exe"))
                    {
                        File.Delete(".\\xdelta3.0.11.exe");
                    }
                    Stream release_file = Assembly.GetExecutingAssembly().GetManifestResourceStream("Chaos.GameLauncher.xdelta3.0.11.exe");
                    byte[] temp_buffer = new byte[release_file.Length];
                    release_file.Read(temp_buffer, 0, temp_buffer.Length);
                    using (FileStream out_file = File.Create(".\\xdelta3.0.11.exe"))
                    {
                        out_file.Write(temp_buffer, 0, temp_buffer.Length);
                        out_file.Close();
                    }
                    release_file.Close();
                }

                m_update_state_event?.Invoke(true, "getting_patch_list");
                // Without a patch list that names the newest version the update cannot start. Code
                // 5 shows the patch-list error.
                if (!downloadPatchList(current_version_name, newest_version_name))
                {
                    Interlocked.Exchange(ref m_is_update_failed, 5);
                    goto download_or_apply_failed;
                }

                m_update_state_event?.Invoke(true, "deleting_useless_patches");
                try
                {
                    // Removes cached patches created more than one day before this update started.
                    // Failures are ignored so a locked file cannot stop the update.
                    if (Directory.Exists(".\\patch"))
                    {
                        var temp_files = Directory.GetFiles(".\\patch");
                        foreach (var temp_file in temp_files)
                        {
                            var delta_time = start_time - File.GetCreationTime(temp_file);
                            if (delta_time.TotalDays > 1)
                            {
                                File.Delete(temp_file);
                            }
                        }
                    }
                }
                catch
                {
                }

                m_update_state_event?.Invoke(true, "getting_current_version_info");
                XmlDocument version_info_deploy_info = null;
                // The installed version's manifest is fetched only when checkUpdate matched the
                // installed version to a listed name. Otherwise the old map stays empty: no file
                // is trusted on the manifest's word, and each one is checked against its bytes
                // instead.
                if (!string.IsNullOrWhiteSpace(current_version_name))
                {
                    Exception temp_last_exception = null;
                    int temp_index = -1;
                    int temp_change_path_need_failed_num = -1;
                    while (true)
                    {
                        // With k_use_awscdn set, the host flips to the other switchable CDN after
                        // every 16 failed passes, as k_change_cdn_path_need_failed_num describes.
                        if (k_use_awscdn)
                        {
                            if (temp_change_path_need_failed_num >= k_change_cdn_path_need_failed_num)
                            {
                                changeGameCdnPath();
                                temp_change_path_need_failed_num = -1;
                            }
                            temp_change_path_need_failed_num++;
                        }
                        // 52 requests are made, using indices 0 to 51, before the last exception
                        // is rethrown into the general catch, which reports code 1.
                        if (temp_index > 50)
                        {
                            if (temp_last_exception != null)
                            {
                                throw temp_last_exception;
                            }
                            else
                            {
                                throw new Exception("Load Old Deploy Info Error");
                            }
                        }
                        temp_index++;
                        GC.Collect();
                        HttpWebRequest request = null;
                        HttpWebResponse response = null;
                        try
                        {
                            // The attempt index picks the host, so without CDN flags the retries
                            // cycle through the primary and backup hosts in the pattern
                            // getGameDownloadUrl sets.
                            string temp_game_download_url = getGameDownloadUrl(temp_index);
                            request = (HttpWebRequest)HttpWebRequest.Create("https://" + temp_game_download_url + "/" + current_version_name + "/deploy_info.xml");
                            if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                            {
                                request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                                request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                            }
                            else
                            {
                                request.Proxy = null;
                            }
                            request.KeepAlive = false;
                            request.Timeout = 100000;
                            request.ReadWriteTimeout = 100000;
                            response = (HttpWebResponse)request.GetResponse();
                            Stream deploy_info_file = response.GetResponseStream();
                            version_info_deploy_info = new XmlDocument();
                            version_info_deploy_info.Load(deploy_info_file);
                            deploy_info_file.Close();
                            response.Close();
                            request.Abort();
                            break;
                        }
                        catch (Exception temp_exception)
                        {
                            if (response != null)
                            {
                                response.Close();
                                response = null;
                            }
                            if (request != null)
                            {
                                request.Abort();
                                request = null;
                            }
                            Thread.Sleep(1000);
                            if (temp_exception != null && temp_exception.Message != null)
                            {
                                LogService.getSingleton().outputLog("load old deploy info error:" + temp_exception.Message);
                            }
                            temp_last_exception = temp_exception;
                            version_info_deploy_info = null;
                        }
                    }
                }
                m_old_deploy_info_file_map.Clear();
                if (version_info_deploy_info != null)
                {
                    // Entries are keyed by their <file_path> text. A manifest that lists the same
                    // path twice makes Add throw, which fails the update with code 1.
                    foreach (XmlNode node in version_info_deploy_info["deploy_info"]["files"].ChildNodes)
                    {
                        m_old_deploy_info_file_map.Add(node["file_path"].InnerText, node);
                    }
                }

                m_update_state_event?.Invoke(true, "getting_version_info");
                m_download_percentage_event?.Invoke(true, "");
                // Loads the manifest of each candidate version in the order checkUpdate built:
                // mini versions in reverse of their list order, then the newest full version last.
                // That order is also the search order when a file must be fetched whole.
                int temp_version_index = 0;
                int temp_version_num = update_version_names.Count;
                m_update_deploy_info_file_map.Clear();
                foreach (string temp_update_version_name in update_version_names)
                {
                    m_download_percentage_event?.Invoke(true, temp_version_index.ToString() + "/" + temp_version_num.ToString());
                    XmlDocument temp_update_version_deploy_info = null;
                    Exception temp_last_exception = null;
                    int temp_index = -1;
                    int temp_change_path_need_failed_num = -1;
                    while (true)
                    {
                        if (k_use_awscdn)
                        {
                            if (temp_change_path_need_failed_num >= k_change_cdn_path_need_failed_num)
                            {
                                changeGameCdnPath();
                                temp_change_path_need_failed_num = -1;
                            }
                            temp_change_path_need_failed_num++;
                        }
                        if (temp_index > 50)
                        {
                            if (temp_last_exception != null)
                            {
                                throw temp_last_exception;
                            }
                            else
                            {
                                throw new Exception("Load Update Deploy Info Error");
                            }
                        }
                        temp_index++;
                        GC.Collect();
                        HttpWebRequest request = null;
                        HttpWebResponse response = null;
                        try
                        {
                            string temp_game_download_url = getGameDownloadUrl(temp_index);
                            request = (HttpWebRequest)HttpWebRequest.Create("https://" + temp_game_download_url + "/" + temp_update_version_name + "/deploy_info.xml");
                            if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                            {
                                request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                                request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                            }
                            else
                            {
                                request.Proxy = null;
                            }
                            request.KeepAlive = false;
                            request.Timeout = 100000;
                            request.ReadWriteTimeout = 100000;
                            response = (HttpWebResponse)request.GetResponse();
                            Stream deploy_info_file = response.GetResponseStream();
                            temp_update_version_deploy_info = new XmlDocument();
                            temp_update_version_deploy_info.Load(deploy_info_file);
                            deploy_info_file.Close();
                            response.Close();
                            request.Abort();
                            break;
                        }
                        catch (Exception temp_exception)
                        {
                            if (response != null)
                            {
                                response.Close();
                                response = null;
                            }
                            if (request != null)
                            {
                                request.Abort();
                                request = null;
                            }
                            Thread.Sleep(1000);
                            if (temp_exception != null && temp_exception.Message != null)
                            {
                                LogService.getSingleton().outputLog("load update deploy info " + temp_update_version_name + " error:" + temp_exception.Message);
                            }
                            temp_last_exception = temp_exception;
                        }
                    }
                    if (temp_update_version_deploy_info != null)
                    {
                        foreach (XmlNode node in temp_update_version_deploy_info["deploy_info"]["files"].ChildNodes)
                        {
                            if (!m_update_deploy_info_file_map.ContainsKey(temp_update_version_name))
                            {
                                m_update_deploy_info_file_map.Add(temp_update_version_name, new Dictionary<string, XmlNode>());
                            }
                            m_update_deploy_info_file_map[temp_update_version_name].Add(node["file_path"].InnerText, node);
                        }
                    }

                    temp_version_index++;
                }
                // The newest version's manifest defines the target file set. If it listed no files
                // there is no entry, and this lookup throws KeyNotFoundException into the general
                // catch.
                Dictionary<string, XmlNode> newest_version_deploy_info_file_map = m_update_deploy_info_file_map[newest_version_name];

                m_update_state_event?.Invoke(true, "deleting_useless_files");
                m_download_percentage_event?.Invoke(true, "");
                // Only these two folders are pruned, and only at their top level.
                deleteNotExistsFilesInFolder(newest_version_deploy_info_file_map, ".\\content\\_package\\client");
                deleteNotExistsFilesInFolder(newest_version_deploy_info_file_map, ".\\game\\x64\\Ship\\client");

                m_download_speed_changed_event?.Invoke(true, "");

                m_pause_button_visible_changed_event?.Invoke(true);

                //清空统计根据
                m_update_start_time = DateTime.Now;
                // Everything advance and the progress display read is reset here, just before the
                // first per-file thread starts, so the totals cover only this update.
                m_download_thread_pool.Clear();
                m_download_tick_enabled_event?.Invoke(true);//开启计时器
                m_error_file_path = "";

                Interlocked.Exchange(ref m_is_update_paused, 0);
                Interlocked.Exchange(ref m_downloaded_size, 0);
                Interlocked.Exchange(ref m_downloaded_size_sum, 0);
                Interlocked.Exchange(ref m_check_size, 0);
                Interlocked.Exchange(ref m_check_size_sum, 0);
                Interlocked.Exchange(ref m_current_update_thread_count, 0);
                Interlocked.Exchange(ref m_move_thread_count, 0);
                Interlocked.Exchange(ref m_current_patch_thread_count, 0);
                Interlocked.Exchange(ref m_current_merge_file_thread_count, 0);

                // The chain memo and the progress map are rebuilt for this run. The sizing pass
                // below fills the progress map before any thread runs, so the overall total is
                // known from the start.
                m_patch_info_cache.Clear();
                m_downloading_file_info_map.Clear();
                m_update_state_event?.Invoke(true, "calculating_patch_size");
                // Sizing pass. It predicts what each file will cost without touching the disk:
                // nothing if the installed manifest already has the newest hash, a patch chain
                // from the installed hash if one exists, or else a whole file plus an optional
                // chain. Only expected sizes are recorded here.
                foreach (XmlNode node in newest_version_deploy_info_file_map.Values)
                {
                    string temp_file_path = node["file_path"].InnerText;
                    // Debug symbol files and files under the tools, utility tools and schemas
                    // folders are never installed. The dispatch loop below applies the same
                    // filter.
                    if (temp_file_path.EndsWith(".pdb") || temp_file_path.StartsWith("\\tools\\") || temp_file_path.StartsWith("\\_utility_tools\\") || temp_file_path.StartsWith("\\_schemas\\"))
                    {
                        continue;
                    }
                    string temp_file_md5 = node["md5"].InnerText;
                    bool temp_file_server_only = false;
                    if (node["server_only"] != null)
                    {
                        bool.TryParse(node["server_only"].InnerText, out temp_file_server_only);
                    }
                    if (temp_file_server_only == true)
                    {
                        continue;
                    }
                    long temp_file_size = 0;
                    if (node["size"] != null)
                    {
                        long.TryParse(node["size"].InnerText, out temp_file_size);
                    }
                    bool patch_all = true;
                    XmlNode temp_old_version_node = null;
                    //看看老文件和新文件是否一样
                    if (m_old_deploy_info_file_map.TryGetValue(temp_file_path, out temp_old_version_node))
                    {
                        //老文件和新文件一样
                        if (temp_file_md5 == temp_old_version_node["md5"].InnerText)
                        {
                            continue;
                        }
                        //寻找patch
                        List<string> temp_patch_stack = new List<string>();
                        // When a chain exists from the installed hash, only its patches count
                        // toward the total, each keyed by its full patch path. The indexer form
                        // lets several files share one patch entry without throwing.
                        if (findPatchAndCache(temp_old_version_node["md5"].InnerText, temp_file_md5, temp_patch_stack))
                        {
                            foreach (string update_patch_path in temp_patch_stack)
                            {
                                PatchInfo temp_patch_info;
                                if (m_patch_list.TryGetValue(update_patch_path, out temp_patch_info))
                                {
                                    DownloadFileInfo temp_file_info = new DownloadFileInfo();
                                    temp_file_info.m_size = temp_patch_info.m_size;
                                    m_downloading_file_info_map[temp_patch_info.m_path] = temp_file_info;
                                }
                            }
                            patch_all = false;
                        }
                    }
                    // With no usable chain, the file will be fetched whole from the first
                    // candidate version that has it on the CDN. A chain from that version's hash
                    // to the newest one is added when the two differ. For example, if the newest
                    // manifest marks the file exists_on_cdn false and the full version has it with
                    // hash A rather than the newest hash B, the full file and the A→B patches are
                    // counted.
                    if (patch_all)
                    {
                        //遍历文件的所有版本
                        foreach (string temp_file_update_version_name in update_version_names)
                        {
                            XmlNode temp_update_version_node = null;
                            if (m_update_deploy_info_file_map[temp_file_update_version_name].TryGetValue(temp_file_path, out temp_update_version_node))
                            {
                                if (temp_update_version_node["exists_on_cdn"] == null
                                    || temp_update_version_node["exists_on_cdn"].InnerText == "true")
                                {
                                    //获取完整文件的大小
                                    string temp_full_file_path = temp_file_update_version_name + temp_file_path;
                                    string temp_update_version_file_md5 = temp_update_version_node["md5"].InnerText;
                                    long temp_full_file_size = 0;
                                    if (temp_update_version_node["size"] != null)
                                    {
                                        long.TryParse(temp_update_version_node["size"].InnerText, out temp_full_file_size);
                                    }
                                    DownloadFileInfo temp_file_info = new DownloadFileInfo();
                                    temp_file_info.m_size = temp_full_file_size;
                                    m_downloading_file_info_map.Add(temp_file_update_version_name + temp_file_path, temp_file_info);
                                    //如果MD5值不相同，需要下载整个文件
                                    if (temp_update_version_file_md5 != temp_file_md5)
                                    {
                                        //寻找patch
                                        List<string> temp_patch_stack = new List<string>();
                                        if (findPatchAndCache(temp_update_version_file_md5, temp_file_md5, temp_patch_stack))
                                        {
                                            foreach (string update_patch_path in temp_patch_stack)
                                            {
                                                PatchInfo temp_patch_info;
                                                if (m_patch_list.TryGetValue(update_patch_path, out temp_patch_info))
                                                {
                                                    DownloadFileInfo temp_patch_file_info = new DownloadFileInfo();
                                                    temp_patch_file_info.m_size = temp_patch_info.m_size;
                                                    m_downloading_file_info_map[temp_patch_info.m_path] = temp_patch_file_info;
                                                }
                                                temp_file_info.m_patch_paths.Add(update_patch_path);
                                            }
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }

                m_update_state_event?.Invoke(true, "updating_files");
                // Dispatch pass over the same manifest. Before each file it waits until fewer than
                // 10 workers are running and the update is not paused, and it stops as soon as any
                // worker has recorded a failure.
                foreach (XmlNode node in newest_version_deploy_info_file_map.Values)
                {
                    //检查是否需要阻塞
                    while (true)
                    {
                        long temp_current_update_thread_count = Interlocked.Read(ref m_current_update_thread_count);
                        long temp_is_update_paused = Interlocked.Read(ref m_is_update_paused);
                        if (temp_current_update_thread_count <= m_update_thread_count - 1
                            && temp_is_update_paused != 1)
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(1000);
                        }
                    }

                    //产生错误终端退出
                    if (Interlocked.Read(ref m_is_update_failed) != 0)
                    {
                        break;
                    }

                    //获取文件信息
                    string file_path = node["file_path"].InnerText;
                    if (file_path.EndsWith(".pdb") || file_path.StartsWith("\\tools\\") || file_path.StartsWith("\\_utility_tools\\") || file_path.StartsWith("\\_schemas\\"))
                    {
                        continue;
                    }
                    //获取md5
                    string file_md5 = node["md5"].InnerText;
                    //获取server_only_tag
                    bool temp_file_server_only = false;
                    if (node["server_only"] != null)
                    {
                        bool.TryParse(node["server_only"].InnerText, out temp_file_server_only);
                    }

                    //获取文件大小
                    long file_size = 0;
                    if (node["size"] != null)
                    {
                        Int64.TryParse(node["size"].InnerText, out file_size);
                    }
                    //根据路径获取客户端文件相对路径
                    string local_file_path = "." + file_path;
                    // Manifest paths are appended to "." and must stay inside the working
                    // directory; any other entry is skipped.
                    if (!isPathInsideFolder(local_file_path, "."))
                    {
                        continue;
                    }
                    // Server-only files get no worker, so they are neither checked nor downloaded.
                    if (temp_file_server_only == false)
                    {
                        //获取文件是否在cdn上存在
                        bool temp_file_exists_on_cdn = false;
                        if (node["exists_on_cdn"] == null
                            || node["exists_on_cdn"].InnerText == "true")
                        {
                            temp_file_exists_on_cdn = true;
                        }

                        //获取文件有效性校验
                        string local_file_old_md5 = "";
                        string local_file_correct_md5 = "";
                        XmlNode local_file_node = null;
                        // If the installed manifest already has the newest hash, an existing file
                        // is trusted without hashing and skipped. If it has another hash, that
                        // hash is taken as the file's real content (local_file_correct_md5), so
                        // the worker can look for a chain without reading the file.
                        if (File.Exists(local_file_path))
                        {
                            lock (m_old_deploy_info_file_map)
                            {
                                if (m_old_deploy_info_file_map.TryGetValue(file_path, out local_file_node))
                                {
                                    if (file_md5 == local_file_node["md5"].InnerText)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        local_file_correct_md5 = local_file_node["md5"].InnerText;
                                        local_file_old_md5 = local_file_node["md5"].InnerText;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // For a missing file the installed hash is still kept in
                            // local_file_old_md5. The ".temp" branch uses it to mark patches
                            // already in .\patch as complete.
                            lock (m_old_deploy_info_file_map)
                            {
                                if (m_old_deploy_info_file_map.TryGetValue(file_path, out local_file_node))
                                {
                                    local_file_old_md5 = local_file_node["md5"].InnerText;
                                }
                            }
                        }
                        // The folder is created here, on the dispatch thread, so downloads into
                        // ".temp" files have a directory to land in.
                        string local_file_dir_path = Path.GetDirectoryName(local_file_path);
                        if (!Directory.Exists(local_file_dir_path))
                        {
                            Directory.CreateDirectory(local_file_dir_path);
                        }

                        // Per-file worker. It first accepts a file that already has the newest
                        // hash. Otherwise it loops over the on-disk states (target file, ".temp",
                        // ".temp.temp") and tries to reach the newest hash by patching, falling
                        // through to redownload when patching is not possible. Each return path,
                        // and the end of the redownload block, lowers
                        // m_current_update_thread_count once.
                        Thread temp_thread = new Thread(() =>
                        {
                            //检查文件是否完整,计算md5是否耗时？
                            if (String.IsNullOrWhiteSpace(local_file_correct_md5)
                                && GetMD5HashFromFile(local_file_path) == file_md5)
                            {
                                lock (m_downloading_file_info_map)
                                {
                                    foreach (string update_version_name in update_version_names)
                                    {
                                        DownloadFileInfo temp_file_info;
                                        if (m_downloading_file_info_map.TryGetValue(update_version_name + file_path, out temp_file_info))
                                        {
                                            temp_file_info.m_downloaded_size = temp_file_info.m_size;
                                            foreach (string patch_path in temp_file_info.m_patch_paths)
                                            {
                                                DownloadFileInfo temp_patch_file_info;
                                                if (m_downloading_file_info_map.TryGetValue(patch_path, out temp_patch_file_info))
                                                {
                                                    temp_patch_file_info.m_downloaded_size = temp_patch_file_info.m_size;
                                                }
                                            }
                                        }
                                    }
                                }
                                Interlocked.Decrement(ref m_current_update_thread_count);
                                return;
                            }
                            LogService.getSingleton().outputLog("check_point1" + file_path);
                            while (true)
                            {
                                // The target exists: take its hash, trusted or computed, and patch
                                // it toward the newest hash. A tryUpdateFile result of 10 means
                                // patching kept failing or had no usable source, so the file is
                                // deleted and fetched whole.
                                if (File.Exists(local_file_path))
                                {
                                    LogService.getSingleton().outputLog("check_point2" + file_path);
                                    string local_file_md5 = "";
                                    if (String.IsNullOrWhiteSpace(local_file_correct_md5))
                                    {
                                        local_file_md5 = GetMD5HashFromFile(local_file_path);
                                    }
                                    else
                                    {
                                        local_file_md5 = local_file_correct_md5;
                                    }
                                    List<string> temp_patch_stack = new List<string>();
                                    if (findPatchAndCache(local_file_md5, file_md5, temp_patch_stack))
                                    {
                                        LogService.getSingleton().outputLog("check_point3" + file_path);
                                        long temp_result = tryUpdateFile(newest_version_name + file_path
                                            , file_size
                                            , file_md5
                                            , local_file_path
                                            , local_file_md5
                                            , temp_file_exists_on_cdn);
                                        if (temp_result == 10)
                                        {
                                            LogService.getSingleton().outputLog("check_point4" + file_path);
                                            if ((File.GetAttributes(local_file_path) & FileAttributes.ReadOnly) > 0)
                                            {
                                                File.SetAttributes(local_file_path, FileAttributes.Normal);
                                            }
                                            File.Delete(local_file_path);
                                            break;
                                        }
                                        if (temp_result != 0)
                                        {
                                            Interlocked.Exchange(ref m_is_update_failed, temp_result);
                                        }
                                        Interlocked.Decrement(ref m_current_update_thread_count);
                                        return;
                                    }
                                    else
                                    {
                                        // With no chain from the file's current hash, the file is
                                        // deleted and fetched whole. The delete is tried up to 11
                                        // times, 10 ms apart, clearing read-only first. If it
                                        // still fails, the update fails with code 4 and shows this
                                        // path.
                                        LogService.getSingleton().outputLog("check_point2.2" + file_path);
                                        int retry_count = 0;
                                        while (true)
                                        {
                                            try
                                            {
                                                if ((File.GetAttributes(local_file_path) & FileAttributes.ReadOnly) > 0)
                                                {
                                                    File.SetAttributes(local_file_path, FileAttributes.Normal);
                                                }
                                                File.Delete(local_file_path);
                                                break;
                                            }
                                            catch
                                            {
                                                retry_count++;
                                                if (retry_count > 10)
                                                {
                                                    m_error_file_path = local_file_path;
                                                    Interlocked.Exchange(ref m_is_update_failed, 4);
                                                    Interlocked.Decrement(ref m_current_update_thread_count);
                                                    return;
                                                }
                                                else
                                                {
                                                    Thread.Sleep(10);
                                                }
                                            }
                                        }
                                        goto redownload;
                                    }
                                }
                                else if (File.Exists(local_file_path + ".temp"))
                                {
                                    LogService.getSingleton().outputLog("check_point4.1" + file_path);
                                    // Only a ".temp" exists, left by an earlier run or step. If it
                                    // already has the newest hash it is queued for applyFiles. Its
                                    // entries are marked complete, along with the patches from the
                                    // installed hash that are already in .\patch.
                                    string temp_file_md5 = GetMD5HashFromFile(local_file_path + ".temp");
                                    if (temp_file_md5 == file_md5)
                                    {
                                        LogService.getSingleton().outputLog("check_point4.2" + file_path);
                                        lock (m_update_temp_file_list)
                                        {
                                            if (!m_update_temp_file_list.Contains(local_file_path))
                                            {
                                                m_update_temp_file_list.Add(local_file_path);
                                            }
                                        }
                                        lock (m_downloading_file_info_map)
                                        {
                                            foreach (string update_version_name in update_version_names)
                                            {
                                                DownloadFileInfo temp_file_info;
                                                if (m_downloading_file_info_map.TryGetValue(update_version_name + file_path, out temp_file_info))
                                                {
                                                    temp_file_info.m_downloaded_size = temp_file_info.m_size;
                                                    foreach (string patch_path in temp_file_info.m_patch_paths)
                                                    {
                                                        DownloadFileInfo temp_patch_file_info;
                                                        if (m_downloading_file_info_map.TryGetValue(patch_path, out temp_patch_file_info))
                                                        {
                                                            temp_patch_file_info.m_downloaded_size = temp_patch_file_info.m_size;
                                                        }
                                                    }
                                                }
                                            }
                                            if (!string.IsNullOrWhiteSpace(local_file_old_md5))
                                            {
                                                List<string> temp_patch_stack = new List<string>();
                                                if (findPatchAndCache(local_file_old_md5, file_md5, temp_patch_stack))
                                                {
                                                    foreach (string patch_path in temp_patch_stack)
                                                    {
                                                        PatchInfo temp_patch_info;
                                                        if (m_patch_list.TryGetValue(patch_path, out temp_patch_info)
                                                            && File.Exists(".\\patch\\" + patch_path))
                                                        {
                                                            DownloadFileInfo temp_patch_file_info;
                                                            if (m_downloading_file_info_map.TryGetValue(temp_patch_info.m_path, out temp_patch_file_info))
                                                            {
                                                                temp_patch_file_info.m_downloaded_size = temp_patch_file_info.m_size;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        Interlocked.Decrement(ref m_current_update_thread_count);
                                        LogService.getSingleton().outputLog("check_point4.3r" + file_path);
                                        return;
                                    }
                                    else
                                    {
                                        LogService.getSingleton().outputLog("check_point4.4" + file_path);
                                        // Otherwise the ".temp" itself is patched forward.
                                        // tryUpdateFile then writes to ".temp.temp", and on
                                        // success that file is moved back over ".temp". With no
                                        // chain from the ".temp" hash the loop ends, and the
                                        // redownload step's tryUpdateFile deletes the stale
                                        // ".temp" before fetching.
                                        List<string> temp_patch_stack = new List<string>();
                                        if (findPatchAndCache(temp_file_md5, file_md5, temp_patch_stack))
                                        {
                                            LogService.getSingleton().outputLog("check_point4.5" + file_path);
                                            long temp_result = tryUpdateFile(newest_version_name + file_path
                                                , file_size
                                                , file_md5
                                                , local_file_path + ".temp"
                                                , temp_file_md5
                                                , temp_file_exists_on_cdn);
                                            if (temp_result == 10)
                                            {
                                                LogService.getSingleton().outputLog("check_point4.6" + file_path);
                                                if ((File.GetAttributes(local_file_path + ".temp") & FileAttributes.ReadOnly) > 0)
                                                {
                                                    File.SetAttributes(local_file_path + ".temp", FileAttributes.Normal);
                                                }
                                                File.Delete(local_file_path + ".temp");
                                                break;
                                            }
                                            else if (temp_result != 0)
                                            {
                                                Interlocked.Exchange(ref m_is_update_failed, temp_result);

                                            }
                                            else
                                            {
                                                moveFile(local_file_path + ".temp.temp", local_file_path + ".temp");
                                                lock (m_update_temp_file_list)
                                                {
                                                    if (!m_update_temp_file_list.Contains(local_file_path))
                                                    {
                                                        m_update_temp_file_list.Add(local_file_path);
                                                    }
                                                }
                                            }
                                            Interlocked.Decrement(ref m_current_update_thread_count);
                                            LogService.getSingleton().outputLog("check_point4.7r" + file_path);
                                            return;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                else if (File.Exists(local_file_path + ".temp.temp"))
                                {
                                    LogService.getSingleton().outputLog("check_point4.8" + file_path);
                                    // Only a ".temp.temp" remains, as after an interrupted move;
                                    // it is renamed to ".temp" and the loop checks the states
                                    // again.
                                    moveFile(local_file_path + ".temp.temp", local_file_path + ".temp");
                                }
                                else
                                {
                                    break;
                                }
                            }

                        redownload:
                            LogService.getSingleton().outputLog("redownload" + file_path);
                            // Whole-file fetch. It walks the candidate versions in order and uses
                            // the first one that has this file on the CDN. The
                            // "detect_broken_file" state is shown when the installed version is at
                            // or past that version, since the file should then already have been
                            // intact.
                            foreach (string update_version_name in update_version_names)
                            {
                                XmlNode temp_update_version_node;
                                if (m_update_deploy_info_file_map[update_version_name].TryGetValue(file_path, out temp_update_version_node))
                                {
                                    if (temp_update_version_node["exists_on_cdn"] == null
                                        || temp_update_version_node["exists_on_cdn"].InnerText == "true")
                                    {
                                        if (current_version_name != "")
                                        {
                                            try
                                            {
                                                Version temp_current_version_name;
                                                Version temp_update_version_name_tag;
                                                if (parseVersionName(current_version_name, out temp_current_version_name) && parseVersionName(update_version_name, out temp_update_version_name_tag))
                                                {
                                                    if (temp_current_version_name >= temp_update_version_name_tag)
                                                    {
                                                        m_update_state_event?.Invoke(true, "detect_broken_file");
                                                    }
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                        //获取完整文件信息
                                        string temp_full_file_path = update_version_name + file_path;
                                        string temp_update_version_file_md5 = temp_update_version_node["md5"].InnerText;
                                        long temp_full_file_size = 0;
                                        if (temp_update_version_node["size"] != null)
                                        {
                                            long.TryParse(temp_update_version_node["size"].InnerText, out temp_full_file_size);
                                        }
                                        //下载完后文件检查
                                        long temp_result = tryUpdateFile(temp_full_file_path
                                            , temp_full_file_size
                                            , temp_update_version_file_md5
                                            , local_file_path
                                            , ""
                                            , true);
                                        //更新错误，直接中止更新
                                        if (temp_result != 0)
                                        {
                                            Interlocked.Exchange(ref m_is_update_failed, temp_result);
                                            break;
                                        }
                                        //如果当前文件md5不符合完整文件的md5
                                        else if (temp_update_version_file_md5 != file_md5)
                                        {
                                            // When the fetched version is not the newest, the
                                            // ".temp" is patched on to the newest hash. A result
                                            // of 10 discards it and starts the whole fetch again,
                                            // and a missing ".temp" also restarts it.
                                            if (File.Exists(local_file_path + ".temp"))
                                            {
                                                temp_result = tryUpdateFile(newest_version_name + file_path
                                                    , file_size
                                                    , file_md5
                                                    , local_file_path + ".temp"
                                                    , temp_update_version_file_md5
                                                    , temp_file_exists_on_cdn);
                                                if (temp_result != 0)
                                                {
                                                    if (temp_result == 10)
                                                    {
                                                        LogService.getSingleton().outputLog("check_point5" + file_path);
                                                        if ((File.GetAttributes(local_file_path + ".temp") & FileAttributes.ReadOnly) > 0)
                                                        {
                                                            File.SetAttributes(local_file_path + ".temp", FileAttributes.Normal);
                                                        }
                                                        File.Delete(local_file_path + ".temp");
                                                        goto redownload;
                                                    }
                                                    else
                                                    {
                                                        Interlocked.Exchange(ref m_is_update_failed, temp_result);
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    LogService.getSingleton().outputLog("check_point6" + file_path);
                                                    moveFile(local_file_path + ".temp.temp", local_file_path + ".temp");
                                                }
                                            }
                                            else
                                            {
                                                LogService.getSingleton().outputLog("check_point7" + file_path);
                                                goto redownload;
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                            Interlocked.Decrement(ref m_current_update_thread_count);
                        });
                        // The count is raised before Start so the wait loop below can never see
                        // zero while a thread is about to run.
                        Interlocked.Increment(ref m_current_update_thread_count);
                        m_download_thread_pool.Add(temp_thread);
                        temp_thread.IsBackground = true;
                        temp_thread.Start();
                    }
                }

                //产生错误直接退出
                if (Interlocked.Read(ref m_is_update_failed) != 0)
                {
                    goto download_or_apply_failed;
                }
                //等待线程
                long current_update_thread_count = Interlocked.Read(ref m_current_update_thread_count);
                // Polls once a second until every per-file worker has exited, leaving early on the
                // first recorded failure.
                while (current_update_thread_count != 0)
                {
                    Thread.Sleep(1000);
                    current_update_thread_count = Interlocked.Read(ref m_current_update_thread_count);
                    if (Interlocked.Read(ref m_is_update_failed) != 0)
                    {
                        goto download_or_apply_failed;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                return false;
            }
            catch (Exception e)
            {
                // Builds the download error text: the message of the exception and of each inner
                // exception, one per line, followed by the outer stack trace.
                String error_info = "";
                Exception temp_exception = e;
                do
                {
                    if (temp_exception.Message != null)
                    {
                        error_info = error_info + temp_exception.Message + "\r\n";
                    }
                    temp_exception = temp_exception.InnerException;
                }
                while (temp_exception != null);
                if (e.StackTrace != null)
                {
                    error_info += e.StackTrace;
                }
                m_is_update_failed_message = error_info;
                LogService.dumpError(e);
                Interlocked.Exchange(ref m_is_update_failed, 1);
                goto download_or_apply_failed;
            }

            //停止速度计
            m_download_tick_enabled_event?.Invoke(false);
            //应用
            try
            {
                // These two calls have no null check, so both events must be assigned by the time
                // the update applies.
                m_download_speed_changed_event.Invoke(false, "");
                m_download_percentage_event.Invoke(true, "");
                m_update_state_event?.Invoke(true, "applying_update");
                // Moves every queued ".temp" into place while holding the list's lock, so no late
                // writer changes the list during iteration. A failed move makes applyFiles write
                // apply_failed.other and throw; the catch maps that to code 2.
                lock (m_update_temp_file_list)
                {
                    applyFiles(m_update_temp_file_list, newest_version_name);
                }
                // Leftover temporary files are removed only after a complete apply.
                deleteTempFiles();
            }
            catch (ThreadAbortException)
            {
                return false;
            }
            catch (Exception e)
            {
                LogService.dumpError(e);
                Interlocked.Exchange(ref m_is_update_failed, 2);
                goto download_or_apply_failed;
            }

            LogService.getSingleton().outputLog("update finished");
            LogService.getSingleton().stopDump();
            LogService.getSingleton().dumpLog();
            m_pause_button_visible_changed_event?.Invoke(false);
            m_download_speed_changed_event?.Invoke(false, "");
            m_update_state_event?.Invoke(false, "");
            m_download_percentage_event?.Invoke(false, "");
            m_update_progress_changed_event?.Invoke(false, 1);
            m_button_enabled_changed_event?.Invoke(true);
            Console.WriteLine("update finished");

            // Same statistics upload as in syncHotpatch, tagged as a full game update with both
            // version names.
            if (LogService.getSingleton().m_download_size > 0 && LogService.getSingleton().m_download_time > 0)
            {
                LogService.getSingleton().m_update_type = "update_game";
                LogService.getSingleton().m_current_version = current_version_name;
                LogService.getSingleton().m_target_version = newest_version_name;
                LogService.getSingleton().m_download_size = LogService.getSingleton().m_download_size / 1024 / 1024;
                LogService.getSingleton().m_download_speed = LogService.getSingleton().m_download_size / LogService.getSingleton().m_download_time;
                LogService.getSingleton().m_download_phase_size = 0;
                LogService.getSingleton().sendCheckPoint_UpdateGameInfo();
                LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("update_game_finished");
            }

            return true;
        // Failure exit for every goto above. It stops the meter and the log dump, aborts any
        // per-file worker still alive, restores the buttons and shows one dialog chosen by
        // m_is_update_failed. Values outside 1–5 get only the taskbar error.
        download_or_apply_failed:
            m_download_tick_enabled_event?.Invoke(false);
            //关闭日志文件
            LogService.getSingleton().stopDump();
            //停止线程池
            foreach (Thread temp_thread in m_download_thread_pool)
            {
                if (temp_thread.IsAlive)
                {
                    temp_thread.Abort();
                }
            }
            m_pause_button_visible_changed_event?.Invoke(false);
            m_download_speed_changed_event?.Invoke(false, "");
            m_update_state_event?.Invoke(false, "");
            m_download_percentage_event?.Invoke(false, "");
            m_update_progress_changed_event?.Invoke(false, 1);
            m_button_enabled_changed_event?.Invoke(true);
            m_start_game_button_and_check_for_update_button_state_event?.Invoke(false, true);
            long temp_is_update_failed = Interlocked.Read(ref m_is_update_failed);
            if (temp_is_update_failed == 1)
            {
                MessageService.showErrorMessage("download_update_error", "update_error", "\r\n" + m_is_update_failed_message);
            }
            else if (temp_is_update_failed == 2)
            {
                MessageService.showErrorMessage("apply_update_error", "update_error");
            }
            else if (temp_is_update_failed == 3)
            {
                MessageService.showErrorMessage("disk_full_error", "update_error");
            }
            else if (temp_is_update_failed == 4)
            {
                MessageService.showErrorMessage("file_occupy_error", "update_error", "\r\n" + m_error_file_path);
            }
            else if (temp_is_update_failed == 5)
            {
                MessageService.showErrorMessage("download_patch_list_error", "update_error");
            }
            MessageService.showTaskbarError();
            return false;
        }

        /// <summary>
        /// Replaces target_file with source_file. The target is deleted first, after clearing
        /// read-only, then the source is moved over. If the source is missing, the target is still
        /// deleted and nothing replaces it. A cached hash for the source moves to the target's key,
        /// so the moved file is not hashed again. m_move_thread_count is raised for the duration,
        /// including when the method rethrows, for waitForMoveFinished.
        /// </summary>
        private void moveFile(string source_file, string target_file)
        {
            Interlocked.Increment(ref m_move_thread_count);
            try
            {
                if (File.Exists(target_file))
                {
                    if ((File.GetAttributes(target_file) & FileAttributes.ReadOnly) > 0)
                    {
                        File.SetAttributes(target_file, FileAttributes.Normal);
                    }
                    File.Delete(target_file);
                    Thread.Sleep(10);
                }
                if (File.Exists(source_file))
                {
                    File.Move(source_file, target_file);
                    lock (m_file_md5_info_map)
                    {
                        FileMD5Info temp_md5 = null;
                        if (m_file_md5_info_map.TryGetValue(source_file, out temp_md5))
                        {
                            if (m_file_md5_info_map.ContainsKey(target_file))
                            {
                                m_file_md5_info_map.Remove(target_file);
                            }
                            m_file_md5_info_map.Add(target_file, temp_md5);
                            m_file_md5_info_map.Remove(source_file);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Interlocked.Decrement(ref m_move_thread_count);
                throw e;
            }
            Interlocked.Decrement(ref m_move_thread_count);
        }


        /// <summary>
        /// Puts each listed file's ".temp", then its ".temp.temp", over the file itself. Each move
        /// is tried up to 11 times with no pause between tries. Paths that still fail are written
        /// to .\apply_failed.other, and the method throws. checkUpdate reads that file on its next
        /// run and calls this method again with the saved list.
        /// </summary>
        private void applyFiles(List<String> file_list, string newest_version_name)
        {
            List<string> failed_file_paths = new List<string>();
            foreach (String file_path in file_list)
            {
                if (File.Exists(file_path + ".temp"))
                {
                    int retry_count = 0;
                    while (true)
                    {
                        try
                        {
                            moveFile(file_path + ".temp", file_path);
                            break;
                        }
                        catch
                        {
                            retry_count++;
                            if (retry_count > 10)
                            {
                                failed_file_paths.Add(file_path);
                                break;
                            }
                        }
                    }
                }
                // The ".temp.temp" is moved second, so when both siblings exist it is the one left
                // in place.
                if (File.Exists(file_path + ".temp.temp"))
                {
                    int retry_count = 0;
                    while (true)
                    {
                        try
                        {
                            moveFile(file_path + ".temp.temp", file_path);
                            break;
                        }
                        catch
                        {
                            retry_count++;
                            if (retry_count > 10)
                            {
                                failed_file_paths.Add(file_path);
                                break;
                            }
                        }
                    }
                }
            }
            if (failed_file_paths.Count > 0)
            {
                // The record is truncated before writing. Its first line is the version name,
                // followed by one target path per line.
                using (FileStream file_stream = File.Open(".\\apply_failed.other", FileMode.OpenOrCreate))
                {
                    StreamWriter stream_writer = new StreamWriter(file_stream);
                    file_stream.SetLength(0);
                    stream_writer.WriteLine(newest_version_name);
                    foreach (string file_path in failed_file_paths)
                    {
                        stream_writer.WriteLine(file_path);
                    }
                    stream_writer.Flush();
                    file_stream.Close();
                }
                throw new Exception("Delete or Move File Error");
            }
        }

        /// <summary>
        /// Deletes every file whose path text contains "temp" at the top level of the two client
        /// folders. Directory.GetFiles throws when a folder is missing; updateGame reports that as
        /// code 2.
        /// </summary>
        private void deleteTempFiles()
        {
            string[] temp_package_folder_file_paths = Directory.GetFiles(".\\content\\_package\\client");
            foreach (String file_path in temp_package_folder_file_paths)
            {
                if (file_path.Contains("temp"))
                {
                    if ((File.GetAttributes(file_path) & FileAttributes.ReadOnly) > 0)
                    {
                        File.SetAttributes(file_path, FileAttributes.Normal);
                    }
                    File.Delete(file_path);
                    Thread.Sleep(10);
                }
            }

            string[] temp_game_folder_file_paths = Directory.GetFiles(".\\game\\x64\\Ship\\client");
            foreach (String file_path in temp_game_folder_file_paths)
            {
                if (file_path.Contains("temp"))
                {
                    if ((File.GetAttributes(file_path) & FileAttributes.ReadOnly) > 0)
                    {
                        File.SetAttributes(file_path, FileAttributes.Normal);
                    }
                    File.Delete(file_path);
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Starts the check on a background thread. The thread first finishes a failed apply
        /// recorded in apply_failed.other, then reads the full and mini version lists. It then
        /// starts either updateGame or syncHotpatch on another background thread. force clears the
        /// hash cache and stops the installed version from being matched to a listed name, so every
        /// file is checked against its bytes.
        /// </summary>
        public void checkUpdate(bool force = false)
        {
            if (force)
            {
                lock (m_file_md5_info_map)
                {
                    m_file_md5_info_map.Clear();
                }
            }
            LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("start_fetch_patch_list");
            m_check_update_thread = new Thread(() =>
            {
                // Recovery from an interrupted apply. It reads the version name and the paths up
                // to the first blank line, repeats the moves, and on success stores that version
                // and deletes the record. If the moves fail, the error is shown and the check ends
                // without looking for updates.
                if (File.Exists(".\\apply_failed.other"))
                {
                    m_update_state_event?.Invoke(true, "applying_update");
                    m_button_enabled_changed_event?.Invoke(false);
                    string recovery_version = "";
                    List<string> recovery_file_paths = new List<string>();
                    using (FileStream file_stream = File.Open(".\\apply_failed.other", FileMode.Open))
                    {
                        StreamReader stream_reader = new StreamReader(file_stream);
                        recovery_version = stream_reader.ReadLine();
                        string file_path = stream_reader.ReadLine();
                        while (!String.IsNullOrWhiteSpace(file_path))
                        {
                            recovery_file_paths.Add(file_path);
                            file_path = stream_reader.ReadLine();
                        }
                        file_stream.Close();
                    }
                    try
                    {
                        applyFiles(recovery_file_paths, recovery_version);
                        deleteTempFiles();
                        Version recovery_version_tag;
                        parseVersionName(recovery_version, out recovery_version_tag);
                        m_version = recovery_version_tag.ToString();
                        File.Delete(".\\apply_failed.other");
                        m_update_state_event.Invoke(false, "");
                        m_button_enabled_changed_event?.Invoke(true);
                    }
                    catch (ThreadAbortException)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                        m_update_state_event.Invoke(false, "");
                        m_button_enabled_changed_event?.Invoke(true);
                        MessageService.showErrorMessage("apply_update_error", "update_error");
                        return;
                    }
                }
                m_update_state_event.Invoke(true, "checking_for_update");
                m_start_game_button_and_check_for_update_button_state_event?.Invoke(true, false);
                m_button_enabled_changed_event?.Invoke(false);
                try
                {
                    Exception temp_exception = null;
                    //获取客户端版本
                    Version current_client_version = new Version(0, 0, 0, 0);
                    // A failed parse (for example "" from a missing or altered version.xml) leaves
                    // parse_result false, which forces a full update below.
                    bool parse_result = Version.TryParse(m_version, out current_client_version);

                    string current_version_name = "";
                    List<string> update_version_names = new List<string>();

                    Version newest_full_version = null;
                    string newest_full_version_name = null;

                    Version newest_version = null;
                    string newest_version_name = null;

                    //获取完整版本文件列表
                    int temp_index = 0;
                    while (true)
                    {
                        // Allows six attempts at the full version list, 500 ms apart. The seventh
                        // pass throws with the last error as the inner exception.
                        if (temp_index > 5)
                        {
                            throw new Exception("Check Full Version Error", temp_exception);
                        }
                        temp_index++;
                        GC.Collect();
                        HttpWebRequest request = null;
                        HttpWebResponse response = null;
                        try
                        {
                            request = (HttpWebRequest)HttpWebRequest.Create(k_patch_list_http_type + "://" + k_patch_list_start_url + "/version_list" + k_patch_list_end_url);
                            if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                            {
                                request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                                request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                            }
                            else
                            {
                                request.Proxy = null;
                            }
                            request.KeepAlive = false;
                            request.Timeout = 100000;
                            request.ReadWriteTimeout = 100000;
                            response = (HttpWebResponse)request.GetResponse();
                            Stream rsps_stream = response.GetResponseStream();
                            StreamReader version_list_stream_reader = new StreamReader(rsps_stream);
                            while (!version_list_stream_reader.EndOfStream)
                            {
                                string temp_version_name = version_list_stream_reader.ReadLine().Split(new char[] { ' ' })[0].Replace(".zip", "");
                                Version temp_version;
                                if (parseVersionName(temp_version_name, out temp_version))
                                {
                                    if (temp_version <= k_debug_download_version)
                                    {
                                        if (newest_full_version_name == null || temp_version > newest_full_version)
                                        {
                                            newest_full_version_name = temp_version_name;
                                            newest_full_version = temp_version;
                                            newest_version_name = temp_version_name;
                                            newest_version = temp_version;
                                        }
                                    }
                                    // The listed name whose version text equals the installed
                                    // version becomes current_version_name, unless forced.
                                    // updateGame loads that version's manifest so it can skip
                                    // unchanged files.
                                    if (temp_version.ToString() == m_version && !force)
                                    {
                                        current_version_name = temp_version_name;
                                    }
                                }
                            }
                            version_list_stream_reader.Close();
                            rsps_stream.Close();
                            response.Close();
                            request.Abort();
                            break;
                        }
                        catch (Exception temp_exception_tag)
                        {
                            if (response != null)
                            {
                                response.Close();
                                response = null;
                            }
                            if (request != null)
                            {
                                request.Abort();
                                request = null;
                            }
                            temp_exception = temp_exception_tag;
                            Thread.Sleep(500);
                        }
                    }
                    // The full version goes in first, and each qualifying mini version is inserted
                    // in front of it. The list therefore ends with the full version and starts
                    // with the last mini version read.
                    update_version_names.Add(newest_full_version_name);
                    //获取mini版本文件列表
                    temp_index = 0;
                    while (true)
                    {
                        if (temp_index > 5)
                        {
                            throw new Exception("Check Mini Version Error", temp_exception);
                        }
                        temp_index++;
                        GC.Collect();
                        HttpWebRequest request = null;
                        HttpWebResponse response = null;
                        try
                        {
                            request = (HttpWebRequest)HttpWebRequest.Create(k_patch_list_http_type + "://" + k_patch_list_start_url + "/mini_version_list" + k_patch_list_end_url);
                            if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                            {
                                request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                                request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                            }
                            else
                            {
                                request.Proxy = null;
                            }
                            request.KeepAlive = false;
                            request.Timeout = 100000;
                            request.ReadWriteTimeout = 100000;
                            response = (HttpWebResponse)request.GetResponse();
                            Stream rsps_stream = response.GetResponseStream();
                            StreamReader version_list_stream_reader = new StreamReader(rsps_stream);
                            while (!version_list_stream_reader.EndOfStream)
                            {
                                string temp_version_name = version_list_stream_reader.ReadLine().Split(new char[] { ' ' })[0].Replace(".zip", "");
                                Version temp_version;
                                if (parseVersionName(temp_version_name, out temp_version))
                                {
                                    // A mini version counts only if it is newer than the newest
                                    // full version and not above the debug cap. The highest of
                                    // them becomes the update target.
                                    if (temp_version > newest_full_version && temp_version <= k_debug_download_version)
                                    {
                                        if (newest_version == null || temp_version > newest_version)
                                        {
                                            newest_version_name = temp_version_name;
                                            newest_version = temp_version;
                                        }
                                        update_version_names.Insert(0, temp_version_name);
                                    }
                                    if (temp_version.ToString() == m_version && !force)
                                    {
                                        current_version_name = temp_version_name;
                                    }
                                }
                            }
                            version_list_stream_reader.Close();
                            rsps_stream.Close();
                            response.Close();
                            request.Abort();
                            break;
                        }
                        catch (Exception temp_exception_tag)
                        {
                            if (response != null)
                            {
                                response.Close();
                                response = null;
                            }
                            if (request != null)
                            {
                                request.Abort();
                                request = null;
                            }
                            temp_exception = temp_exception_tag;
                            Thread.Sleep(500);
                        }
                    }
                    // A list with no usable full version ends the check with the generic
                    // check-failed dialog.
                    if (newest_full_version_name == null || newest_full_version == null)
                    {
                        throw new Exception("Unknown Error");
                    }

                    // Patch notes for both languages load on their own background threads,
                    // independent of the update result.
                    requestUpdateInfo("cn");
                    requestUpdateInfo("en");

                    // Processes holding files under .\content are killed before either path writes
                    // files.
                    killTestGameProcess();
                    //考虑到测试用
                    if ((parse_result && (newest_full_version > current_client_version || (newest_version != null && newest_version > current_client_version)))
                        || !parse_result || force)
                    {
                        m_update_game_thread = new Thread(() =>
                        {
                            LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("start_update_game");
                            // On success the new version is stored and checkUpdate runs again
                            // unforced. That second pass finds the client current and goes on to
                            // the hot patch sync.
                            if (updateGame(current_version_name, update_version_names, newest_version_name))
                            {
                                if (newest_version != null)
                                {
                                    m_version = newest_version.ToString();
                                }
                                else
                                {
                                    m_version = newest_full_version.ToString();
                                }
                                if (force)
                                {
                                    UtilityService.clearIconCache(false);
                                }
                                checkUpdate();
                            }
                        });
                        m_update_game_thread.Name = "UpdateGameThread";
                        m_update_game_thread.IsBackground = true;
                        m_update_game_thread.Start();
                    }
                    else
                    {
                        LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("start_update_hot_patch");
                        m_sync_hotupdate_thread = new Thread(() =>
                        {
                            if (syncHotpatch())
                            {
                                m_update_state_event?.Invoke(false, "");
                                m_update_progress_changed_event?.Invoke(false, 0);
                                m_button_enabled_changed_event?.Invoke(true);
                            }
                        });
                        m_sync_hotupdate_thread.Name = "SyncHotupdateThread";
                        m_sync_hotupdate_thread.IsBackground = true;
                        m_sync_hotupdate_thread.Start();
                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    LogService.dumpError(e);
                    m_update_state_event?.Invoke(false, "");
                    m_update_progress_changed_event?.Invoke(false, 0);
                    m_start_game_button_and_check_for_update_button_state_event?.Invoke(false, true);
                    m_button_enabled_changed_event?.Invoke(true);
                    MessageService.showErrorMessage("can_not_download_update_check_file", "check_for_update_failed");
                    return;
                }
            });
            m_check_update_thread.Name = "CheckUpdateThread";
            m_check_update_thread.IsBackground = true;
            m_check_update_thread.Start();
        }

        /// <summary>
        /// Memoised wrapper around findPatch, keyed by the (old, new) MD5 pair. The whole search
        /// runs under the memo's lock, so concurrent lookups wait. On a miss the caller's own list
        /// object becomes the cached entry, so callers must not change it after the call. On a hit
        /// the cached names are copied into the caller's list.
        /// </summary>
        private bool findPatchAndCache(string old_file_md5, string new_file_md5, List<string> patch_path_stack)
        {
            lock (m_patch_info_cache)
            {
                if (!m_patch_info_cache.ContainsKey(old_file_md5))
                {
                    m_patch_info_cache.Add(old_file_md5, new Dictionary<string, List<string>>());
                }
                if (!m_patch_info_cache[old_file_md5].ContainsKey(new_file_md5))
                {
                    bool patch_find_result = findPatch(old_file_md5, new_file_md5, patch_path_stack);
                    if (patch_find_result)
                    {
                        m_patch_info_cache[old_file_md5].Add(new_file_md5, patch_path_stack);
                    }
                    else
                    {
                        m_patch_info_cache[old_file_md5].Add(new_file_md5, new List<string>());
                    }
                    return patch_find_result;
                }
                else
                {
                    var temp_patch_stack = m_patch_info_cache[old_file_md5][new_file_md5];
                    if (temp_patch_stack.Count == 0)
                    {
                        return false;
                    }
                    foreach (var patch in temp_patch_stack)
                    {
                        patch_path_stack.Add(patch);
                    }
                }
            }
            return true;
        }

        //搜索补丁路径
        private bool findPatch(string old_file_md5, string new_file_md5, List<string> patch_path_stack)
        {
            // Depth-first search for a chain of patches from old_file_md5 to new_file_md5, with
            // patch names built from the keys in m_patch_list. It returns true with the chain in
            // patch_path_stack in apply order. Empty or blank hashes return false at once.
            if(String.IsNullOrWhiteSpace(old_file_md5) || String.IsNullOrWhiteSpace(new_file_md5))
            {
                return false;
            }
            string temp_patch_key = old_file_md5 + "to" + new_file_md5 + ".patch";
            if (m_patch_list.ContainsKey(temp_patch_key))
            {
                patch_path_stack.Add(temp_patch_key);
                return true;
            }

            temp_patch_key = old_file_md5 + "to" + new_file_md5 + ".patch11";
            if (m_patch_list.ContainsKey(temp_patch_key))
            {
                patch_path_stack.Add(temp_patch_key);
                return true;
            }

            // With no direct patch, it follows any patch whose name starts with the old hash and
            // is not already in the chain; the text after "<old>to" is the next hash. With keys
            // "AtoB.patch" and "BtoC.patch", a search from A to C finds [AtoB.patch, BtoC.patch].
            // Keys are tried in dictionary order, so the first chain found wins, not necessarily
            // the shortest.
            foreach (var patch_path in m_patch_list.Keys)
            {
                var patch_name = Path.GetFileNameWithoutExtension(patch_path);
                if (patch_name.StartsWith(old_file_md5)
                    && !patch_path_stack.Contains(patch_path))
                {
                    string next_old_file_md5 = patch_name.Replace(old_file_md5 + "to", "");
                    patch_path_stack.Add(patch_path);
                    if (!findPatch(next_old_file_md5, new_file_md5, patch_path_stack))
                    {
                        patch_path_stack.Remove(patch_path);
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Turns old_file_path into old_file_path + ".temp" holding the content with hash
        /// new_file_md5, by running the found patch chain through the decoder. It returns -1 when
        /// there is no source file or no chain, so the caller can download instead. Otherwise it
        /// returns 0 on success, 1 when the decoder fails, 3 when disk space is short, 4 when a
        /// file stays locked, or a failure code from tryDownloadPatch. On success the original file
        /// is deleted; its replacement lives in ".temp" until applyFiles moves it back.
        /// </summary>
        private long tryPatch(string old_file_path, string old_file_md5, string new_file_md5)
        {
            if (!File.Exists(old_file_path))
            {
                return -1;
            }

            FileInfo old_file_info = new FileInfo(old_file_path);

            if (!Directory.Exists(".\\patch"))
            {
                Directory.CreateDirectory(".\\patch");
            }

            List<String> patch_path_stack = new List<string>();
            if (findPatchAndCache(old_file_md5, new_file_md5, patch_path_stack))
            {
                bool is_first_patch = true;
                foreach (var patch_path in patch_path_stack)
                {
                    // Each patch is kept as .\patch\<key> and fetched by tryDownloadPatch, which
                    // reuses a matching copy already on disk.
                    var temp_patch_path = ".\\patch\\" + patch_path;
                    long temp_try_download_result = tryDownloadPatch(patch_path, temp_patch_path);
                    if (temp_try_download_result != 0)
                    {
                        return temp_try_download_result;
                    }

                    // Each step requires free space of twice the source size before decoding.
                    if (!DownloadService.getSingleton().hasEnoughSpace(old_file_info.Length * 2))
                    {
                        return 3;
                    }

                    LogService.getSingleton().outputLog(patch_path + " patch begin");
                    // Waits for the single decode slot, checking once a second. The count is
                    // lowered on every exit from the decode block below, including failures.
                    long temp_current_patch_thread_count = Interlocked.Read(ref m_current_patch_thread_count);
                    while (temp_current_patch_thread_count >= m_patch_thread_count)
                    {
                        Thread.Sleep(1000);
                        temp_current_patch_thread_count = Interlocked.Read(ref m_current_patch_thread_count);
                    }
                    Interlocked.Increment(ref m_current_patch_thread_count);
                    try
                    {
                        Process process_patch = new Process();
                        if (temp_patch_path.EndsWith(".patch11"))
                        {
                            process_patch.StartInfo.FileName = Environment.CurrentDirectory + "\\xdelta3.0.11.exe";
                        }
                        else
                        {
                            process_patch.StartInfo.FileName = Environment.CurrentDirectory + "\\xdelta3.exe";
                        }
                        // The first patch decodes the original file into ".temp". Each later patch
                        // decodes ".temp" into ".temp2", which then replaces ".temp". In both
                        // cases -d decodes against the -s source and -f overwrites an existing
                        // output.
                        if (is_first_patch)
                        {
                            process_patch.StartInfo.Arguments = "-f -v -d -B 2147483648 -s \"" + old_file_path + "\" \"" + temp_patch_path + "\" \"" + old_file_path + ".temp\"";
                        }
                        else
                        {
                            process_patch.StartInfo.Arguments = "-f -v -d -B 2147483648 -s \"" + old_file_path + ".temp\" \"" + temp_patch_path + "\" \"" + old_file_path + ".temp2\"";
                        }

                        process_patch.StartInfo.UseShellExecute = false;
                        process_patch.StartInfo.CreateNoWindow = true;
                        process_patch.StartInfo.RedirectStandardError = true;
                        process_patch.StartInfo.RedirectStandardInput = true;
                        process_patch.StartInfo.RedirectStandardOutput = true;
                        process_patch.EnableRaisingEvents = true;
                        // Progress lines from either stream feed m_check_size. The handler takes
                        // the fourth ':'-separated field, trims it, drops "out " and scales by the
                        // unit suffix. The cast truncates before scaling, so "3.7 MiB" adds 3 ×
                        // 1,048,576 bytes. Lines that do not fit this shape throw into the empty
                        // catch and are ignored.
                        process_patch.ErrorDataReceived += new DataReceivedEventHandler(
                                        (object obj, DataReceivedEventArgs e) =>
                                        {
                                            try
                                            {
                                                if (e.Data != null)
                                                {
                                                    string temp_str = e.Data;
                                                    LogService.getSingleton().outputLog(patch_path + " patch progress:" + temp_str);
                                                    String temp_check_size = temp_str.Split(new char[] { ':' })[3].Trim().Replace("out ", "");
                                                    if (temp_check_size.EndsWith(" MB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" MB", "")) * 1024 * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" MiB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" MiB", "")) * 1024 * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" KB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" KB", "")) * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" KiB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" KiB", "")) * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" B", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" B", ""));
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                }

                                            }
                                            catch
                                            {
                                            }

                                        });
                        process_patch.OutputDataReceived += new DataReceivedEventHandler(
                                        (object obj, DataReceivedEventArgs e) =>
                                        {
                                            try
                                            {
                                                if (e.Data != null)
                                                {
                                                    string temp_str = e.Data;
                                                    LogService.getSingleton().outputLog(patch_path + " patch progress:" + temp_str);
                                                    String temp_check_size = temp_str.Split(new char[] { ':' })[3].Trim().Replace("out ", "");
                                                    if (temp_check_size.EndsWith(" MB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" MB", "")) * 1024 * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" MiB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" MiB", "")) * 1024 * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" KB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" KB", "")) * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" KiB", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" KiB", "")) * 1024;
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                    else if (temp_check_size.EndsWith(" B", StringComparison.CurrentCultureIgnoreCase))
                                                    {
                                                        long delta_check_size = (long)float.Parse(temp_check_size.Replace(" B", ""));
                                                        Interlocked.Add(ref m_check_size, delta_check_size);
                                                    }
                                                }

                                            }
                                            catch
                                            {
                                            }
                                        });

                        process_patch.Start();
                        process_patch.BeginOutputReadLine();
                        process_patch.BeginErrorReadLine();
                        process_patch.WaitForExit();
                        // A non-zero decoder exit code returns 1, which tryUpdateFile counts as a
                        // failed patch attempt.
                        if (process_patch.ExitCode != 0)
                        {
                            Interlocked.Decrement(ref m_current_patch_thread_count);
                            return 1;
                        }
                    }
                    catch (Exception e)
                    {
                        Interlocked.Decrement(ref m_current_patch_thread_count);
                        throw e;
                    }
                    Interlocked.Decrement(ref m_current_patch_thread_count);
                    // After a later step, the old ".temp" is deleted and ".temp2" renamed over it.
                    // Each operation is tried up to 11 times, 100 ms apart, and otherwise returns
                    // 4 with the stuck path.
                    if (!is_first_patch)
                    {
                        int retry_count = 0;
                        while (true)
                        {
                            try
                            {
                                File.Delete(old_file_path + ".temp");
                                break;
                            }
                            catch
                            {
                                retry_count++;
                                if (retry_count > 10)
                                {
                                    m_error_file_path = old_file_path + ".temp";
                                    return 4;
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                }
                            }
                        }
                        int move_retry_count = 0;
                        while (true)
                        {
                            try
                            {
                                File.Move(old_file_path + ".temp2", old_file_path + ".temp");
                                break;
                            }
                            catch
                            {
                                move_retry_count++;
                                if (move_retry_count > 10)
                                {
                                    m_error_file_path = old_file_path + ".temp2";
                                    return 4;
                                }
                                else
                                {
                                    Thread.Sleep(100);
                                }
                            }
                        }
                    }
                    LogService.getSingleton().outputLog(patch_path + " patch end");
                    is_first_patch = false;
                }
                // The original file is removed so only the patched ".temp" remains to be applied.
                // After 11 failed attempts the failure is ignored.
                int delete_retry_count = 0;
                while (true)
                {
                    try
                    {
                        File.Delete(old_file_path);
                        break;
                    }
                    catch
                    {
                        delete_retry_count++;
                        if (delete_retry_count <= 10)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        break;
                    }
                }
                // The result is recorded in the cache with the expected hash instead of being read
                // back, so later checks of this ".temp" cost nothing.
                lock (m_file_md5_info_map)
                {
                    FileInfo temp_file_info = new FileInfo(old_file_path + ".temp");
                    FileMD5Info temp_md5 = new FileMD5Info();
                    temp_md5.m_modify_time = temp_file_info.LastWriteTime;
                    temp_md5.m_size = temp_file_info.Length;
                    temp_md5.m_md5 = new_file_md5;
                    if (m_file_md5_info_map.ContainsKey(old_file_path + ".temp"))
                    {
                        m_file_md5_info_map.Remove(old_file_path + ".temp");
                    }
                    m_file_md5_info_map.Add(old_file_path + ".temp", temp_md5);
                }
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Produces local_file_path + ".temp" with hash server_file_md5, or confirms the local file
        /// already has that hash. It returns 0 when done, 3 when disk space is short, 4 when a file
        /// cannot be deleted, 1 after repeated exceptions, or a download failure code. It returns
        /// 10 when patching failed repeatedly, or when there is no chain and the file is not on the
        /// CDN; the caller then deletes the source and fetches the whole file.
        /// </summary>
        private long tryUpdateFile(string server_file_path, long server_file_size, string server_file_md5, string local_file_path, string local_file_md5, bool server_file_exists_on_cdn)
        {
            if (!DownloadService.getSingleton().hasEnoughSpace(server_file_size * 2))
            {
                return 3;
            }
            // When the per-file worker passes a ".temp" as local_file_path, this becomes
            // ".temp.temp", which the worker later moves back over ".temp".
            string temp_file_path = local_file_path + ".temp";
            int try_patch_times = 0;
            int try_download_times = 0;
            while (true)
            {
                try_patch_times++;
                try
                {
                    LogService.getSingleton().outputLog(server_file_path + " update_check_0");
                    lock (m_downloading_file_info_map)
                    {
                        DownloadFileInfo temp_downloaded_file_info;
                        if (m_downloading_file_info_map.TryGetValue(server_file_path, out temp_downloaded_file_info))
                        {
                            temp_downloaded_file_info.m_downloaded_size = 0;
                        }
                    }
                    LogService.getSingleton().outputLog(server_file_path + " update_check_1");
                    // A "*.data" file anywhere under .\patch whose name ends with the wanted hash
                    // is copied into ".temp" if its contents hash to that value. The first name
                    // match stops the scan whether or not its hash is right.
                    if (Directory.Exists(".\\patch"))
                    {
                        var temp_patches = Directory.GetFiles(".\\patch", "*.data", SearchOption.AllDirectories);
                        if (temp_patches.Length > 0)
                        {
                            foreach (var temp_patch in temp_patches)
                            {
                                if (temp_patch.EndsWith(server_file_md5 + ".data", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (GetMD5HashFromFile(temp_patch) == server_file_md5)
                                    {
                                        LogService.getSingleton().outputLog(server_file_path + " update_check_1.1.2");
                                        if (File.Exists(temp_file_path))
                                        {
                                            int retry_count = 0;
                                            while (true)
                                            {
                                                try
                                                {
                                                    if ((File.GetAttributes(temp_file_path) & FileAttributes.ReadOnly) > 0)
                                                    {
                                                        File.SetAttributes(temp_file_path, FileAttributes.Normal);
                                                    }
                                                    File.Delete(temp_file_path);
                                                    break;
                                                }
                                                catch
                                                {
                                                    retry_count++;
                                                    if (retry_count > 10)
                                                    {
                                                        m_error_file_path = temp_file_path;
                                                        return 4;
                                                    }
                                                }
                                            }
                                        }
                                        File.Copy(temp_patch, temp_file_path);
                                        try
                                        {
                                            File.Delete(temp_patch);
                                        }
                                        catch
                                        {
                                        }
                                        lock (m_update_temp_file_list)
                                        {
                                            if (!m_update_temp_file_list.Contains(local_file_path))
                                            {
                                                m_update_temp_file_list.Add(local_file_path);
                                            }
                                        }
                                        lock (m_downloading_file_info_map)
                                        {
                                            DownloadFileInfo temp_downloaded_file_info;
                                            if (m_downloading_file_info_map.TryGetValue(server_file_path, out temp_downloaded_file_info))
                                            {
                                                temp_downloaded_file_info.m_downloaded_size = server_file_size;
                                            }
                                        }
                                        LogService.getSingleton().outputLog(server_file_path + " update_check_1.1.3r");
                                        return 0;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // The target is missing: reuse a ".temp" that already has the right hash.
                    // Otherwise delete the wrong ".temp" (11 attempts, or code 4) and download the
                    // whole file into ".temp". A hash mismatch after download throws, and the loop
                    // tries again.
                    if (!File.Exists(local_file_path))
                    {
                        LogService.getSingleton().outputLog(server_file_path + " update_check_1.1");
                        string temp_download_failed_log = " update_check_1.8r";
                        if (File.Exists(temp_file_path))
                        {
                            LogService.getSingleton().outputLog(server_file_path + " update_check_1.2");
                            if (GetMD5HashFromFile(temp_file_path) == server_file_md5)
                            {
                                LogService.getSingleton().outputLog(server_file_path + " update_check_1.3");
                                lock (m_update_temp_file_list)
                                {
                                    if (!m_update_temp_file_list.Contains(local_file_path))
                                    {
                                        m_update_temp_file_list.Add(local_file_path);
                                    }
                                }
                                lock (m_downloading_file_info_map)
                                {
                                    DownloadFileInfo temp_downloaded_file_info;
                                    if (m_downloading_file_info_map.TryGetValue(server_file_path, out temp_downloaded_file_info))
                                    {
                                        temp_downloaded_file_info.m_downloaded_size = server_file_size;
                                    }
                                }
                                LogService.getSingleton().outputLog(server_file_path + " update_check_1.4r");
                                return 0;
                            }
                            else
                            {
                                LogService.getSingleton().outputLog(server_file_path + " update_check_1.5");
                                int retry_count = 0;
                                while (true)
                                {
                                    try
                                    {
                                        if ((File.GetAttributes(temp_file_path) & FileAttributes.ReadOnly) > 0)
                                        {
                                            File.SetAttributes(temp_file_path, FileAttributes.Normal);
                                        }
                                        File.Delete(temp_file_path);
                                        break;
                                    }
                                    catch
                                    {
                                        retry_count++;
                                        if (retry_count > 10)
                                        {
                                            m_error_file_path = temp_file_path;
                                            return 4;
                                        }
                                    }
                                }
                            }
                            temp_download_failed_log = " update_check_1.6r";
                        }
                        else
                        {
                            //不存在直接下载
                            LogService.getSingleton().outputLog(server_file_path + " update_check_1.7");
                        }

                        List<string> temp_download_urls = getGameDownloadUrls();
                        string temp_server_md5;
                        long temp_download_result = downloadFileByMultiThread(temp_download_urls, true, server_file_path, server_file_size, temp_file_path, out temp_server_md5);
                        if (temp_download_result != 0)
                        {
                            LogService.getSingleton().outputLog(server_file_path + temp_download_failed_log);
                            return temp_download_result;
                        }
                        if (temp_server_md5 != server_file_md5)
                        {
                            throw new Exception(temp_file_path + " is not correct!");
                        }
                        lock (m_file_md5_info_map)
                        {
                            FileInfo temp_file_info = new FileInfo(temp_file_path);
                            FileMD5Info temp_md5 = new FileMD5Info();
                            temp_md5.m_modify_time = temp_file_info.LastWriteTime;
                            temp_md5.m_size = temp_file_info.Length;
                            temp_md5.m_md5 = temp_server_md5;
                            if (m_file_md5_info_map.ContainsKey(temp_file_path))
                            {
                                m_file_md5_info_map.Remove(temp_file_path);
                            }
                            m_file_md5_info_map.Add(temp_file_path, temp_md5);
                        }
                        LogService.getSingleton().outputLog(server_file_path + " update_check_3");
                        lock (m_update_temp_file_list)
                        {
                            if (!m_update_temp_file_list.Contains(local_file_path))
                            {
                                m_update_temp_file_list.Add(local_file_path);
                            }
                        }
                        return 0;
                    }
                    //是否存在文件可能直接应用的补丁
                    LogService.getSingleton().outputLog(server_file_path + " update_check_2");
                    // The target already has the wanted hash. Any stale ".temp" is removed so
                    // applyFiles cannot overwrite the good file, and the path is not queued.
                    if (local_file_md5 == server_file_md5)
                    {
                        if (File.Exists(temp_file_path))
                        {
                            int retry_count = 0;
                            while (true)
                            {
                                try
                                {
                                    if ((File.GetAttributes(temp_file_path) & FileAttributes.ReadOnly) > 0)
                                    {
                                        File.SetAttributes(temp_file_path, FileAttributes.Normal);
                                    }
                                    File.Delete(temp_file_path);
                                    break;
                                }
                                catch
                                {
                                    retry_count++;
                                    if (retry_count > 10)
                                    {
                                        m_error_file_path = temp_file_path;
                                        return 4;
                                    }
                                }
                            }
                        }

                        lock (m_downloading_file_info_map)
                        {
                            DownloadFileInfo temp_downloaded_file_info;
                            if (m_downloading_file_info_map.TryGetValue(server_file_path, out temp_downloaded_file_info))
                            {
                                temp_downloaded_file_info.m_downloaded_size = server_file_size;
                            }
                        }
                        LogService.getSingleton().outputLog(server_file_path + " update_check_2.1r");
                        return 0;
                    }
                    //可能存在应用的临时文件
                    LogService.getSingleton().outputLog(server_file_path + " update_check_2.2");
                    // A ".temp" that already has the wanted hash is queued as is; a wrong one is
                    // deleted before patching.
                    if (File.Exists(temp_file_path))
                    {
                        if (GetMD5HashFromFile(temp_file_path) == server_file_md5)
                        {
                            lock (m_update_temp_file_list)
                            {
                                if (!m_update_temp_file_list.Contains(local_file_path))
                                {
                                    m_update_temp_file_list.Add(local_file_path);
                                }
                            }
                            lock (m_downloading_file_info_map)
                            {
                                DownloadFileInfo temp_downloaded_file_info;
                                if (m_downloading_file_info_map.TryGetValue(server_file_path, out temp_downloaded_file_info))
                                {
                                    temp_downloaded_file_info.m_downloaded_size = server_file_size;
                                }
                            }
                            LogService.getSingleton().outputLog(server_file_path + " update_check_2.3r");
                            return 0;
                        }
                        int retry_count = 0;
                        while (true)
                        {
                            try
                            {
                                if ((File.GetAttributes(temp_file_path) & FileAttributes.ReadOnly) > 0)
                                {
                                    File.SetAttributes(temp_file_path, FileAttributes.Normal);
                                }
                                File.Delete(temp_file_path);
                                break;
                            }
                            catch
                            {
                                retry_count++;
                                if (retry_count > 10)
                                {
                                    m_error_file_path = temp_file_path;
                                    return 4;
                                }
                            }
                        }

                    }
                    LogService.getSingleton().outputLog(server_file_path + " update_check_2.4");
                    // tryPatch results: 0 finishes, 3 and 4 pass straight up, and 1 counts a
                    // failed patch. Any other result means no chain was found.
                    long local_result = tryPatch(local_file_path, local_file_md5, server_file_md5);
                    if (local_result == 0)
                    {
                        lock (m_downloading_file_info_map)
                        {
                            DownloadFileInfo temp_downloaded_file_info;
                            if (m_downloading_file_info_map.TryGetValue(server_file_path, out temp_downloaded_file_info))
                            {
                                temp_downloaded_file_info.m_downloaded_size = server_file_size;
                            }
                        }
                    }
                    else if (local_result == 3)
                    {
                        return 3;
                    }
                    else if (local_result == 4)
                    {
                        return 4;
                    }
                    else if (local_result == 1)
                    {
                        // A failed patch throws so the outer loop retries. On the sixth failure 10
                        // is returned instead, telling the caller to delete the source and fetch
                        // the file whole.
                        try_download_times++;
                        if (try_download_times > 5)
                        {
                            //强制下载
                            return 10;
                        }
                        throw new Exception("patch failed");
                    }
                    else
                    {
                        // With no chain, the whole file is downloaded into ".temp" when it is on
                        // the CDN. Otherwise 10 is returned so the caller tries an earlier version
                        // that has the file.
                        if (server_file_exists_on_cdn)
                        {
                            LogService.getSingleton().outputLog(server_file_path + " update_check_2.5");
                            List<string> temp_download_urls = getGameDownloadUrls();
                            string temp_server_md5;
                            long temp_download_result = downloadFileByMultiThread(temp_download_urls, true, server_file_path, server_file_size, temp_file_path, out temp_server_md5);
                            if (temp_download_result != 0)
                            {
                                return temp_download_result;
                            }
                            if (temp_server_md5 != server_file_md5)
                            {
                                throw new Exception(temp_file_path + " is not correct!");
                            }
                            lock (m_file_md5_info_map)
                            {
                                FileInfo temp_file_info = new FileInfo(temp_file_path);
                                FileMD5Info temp_md5 = new FileMD5Info();
                                temp_md5.m_modify_time = temp_file_info.LastWriteTime;
                                temp_md5.m_size = temp_file_info.Length;
                                temp_md5.m_md5 = temp_server_md5;
                                if (m_file_md5_info_map.ContainsKey(temp_file_path))
                                {
                                    m_file_md5_info_map.Remove(temp_file_path);
                                }
                                m_file_md5_info_map.Add(temp_file_path, temp_md5);
                            }
                        }
                        else
                        {
                            return 10;
                        }
                    }
                    LogService.getSingleton().outputLog(server_file_path + " update_check_3");
                    lock (m_update_temp_file_list)
                    {
                        if (!m_update_temp_file_list.Contains(local_file_path))
                        {
                            m_update_temp_file_list.Add(local_file_path);
                        }
                    }
                }
                catch (Exception temp_last_exception)
                {
                    // Each exception waits 100 ms and retries. try_patch_times is raised on every
                    // pass, so the sixth exception returns 1.
                    Thread.Sleep(100);
                    if (!String.IsNullOrWhiteSpace(temp_last_exception.Message))
                    {
                        LogService.getSingleton().outputLog(temp_last_exception.Message);
                    }
                    if (try_patch_times > 5)
                    {
                        return 1;
                    }
                    continue;
                }
                break;
            }
            return 0;
        }

        /// <summary>
        /// Downloads one byte range of a file into the part's own file, resuming from whatever that
        /// file already holds. URLs rotate by attempt number. It returns 0 when the part has
        /// exactly its expected size, or 1 after 31 failed attempts. Bytes are counted both in the
        /// file's progress entry and in m_downloaded_size.
        /// </summary>
        private long downloadFilePart(List<string> download_urls, DownloadFilePartInfo temp_file_part)
        {
            int try_index = 0;
            while (true)
            {
                GC.Collect();
                HttpWebRequest request = null;
                HttpWebResponse response = null;
                long temp_file_part_downloaded_size = 0;
                try
                {
                    string temp_download_url = download_urls[try_index % download_urls.Count];
                    using (FileStream temp_file_stream = new FileStream(temp_file_part.m_local_path, FileMode.OpenOrCreate))
                    {
                        // An existing part file is resumed. A part file longer than its part is
                        // emptied first. One that already has the full size returns at once, after
                        // its length is counted as progress.
                        if (temp_file_stream.Length != 0)
                        {
                            if (temp_file_part.m_begin_position + temp_file_stream.Length
                                > temp_file_part.m_begin_position + temp_file_part.m_size)
                            {
                                temp_file_stream.SetLength(0);
                            }
                            lock (m_downloading_file_info_map)
                            {
                                DownloadFileInfo temp_downloading_file_info;
                                if (m_downloading_file_info_map.TryGetValue(temp_file_part.m_server_path, out temp_downloading_file_info))
                                {
                                    temp_downloading_file_info.m_downloaded_size += temp_file_stream.Length;
                                }
                            }
                            temp_file_part_downloaded_size = temp_file_stream.Length;
                            if (temp_file_stream.Length == temp_file_part.m_size)
                            {
                                temp_file_stream.Close();
                                return 0;
                            }
                            LogService.getSingleton().outputLog(temp_file_part.m_local_path + " continue to download part at " + temp_file_stream.Length.ToString());
                            // The stream opens at position 0, so seeking by its length from the
                            // current position places new bytes at the end.
                            temp_file_stream.Seek(temp_file_stream.Length, SeekOrigin.Current);
                        }
                        else
                        {
                            LogService.getSingleton().outputLog(temp_file_part.m_local_path + " start download part");
                        }
                        request = (HttpWebRequest)HttpWebRequest.Create(temp_download_url);
                        if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                        {
                            request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                            request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                        }
                        else
                        {
                            request.Proxy = null;
                        }
                        request.KeepAlive = false;
                        request.Timeout = 100000;
                        request.ReadWriteTimeout = 100000;
                        // Requests only the missing bytes of this part. For a part beginning at
                        // 15,000,000 with size 15,000,000 and 4,000,000 bytes on disk, the Range
                        // is 19,000,000–29,999,999.
                        request.AddRange(temp_file_part.m_begin_position + temp_file_stream.Length, temp_file_part.m_begin_position + temp_file_part.m_size - 1);
                        response = (HttpWebResponse)request.GetResponse();
                        Stream temp_http_stream = response.GetResponseStream();
                        byte[] buffer = new byte[51200];
                        long read_size = 0;
                        while (true)
                        {
                            // While paused, or while one fifth of the bytes counted since the last
                            // advance call is above the limit, the loop sleeps 100 ms without
                            // reading.
                            long temp_tick_downloaded_size = Interlocked.Read(ref m_downloaded_size);
                            if (Interlocked.Read(ref m_is_update_paused) == 1)
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            else if (temp_tick_downloaded_size / 5 > getSingleton().m_download_speed_limited)
                            {
                                Thread.Sleep(100);
                                continue;
                            }
                            int temp_read_count = temp_http_stream.Read(buffer, 0, buffer.Length);
                            read_size += temp_read_count;
                            temp_file_part_downloaded_size += temp_read_count;
                            if (temp_read_count == 0)
                            {
                                break;
                            }
                            temp_file_stream.Write(buffer, 0, temp_read_count);
                            // Each chunk is flushed at once so the file length, which the resume
                            // logic trusts, matches what was really written.
                            temp_file_stream.Flush();
                            lock (m_downloading_file_info_map)
                            {
                                DownloadFileInfo temp_downloading_file_info;
                                if (m_downloading_file_info_map.TryGetValue(temp_file_part.m_server_path, out temp_downloading_file_info))
                                {
                                    temp_downloading_file_info.m_downloaded_size += temp_read_count;
                                }
                            }
                            Interlocked.Add(ref m_downloaded_size, temp_read_count);
                        }
                        long temp_downloaded_size = temp_file_stream.Length;
                        temp_http_stream.Close();
                        response.Close();
                        temp_file_stream.Close();
                        request.Abort();
                        // A stream that ends early leaves the part short; the throw sends the
                        // attempt to the retry path, and the next pass resumes from the new
                        // length.
                        if (temp_downloaded_size != temp_file_part.m_size)
                        {
                            throw new Exception(temp_file_part.m_local_path + " is not complete!");
                        }
                    }
                }
                catch (Exception temp_exception)
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                    if (request != null)
                    {
                        request.Abort();
                        request = null;
                    }
                    LogService.getSingleton().outputLog(temp_file_part.m_local_path + " downlod_file_part_exception: " + temp_exception.Message);
                    try_index++;
                    Thread.Sleep(100);
                    // Removes from the progress entry everything this attempt added, both the
                    // resumed length and the bytes read, because the next attempt counts the file
                    // length again.
                    lock (m_downloading_file_info_map)
                    {
                        DownloadFileInfo temp_downloading_file_info;
                        if (m_downloading_file_info_map.TryGetValue(temp_file_part.m_server_path, out temp_downloading_file_info))
                        {
                            temp_downloading_file_info.m_downloaded_size -= temp_file_part_downloaded_size;
                        }
                    }
                    if (try_index > 30)
                    {
                        return 1;
                    }
                    continue;
                }
                break;
            }
            return 0;
        }

        /// <summary>
        /// Downloads server_file_path into local_file_path in parallel byte ranges, merges them and
        /// returns the MD5 of the merged bytes in target_md5. It returns 3 when disk space is
        /// short, the first non-zero part result, or the merge result. A faulted part task rethrows
        /// its AggregateException. Download statistics in LogService are updated after a merge.
        /// </summary>
        private long downloadFileByMultiThread(List<String> download_websites, bool use_https, string server_file_path, long server_file_size, string local_file_path, out string target_md5)
        {
            LogService.getSingleton().sendCheckPoint_cb_obt_LauncherLog("start_download_" + server_file_path);
            target_md5 = "";
            if (!DownloadService.getSingleton().hasEnoughSpace(server_file_size * 2))
            {
                return 3;
            }
            LogService.getSingleton().outputLog(local_file_path + " start download");
            DateTime temp_checkpoint_start_download_file_time = DateTime.Now;
            lock (m_downloading_file_info_map)
            {
                if (!m_downloading_file_info_map.ContainsKey(server_file_path))
                {
                    DownloadFileInfo temp_downloading_file_info = new DownloadFileInfo();
                    temp_downloading_file_info.m_size = server_file_size;
                    m_downloading_file_info_map.Add(server_file_path, temp_downloading_file_info);
                    LogService.getSingleton().outputLog("downloadFileByMultiThread " + server_file_path);
                }
            }

            List<string> download_urls = new List<string>();
            // When DownloadService reports isXLSDKInitialized(), only the first host is used. Its
            // URL goes through rewriteURL with the "?xyop=download" query, and the parts are
            // fetched one after another.
            if (DownloadService.getSingleton().isXLSDKInitialized())
            {
                string temp_url = "http://" + download_websites[0] + "/" + server_file_path;
                if (use_https)
                {
                    temp_url = "https://" + download_websites[0] + "/" + server_file_path;
                }
                if (temp_url.EndsWith(".exe"))
                {
                    temp_url = temp_url.Replace(".exe", ".happy");
                }
                temp_url = DownloadService.getSingleton().rewriteURL(temp_url + "?xyop=download");
                download_urls.Add(temp_url);
            }
            else
            {
                foreach (string download_website in download_websites)
                {
                    string temp_url = "http://" + download_website + "/" + server_file_path;
                    if (use_https)
                    {
                        temp_url = "https://" + download_website + "/" + server_file_path;
                    }
                    // Names ending in ".exe" are requested with ".happy" in place of ".exe".
                    if (temp_url.EndsWith(".exe"))
                    {
                        temp_url = temp_url.Replace(".exe", ".happy");
                    }
                    download_urls.Add(temp_url);
                }
            }
            List<DownloadFilePartInfo> temp_file_parts = new List<DownloadFilePartInfo>();
            long temp_part_num = 1;
            // Part count grows with size: more than 500 MiB gives 10 parts, more than 100 MiB
            // gives 5, more than 80 MiB 4, more than 40 MiB 3, more than 20 MiB 2, otherwise 1.
            // For example, 45,000,001 bytes gives 3 parts.
            if (server_file_size > 500 * 1024 * 1024)
            {
                temp_part_num = 10;
            }
            else if (server_file_size > 100 * 1024 * 1024)
            {
                temp_part_num = 5;
            }
            else if (server_file_size > 80 * 1024 * 1024)
            {
                temp_part_num = 4;
            }
            else if (server_file_size > 40 * 1024 * 1024)
            {
                temp_part_num = 3;
            }
            else if (server_file_size > 20 * 1024 * 1024)
            {
                temp_part_num = 2;
            }
            long temp_part_size = server_file_size / temp_part_num;
            long temp_last_position = 0;
            // All parts but the last get size / count bytes, and the last takes the remainder. For
            // 45,000,001 bytes in 3 parts that is 15,000,000 bytes at 0, 15,000,000 at 15,000,000,
            // and 15,000,001 at 30,000,000.
            for (long i = 0; i < temp_part_num - 1; ++i)
            {
                DownloadFilePartInfo temp_file_part = new DownloadFilePartInfo();
                temp_file_part.m_server_path = server_file_path;
                temp_file_part.m_target_file_local_path = local_file_path;
                temp_file_part.m_part_index = i;
                temp_file_part.m_size = temp_part_size;
                temp_file_part.m_begin_position = temp_last_position;
                temp_last_position += temp_part_size;
                temp_file_parts.Add(temp_file_part);
            }
            DownloadFilePartInfo temp_last_file_part = new DownloadFilePartInfo();
            temp_last_file_part.m_server_path = server_file_path;
            temp_last_file_part.m_target_file_local_path = local_file_path;
            temp_last_file_part.m_part_index = temp_part_num - 1;
            temp_last_file_part.m_size = server_file_size - temp_last_position;
            temp_last_file_part.m_begin_position = temp_last_position;
            temp_file_parts.Add(temp_last_file_part);
            List<Task<long>> task_list = new List<Task<long>>();
            foreach (DownloadFilePartInfo temp_file_part in temp_file_parts)
            {
                Task<long> task = new Task<long>(() =>
                {
                    return downloadFilePart(download_urls, temp_file_part);
                });
                task_list.Add(task);
                task.Start();
                // With that SDK path the task is awaited right after it starts, so parts run one
                // at a time.
                if (DownloadService.getSingleton().isXLSDKInitialized())
                {
                    task.Wait();
                }
            }
            Task.WaitAll(task_list.ToArray());
            foreach (Task<long> task in task_list)
            {
                if (task.IsFaulted)
                {
                    throw task.Exception;
                }
                if (task.Result != 0)
                {
                    return task.Result;
                }
            }
            // Waits for the single merge slot, checking once a second. The slot is released
            // whether mergeFile returns or throws.
            long temp_current_merge_file_thread_count = Interlocked.Read(ref m_current_merge_file_thread_count);
            while (temp_current_merge_file_thread_count >= m_merge_file_thread_count)
            {
                Thread.Sleep(1000);
                temp_current_merge_file_thread_count = Interlocked.Read(ref m_current_merge_file_thread_count);
            }
            Interlocked.Increment(ref m_current_merge_file_thread_count);
            long result = 1;
            try
            {
                LogService.getSingleton().outputLog(local_file_path + " start merge");
                result = mergeFile(temp_file_parts, local_file_path, out target_md5);
                LogService.getSingleton().outputLog(local_file_path + " finish merge");
            }
            catch (Exception e)
            {
                Interlocked.Decrement(ref m_current_merge_file_thread_count);
                throw e;
            }
            Interlocked.Decrement(ref m_current_merge_file_thread_count);

            DateTime temp_checkpoint_end_download_file_time = DateTime.Now;
            // Keeps the earliest start and latest end across files, so m_download_time is the
            // whole download span minus pauses that lie inside it.
            LogService.getSingleton().m_download_size += server_file_size;
            if (temp_checkpoint_start_download_file_time < LogService.getSingleton().m_download_start_time
                || LogService.getSingleton().m_download_start_time == DateTime.MinValue)
            {
                LogService.getSingleton().m_download_start_time = temp_checkpoint_start_download_file_time;
            }
            LogService.getSingleton().m_download_end_time = temp_checkpoint_end_download_file_time;
            LogService.getSingleton().m_download_time = GetDeltaTimeWithoutPauseTime(LogService.getSingleton().m_download_start_time, LogService.getSingleton().m_download_end_time).TotalSeconds;
            LogService.getSingleton().m_download_phase_size += server_file_size;
            LogService.getSingleton().trySendCheckPoint_UpdateGameInfoByPart(temp_checkpoint_start_download_file_time, temp_checkpoint_end_download_file_time, server_file_path);
            return result;
        }

        /// <summary>
        /// Joins the part files, in list order, into local_file_path and returns the MD5 of the
        /// bytes written. It returns 0 on success, or 4 when a part file cannot be deleted even
        /// after a second try 100 ms later. An empty part list throws.
        /// </summary>
        private long mergeFile(List<DownloadFilePartInfo> temp_file_parts, string local_file_path, out string target_md5)
        {
            if (temp_file_parts.Count == 0)
            {
                throw new Exception();
            }
            else if (temp_file_parts.Count == 1)
            {
                // A single part is just renamed to the target and then hashed.
                File.Move(temp_file_parts[0].m_local_path, local_file_path);
                target_md5 = GetMD5HashFromFile(local_file_path);
                return 0;
            }
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] buffer = new byte[1024];
            byte[] out_buffer = new byte[1024];
            List<string> failed_file_paths = new List<string>();
            // Parts are copied in 1 KB blocks, and the same bytes feed the hash and m_check_size,
            // so no second read of the result is needed.
            using (FileStream target_file_stream = new FileStream(local_file_path, FileMode.OpenOrCreate))
            {
                foreach (DownloadFilePartInfo temp_file_part in temp_file_parts)
                {
                    using (FileStream temp_file_stream = new FileStream(temp_file_part.m_local_path, FileMode.Open))
                    {
                        while (true)
                        {
                            int read_size = temp_file_stream.Read(buffer, 0, buffer.Length);
                            if (read_size == 0)
                            {
                                break;
                            }
                            target_file_stream.Write(buffer, 0, read_size);
                            md5.TransformBlock(buffer, 0, read_size, out_buffer, 0);
                            Interlocked.Add(ref m_check_size, read_size);
                        }
                        temp_file_stream.Close();
                        try
                        {
                            File.Delete(temp_file_part.m_local_path);
                        }
                        catch
                        {
                            failed_file_paths.Add(temp_file_part.m_local_path);
                        }
                    }
                }
                target_file_stream.Flush();
                target_file_stream.Close();
            }
            md5.TransformFinalBlock(buffer, 0, 0);
            target_md5 = BitConverter.ToString(md5.Hash);
            md5.Clear();
            target_md5 = target_md5.Replace("-", "").ToLower();
            Thread.Sleep(100);
            foreach (string failed_file_path in failed_file_paths)
            {
                try
                {
                    File.Delete(failed_file_path);
                }
                catch
                {
                    m_error_file_path = failed_file_path;
                    return 4;
                }
            }
            return 0;
        }

        /// <summary>
        /// Fetches the patch list, fills m_patch_list and m_manual_download_patch_list, and returns
        /// false when the newest name does not parse or 11 attempts fail. An attempt counts as good
        /// only if some one-field line ends with "&lt;newest version&gt;.zip". A list without that
        /// line is treated as incomplete and fetched again.
        /// </summary>
        private bool downloadPatchList(string current_version_name, string newest_version_name)
        {
            lock (m_manual_download_patch_list)
            {
                m_manual_download_patch_list.Clear();
            }
            Version temp_newest_version;
            if (!parseVersionName(newest_version_name, out temp_newest_version))
            {
                return false;
            }
            bool has_current_version = false;
            Version temp_current_version = new Version(0, 0, 0, 0);
            try
            {
                has_current_version = parseVersionName(current_version_name, out temp_current_version);
            }
            catch
            {
                temp_current_version = new Version(0, 0, 0, 0);
            }
            string temp_newest_version_tag = temp_newest_version.ToString() + ".zip";
            m_patch_list.Clear();
            bool pass_integrity_check = false;
            int retry_count = 0;
            while (true)
            {
                if (retry_count > 10)
                {
                    return false;
                }
                retry_count++;
                GC.Collect();
                HttpWebRequest request = null;
                HttpWebResponse response = null;
                try
                {
                    request = (HttpWebRequest)HttpWebRequest.Create(k_patch_list_http_type + "://" + k_patch_list_start_url + "/patch_list" + k_patch_list_end_url);
                    if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                    {
                        request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                        request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                    }
                    else
                    {
                        request.Proxy = null;
                    }
                    request.KeepAlive = false;
                    request.Timeout = 100000;
                    request.ReadWriteTimeout = 100000;
                    response = (HttpWebResponse)request.GetResponse();
                    Stream rsps_stream = response.GetResponseStream();
                    StreamReader patch_list_stream_reader = new StreamReader(rsps_stream);
                    while (!patch_list_stream_reader.EndOfStream)
                    {
                        string temp_patch_info_line = patch_list_stream_reader.ReadLine();
                        string[] element = temp_patch_info_line.Split(new char[] { ' ' });
                        // A one-field line is an archive name. It passes the integrity check when
                        // it ends with the newest version's tag. It joins the manual list when its
                        // target version lies after the installed version and at or before the
                        // newest.
                        if (element.Length == 1)
                        {
                            if (element[0].EndsWith(temp_newest_version_tag))
                            {
                                pass_integrity_check = true;
                            }
                            Version temp_version;
                            if (has_current_version && parsePatchVersionName(element[0].Replace(".zip", ""), out temp_version))
                            {
                                if (temp_version > temp_current_version && temp_version <= temp_newest_version)
                                {
                                    lock (m_manual_download_patch_list)
                                    {
                                        m_manual_download_patch_list.Add(element[0]);
                                    }

                                }
                            }
                        }
                        else if (element.Length == 3)
                        {
                            // A three-field line is "<path> <md5> <size>", keyed by the second '/'
                            // segment of the path. A path without '/' or a non-numeric size
                            // throws, and the whole list is fetched again.
                            PatchInfo temp_patch_info = new PatchInfo();
                            temp_patch_info.m_path = element[0];
                            temp_patch_info.m_md5 = element[1];
                            temp_patch_info.m_size = Int64.Parse(element[2]);
                            string patch_key = temp_patch_info.m_path.Split(new char[] { '/' })[1];
                            // Entries whose key or full path would resolve outside the patch
                            // folder are skipped. For duplicate keys, the last line wins.
                            if (!isPathInsideFolder(".\\patch\\" + patch_key, ".\\patch")
                                || !isPathInsideFolder("./patch/" + temp_patch_info.m_path, "./patch"))
                            {
                                continue;
                            }
                            if (!m_patch_list.ContainsKey(patch_key))
                            {
                                m_patch_list.Add(patch_key, temp_patch_info);
                            }
                            else
                            {
                                m_patch_list[patch_key] = temp_patch_info;
                            }
                        }
                    }
                    patch_list_stream_reader.Close();
                    rsps_stream.Close();
                    response.Close();
                    request.Abort();
                    if (!pass_integrity_check)
                    {
                        throw new Exception();
                    }
                }
                catch (Exception)
                {
                    if (response != null)
                    {
                        response.Close();
                        response = null;
                    }
                    if (request != null)
                    {
                        request.Abort();
                        request = null;
                    }
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            return true;
        }

        /// <summary>
        /// Makes dest_file_path hold the named patch with its listed MD5 and returns 0. It returns
        /// -1 when the name is unknown, 1 after six failed passes, or the download's failure code.
        /// Sources are tried in order: an existing destination, a matching copy at ./patch/&lt;full
        /// path&gt;, then a download from the patch hosts.
        /// </summary>
        long tryDownloadPatch(string patch_name, string dest_file_path)
        {
            PatchInfo patch_info;
            if (!m_patch_list.TryGetValue(patch_name, out patch_info))
            {
                return -1;
            }
            int try_patch_times = 0;
            int try_download_times = -1;
            bool need_https = false;
            while (true)
            {
                try_patch_times++;
                try
                {
                    LogService.getSingleton().outputLog(patch_name + " patch_check_0");
                    lock (m_downloading_file_info_map)
                    {
                        DownloadFileInfo temp_downloaded_file_info;
                        if (m_downloading_file_info_map.TryGetValue(patch_info.m_path, out temp_downloaded_file_info))
                        {
                            temp_downloaded_file_info.m_downloaded_size = 0;
                        }
                    }
                    LogService.getSingleton().outputLog(patch_name + " patch_check_1");
                    // A destination with the right hash is kept. A wrong one is deleted, since the
                    // download would otherwise resume onto bad bytes.
                    if (File.Exists(dest_file_path))
                    {
                        LogService.getSingleton().outputLog(patch_name + " patch_check_1.1");
                        if (patch_info.m_md5 == GetMD5HashFromFile(dest_file_path))
                        {
                            LogService.getSingleton().outputLog(patch_name + " patch_check_1.2");
                            goto download_end;
                        }
                        LogService.getSingleton().outputLog(patch_name + " patch_check_1.3");
                        File.Delete(dest_file_path);
                    }
                    LogService.getSingleton().outputLog(patch_name + " patch_check_2");
                    if (File.Exists("./patch/" + patch_info.m_path))
                    {
                        LogService.getSingleton().outputLog(patch_name + " patch_check_2.2");
                        if (patch_info.m_md5 == GetMD5HashFromFile("./patch/" + patch_info.m_path))
                        {
                            LogService.getSingleton().outputLog(patch_name + " patch_check_2.3");
                            File.Copy("./patch/" + patch_info.m_path, dest_file_path);
                            goto download_end;
                        }
                    }

                    LogService.getSingleton().outputLog(patch_name + " patch_check_3");
                    // The first download goes over http. After a hash mismatch, need_https
                    // switches every later attempt to https.
                    try_download_times++;
                    List<string> temp_download_urls = getPatchDownloadUrls();
                    string temp_server_md5;
                    long temp_download_result = downloadFileByMultiThread(temp_download_urls, need_https, m_patch_list[patch_name].m_path, m_patch_list[patch_name].m_size, dest_file_path, out temp_server_md5);
                    if (temp_download_result != 0)
                    {
                        return temp_download_result;
                    }
                    if (patch_info.m_md5 != temp_server_md5)
                    {
                        need_https = true;
                        LogService.getSingleton().outputLog(patch_name + " patch_check_4");
                        throw new Exception("Patch is not correct.");
                    }
                    lock (m_file_md5_info_map)
                    {
                        FileInfo temp_file_info = new FileInfo(dest_file_path);
                        FileMD5Info temp_md5 = new FileMD5Info();
                        temp_md5.m_modify_time = temp_file_info.LastWriteTime;
                        temp_md5.m_size = temp_file_info.Length;
                        temp_md5.m_md5 = temp_server_md5;
                        if (m_file_md5_info_map.ContainsKey(dest_file_path))
                        {
                            m_file_md5_info_map.Remove(dest_file_path);
                        }
                        m_file_md5_info_map.Add(dest_file_path, temp_md5);
                    }
                download_end:
                    LogService.getSingleton().outputLog(patch_name + " patch_check_5r");
                }
                catch (Exception temp_last_exception)
                {
                    Thread.Sleep(100);
                    if (temp_last_exception != null && temp_last_exception.Message != null)
                    {
                        LogService.getSingleton().outputLog(patch_name + " patch_error:" + temp_last_exception.Message);
                    }
                    if (try_patch_times > 5)
                    {
                        return 1;
                    }
                    continue;
                }
                break;
            }
            // The patch's progress entry is set complete on success only, since failures returned
            // above.
            lock (m_downloading_file_info_map)
            {
                DownloadFileInfo temp_downloaded_file_info;
                if (m_downloading_file_info_map.TryGetValue(patch_info.m_path, out temp_downloaded_file_info))
                {
                    temp_downloaded_file_info.m_downloaded_size = temp_downloaded_file_info.m_size;
                }
            }
            return 0;
        }

        /// <summary>
        /// Loads the patch notes for one language on a background thread:
        /// "patch_notes_&lt;language&gt;&lt;k_version_suffix&gt;.txt". After 11 failed attempts,
        /// 500 ms apart, it gives up quietly.
        /// </summary>
        private void requestUpdateInfo(string current_language)
        {
            Thread temp_request_update_info = new Thread(() =>
            {
                int retry_count = 0;
                while (true)
                {
                    if (retry_count > 10)
                    {
                        return;
                    }
                    retry_count++;
                    GC.Collect();
                    HttpWebRequest request = null;
                    HttpWebResponse response = null;
                    List<UpdateInfo> temp_update_info_list = new List<UpdateInfo>();
                    try
                    {
                        request = (HttpWebRequest)HttpWebRequest.Create("http://admin.launcher.example/patch_notes_" + current_language + getSingleton().k_version_suffix + ".txt");
                        if (!string.IsNullOrWhiteSpace(DownloadService.getSingleton().k_proxy_address))
                        {
                            request.Proxy = new WebProxy(DownloadService.getSingleton().k_proxy_address);
                            request.Proxy.Credentials = new NetworkCredential(DownloadService.getSingleton().k_proxy_account, DownloadService.getSingleton().k_proxy_password, DownloadService.getSingleton().k_proxy_domain);
                        }
                        else
                        {
                            request.Proxy = null;
                        }
                        request.KeepAlive = false;
                        request.Timeout = 100000;
                        request.ReadWriteTimeout = 100000;
                        response = (HttpWebResponse)request.GetResponse();
                        Stream rsps_stream = response.GetResponseStream();
                        StreamReader update_info_stream_reader = new StreamReader(rsps_stream);
                        string temp_update_info = "";
                        Version temp_update_version = new Version();
                        bool first_information = true;
                        while (!update_info_stream_reader.EndOfStream)
                        {
                            string temp_version_str = update_info_stream_reader.ReadLine();
                            Version temp_version;
                            // A line like "[1.2.3]" starts a new section, and the following lines
                            // are joined with CRLF until the next header. Text before the first
                            // header is discarded. Each finished section becomes an UpdateInfo
                            // with its version text.
                            if (temp_version_str.StartsWith("[") && temp_version_str.EndsWith("]") && Version.TryParse(temp_version_str.Replace("[", "").Replace("]", ""), out temp_version))
                            {
                                if (!first_information)
                                {
                                    temp_update_info_list.Add(new UpdateInfo(temp_update_version.ToString(), temp_update_info));
                                }
                                first_information = false;
                                temp_update_info = "";
                                temp_update_version = temp_version;
                            }
                            else
                            {
                                temp_update_info += temp_version_str + "\r\n";
                            }
                        }
                        if (!first_information)
                        {
                            temp_update_info_list.Add(new UpdateInfo(temp_update_version.ToString(), temp_update_info));
                        }
                        update_info_stream_reader.Close();
                        rsps_stream.Close();
                        response.Close();
                        request.Abort();
                    }
                    catch (Exception)
                    {
                        if (response != null)
                        {
                            response.Close();
                            response = null;
                        }
                        if (request != null)
                        {
                            request.Abort();
                            request = null;
                        }
                        Thread.Sleep(500);
                        continue;
                    }
                    // The language's list is replaced whole, and the display event fires only
                    // after a successful load.
                    lock (m_update_info_language_map)
                    {
                        m_update_info_language_map[current_language] = temp_update_info_list;
                    }
                    break;
                }
                m_display_update_info_event?.Invoke();
                return;
            });
            temp_request_update_info.Name = "DisplayUpdateInfoThread_" + current_language;
            temp_request_update_info.IsBackground = true;
            temp_request_update_info.Start();
        }

        /// <summary>
        /// Blocks, polling every 50 ms, until no moveFile call is in progress.
        /// </summary>
        public void waitForMoveFinished()
        {
            long temp_move_thread_count = Interlocked.Read(ref m_move_thread_count);
            while (temp_move_thread_count != 0)
            {
                Thread.Sleep(50);
                temp_move_thread_count = Interlocked.Read(ref m_move_thread_count);
            }
        }

        /// <summary>
        /// Writes the hash cache in the format init reads: the tag, the count, then path, MD5 (null
        /// written as ""), size and DateTime.ToBinary for each entry. The file is truncated first.
        /// Any error is swallowed, so a failed write leaves init to rebuild hashes from the files.
        /// </summary>
        public void dumpFileCache()
        {
            try
            {
                using (FileStream stream = File.Open(".\\file_cache.data", FileMode.OpenOrCreate))
                {
                    stream.SetLength(0);
                    BinaryWriter writer = new BinaryWriter(stream);
                    writer.Write("file_md5_cache");
                    writer.Write(m_file_md5_info_map.Count);
                    foreach (KeyValuePair<string, FileMD5Info> file_md5_info in m_file_md5_info_map)
                    {
                        writer.Write(file_md5_info.Key);
                        writer.Write(file_md5_info.Value.m_md5 ?? "");
                        writer.Write(file_md5_info.Value.m_size);
                        writer.Write(file_md5_info.Value.m_modify_time.ToBinary());
                    }
                    writer.Flush();
                    stream.Flush();
                    stream.Close();
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
