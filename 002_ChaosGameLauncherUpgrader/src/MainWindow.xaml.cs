/*
 * Keeps Starter.exe and GameLauncher.exe in the working directory at the newest versions named in
 * remote version lists, then starts GameLauncher.exe and exits. The constructor loads optional
 * overrides from Config.xml, picks and applies a language resource dictionary, checks that MD5 can
 * be used, and starts a background thread. That thread runs four retried stages in order: read the
 * starter list, download the starter if its MD5 differs, then repeat both steps for the launcher.
 * Progress goes to the window through the dispatcher. MD5Code supplies the lowercase hex digests
 * used both to compare files and to sign download URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using System.Net;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Chaos.GameLauncherUpgrader
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>

    public partial class MainWindow : Window
    {
        Version m_game_launcher_version = new System.Version(0, 0, 2, 26);

        /// <summary>
        /// These are defaults for the download host, the three parts of the version-list URL, and
        /// the proxy. Each one is replaced by the matching child element of root in Config.xml when
        /// that element exists.
        /// </summary>
        string k_game_download_url = "d37.gdl.game-cdn.example";
        string k_patch_list_http_type = "https";
        string k_patch_list_start_url = "d37.update.game-cdn.example/pl";
        string k_patch_list_end_url = "_cn_obt";
        string k_proxy_address = "";
        string k_proxy_account = "";
        string k_proxy_password = "";
        string k_proxy_domain = "";
        string k_start_arg = "";
        /// <summary>
        /// Empty means no override. getCurrentLanguage then falls back to the thread culture when
        /// client.cfg is absent.
        /// </summary>
        string k_launcher_language = "";

        /// <summary>
        /// This secret is mixed into the key1 hash of every download URL built by
        /// mixDownloadUrlWithSecretKey.
        /// </summary>
        private static string k_download_url_mix_key = "DOWNLOAD_URL_KEY_PLACEHOLDER";
        /// <summary>
        /// Forwarded as the only argument to GameLauncher.exe. App sets it from the first
        /// command-line argument.
        /// </summary>
        public string m_running_mode = "yimingjingren";

        /// <summary>
        /// Appends two query parameters. key2 is the seconds elapsed since 1970-01-01, taken from
        /// the local clock and written as uppercase hex padded to at least four digits. key1 is the
        /// MD5 hex of the secret + "/" + filePath + key2. For example, a timestamp of 255 gives
        /// key2 "00FF" and hashes secret + "/" + filePath + "00FF". Real timestamps already have
        /// more than four hex digits, so the padding does not change them.
        /// </summary>
        private static string mixDownloadUrlWithSecretKey(string originalUrl, string filePath)
        {
            long timestamp = (long)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
            string key0 = Convert.ToString(timestamp, 16).ToUpper().PadLeft(4, '0');
            string key1_0 = k_download_url_mix_key + "/" + filePath + key0;
            string key1 = MD5Code.GetMD5HashFromString(key1_0);
            return originalUrl + "?key1=" + key1 + "&key2=" + key0;
        }

        /// <summary>
        /// The order matters. Config.xml must be read before getCurrentLanguage, which may return
        /// the configured language. The dictionary order must be set before InitializeComponent.
        /// The update thread starts last, once MD5 has been checked.
        /// </summary>
        public MainWindow(string running_mode)
        {
            m_running_mode = running_mode;

            // The callback is added to the process-wide ServicePointManager, so it applies to
            // every HTTPS request made here. The connection limit is also lifted for all hosts.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(onServerCertificateValidationCallback);
            ServicePointManager.DefaultConnectionLimit = Int32.MaxValue;

            // Every element is optional; a missing one leaves its default unchanged. InnerText is
            // taken as is, without trimming.
            if (File.Exists("Config.xml"))
            {
                XmlDocument configXml = new XmlDocument();
                configXml.Load("Config.xml");
                if (configXml["root"]["game_download_url"] != null)
                {
                    k_game_download_url = configXml["root"]["game_download_url"].InnerText;
                }
                if (configXml["root"]["patch_list_http_type"] != null)
                {
                    k_patch_list_http_type = configXml["root"]["patch_list_http_type"].InnerText;
                }
                if (configXml["root"]["patch_list_start_url"] != null)
                {
                    k_patch_list_start_url = configXml["root"]["patch_list_start_url"].InnerText;
                }
                if (configXml["root"]["patch_list_end_url"] != null)
                {
                    k_patch_list_end_url = configXml["root"]["patch_list_end_url"].InnerText;
                }
                if (configXml["root"]["proxy_address"] != null)
                {
                    k_proxy_address = configXml["root"]["proxy_address"].InnerText;
                }
                if (configXml["root"]["proxy_account"] != null)
                {
                    k_proxy_account = configXml["root"]["proxy_account"].InnerText;
                }
                if (configXml["root"]["proxy_password"] != null)
                {
                    k_proxy_password = configXml["root"]["proxy_password"].InnerText;
                }
                if (configXml["root"]["proxy_domain"] != null)
                {
                    k_proxy_domain = configXml["root"]["proxy_domain"].InnerText;
                }
                if(configXml["root"]["start_arg"] != null)
                {
                    k_start_arg = configXml["root"]["start_arg"].InnerText;
                }
                if (configXml["root"]["launcher_language"] != null)
                {
                    k_launcher_language = configXml["root"]["launcher_language"].InnerText;
                }
            }

            string language = getCurrentLanguage();
            changeAppLanguage(language);

            InitializeComponent();

            // All file comparisons and URL keys depend on MD5, so an error is shown and shutdown
            // is requested when it cannot be made usable.
            if (!MD5Code.initialize())
            {
                MessageBox.Show(Application.Current.TryFindResource("cannot_initialize_md5").ToString(), Application.Current.TryFindResource("error").ToString());
                Application.Current.Shutdown();
            }

            updateGameLauncher();

        }

        /// <summary>
        /// Accepts a server certificate only when no SSL policy error was reported.
        /// </summary>
        bool onServerCertificateValidationCallback(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }

        /// <summary>
        /// The whole update runs on one background thread so the window stays responsive. Each
        /// stage is a loop of up to 10 attempts, 100 ms apart. After the 10th failure the stage
        /// gives up and the next stage continues with whatever state was reached, so the final
        /// launch step always runs.
        /// </summary>
        void updateGameLauncher() {
            Thread thread = new Thread(delegate ()
            {
                // These are declared outside the retry loop. Entries parsed before a failed
                // attempt stay in place and are compared against on the next attempt.
                Version latestStarterFileVersion = null;
                string latestStarterVersion = null, latestStarterExeMd5Hash = null;
                long starterDownloadSize = 0;
                int autoRespawnCount = 0;
                while (true)
                {
                    autoRespawnCount++;
                    GC.Collect();
                    HttpWebRequest httpWebRequestVersion = null;
                    HttpWebResponse httpWebResponseVersion = null;
                    try
                    {
                        // The list URL is the scheme, "://", the start URL,
                        // "/starter_version_list" and the end suffix joined with no separators.
                        httpWebRequestVersion = (HttpWebRequest)WebRequest.Create(k_patch_list_http_type + "://" + k_patch_list_start_url + "/starter_version_list" + k_patch_list_end_url);
                        // A proxy is used only when the address is not blank. Setting Proxy to
                        // null sends the request directly, ignoring any system default proxy.
                        if (!string.IsNullOrWhiteSpace(k_proxy_address))
                        {
                            httpWebRequestVersion.Proxy = new WebProxy(k_proxy_address);
                            httpWebRequestVersion.Proxy.Credentials = new NetworkCredential(k_proxy_account, k_proxy_password, k_proxy_domain);
                        }
                        else
                        {
                            httpWebRequestVersion.Proxy = null;
                        }
                        // Each request closes its connection and gives up after 5 seconds waiting
                        // for the response or for a read. The failure then counts as one attempt.
                        httpWebRequestVersion.KeepAlive = false;
                        httpWebRequestVersion.Timeout = 5000;
                        httpWebRequestVersion.ReadWriteTimeout = 5000;
                        httpWebResponseVersion = (HttpWebResponse)httpWebRequestVersion.GetResponse();
                        Stream stream = httpWebResponseVersion.GetResponseStream();
                        StreamReader sr = new StreamReader(stream);
                        while (!sr.EndOfStream)
                        {
                            string[] sa = sr.ReadLine().Split(' ');
                            string fileName = sa[0];
                            Version fileVersion = Version.Parse(fileName.Replace("gs-", "").Replace(".exe", ""));
                            if (latestStarterVersion == null || fileVersion > latestStarterFileVersion)
                            {
                                latestStarterVersion = fileName;
                                latestStarterFileVersion = fileVersion;
                                latestStarterExeMd5Hash = sa[1];
                                starterDownloadSize = Int64.Parse(sa[2]);
                            }
                        }
                        sr.Close();
                        stream.Close();
                        httpWebResponseVersion.Close();
                        httpWebRequestVersion.Abort();
                    } catch {
                        try
                        {
                            if (httpWebResponseVersion != null)
                            {
                                httpWebResponseVersion.Close();
                                httpWebResponseVersion = null;
                            }
                            if (httpWebRequestVersion != null)
                            {
                                httpWebRequestVersion.Abort();
                                httpWebRequestVersion = null;
                            }
                        } catch {

                        }
                        if (autoRespawnCount < 10)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                    }
                    break;
                }

                autoRespawnCount = 0;
                while (true)
                {
                    autoRespawnCount++;
                    GC.Collect();
                    HttpWebRequest httpWebRequestGameLauncher = null;
                    HttpWebResponse httpWebResponseGameLauncher = null;
                    FileStream fs = null;
                    try
                    {
                        // If no list entry was ever read, this stage downloads nothing.
                        if(latestStarterVersion != null)
                        {
                            // This placeholder can never equal a hex digest, so a missing
                            // Starter.exe always compares unequal and is downloaded.
                            string original_md5 = "fuck";
                            if (File.Exists(".\\Starter.exe"))
                            {
                                original_md5 = MD5Code.GetMD5HashFromFile(".\\Starter.exe");
                            }
                            if(original_md5 != latestStarterExeMd5Hash)
                            {
                                // The signed URL uses the listed file name both as the path on the
                                // download host and as the filePath hashed into key1.
                                httpWebRequestGameLauncher = (HttpWebRequest)WebRequest.Create(mixDownloadUrlWithSecretKey("https://" + k_game_download_url + "/" + latestStarterVersion, latestStarterVersion));
                                if (!string.IsNullOrWhiteSpace(k_proxy_address))
                                {
                                    httpWebRequestGameLauncher.Proxy = new WebProxy(k_proxy_address);
                                    httpWebRequestGameLauncher.Proxy.Credentials = new NetworkCredential(k_proxy_account, k_proxy_password, k_proxy_domain);
                                }
                                else
                                {
                                    httpWebRequestGameLauncher.Proxy = null;
                                }
                                httpWebRequestGameLauncher.KeepAlive = false;
                                httpWebRequestGameLauncher.Timeout = 5000;
                                httpWebRequestGameLauncher.ReadWriteTimeout = 5000;
                                httpWebResponseGameLauncher = (HttpWebResponse)httpWebRequestGameLauncher.GetResponse();
                                Stream stream = httpWebResponseGameLauncher.GetResponseStream();
                                // The download goes to a temp file, so the existing Starter.exe
                                // stays untouched until the new copy has passed the MD5 check.
                                fs = new FileStream(".\\Starter.exe.temp", FileMode.OpenOrCreate);
                                byte[] buffer = new byte[1024];
                                long downloaded_bytes = 0;
                                int nowReadCount = 0;
                                while (true)
                                {
                                    // The starter download fills 0 to 20 of the bar. For example,
                                    // 300000 of 600000 bytes gives 300000 * 20 / 600000 = 10.
                                    // Progress is reported before each read, so the first value is
                                    // 0.
                                    setCurrentProgressBarValue(downloaded_bytes * 20 / starterDownloadSize, 100);
                                    nowReadCount = stream.Read(buffer, 0, buffer.Length);
                                    downloaded_bytes += nowReadCount;
                                    if (nowReadCount == 0)
                                    {
                                        break;
                                    }
                                    fs.Write(buffer, 0, nowReadCount);
                                    fs.Flush();
                                }
                                stream.Close();
                                httpWebResponseGameLauncher.Close();
                                fs.Close();
                                httpWebRequestGameLauncher.Abort();

                                // On a mismatch the temp file is deleted and an exception is
                                // thrown. That counts as a failed attempt, so the file is
                                // downloaded again.
                                if (MD5Code.GetMD5HashFromFile(".\\Starter.exe.temp") != latestStarterExeMd5Hash)
                                {
                                    File.Delete(".\\Starter.exe.temp");
                                    throw new InvalidDataException("Starter.exe checksum mismatch");
                                }

                                // The read-only flag is cleared first so that deleting the old
                                // file does not fail. The verified temp file then takes its name.
                                if (File.Exists(".\\Starter.exe"))
                                {
                                    FileInfo info = new FileInfo(".\\Starter.exe");
                                    if (info.IsReadOnly)
                                    {
                                        info.IsReadOnly = false;
                                    }
                                    info.Delete();
                                }
                                File.Move(".\\Starter.exe.temp", ".\\Starter.exe");
                            }
                        }
                    }
                    catch
                    {
                        try
                        {
                            if (httpWebResponseGameLauncher != null)
                            {
                                httpWebResponseGameLauncher.Close();
                                httpWebResponseGameLauncher = null;
                            }
                            if (httpWebRequestGameLauncher != null)
                            {
                                httpWebRequestGameLauncher.Abort();
                                httpWebRequestGameLauncher = null;
                            }
                            if (fs != null)
                            {
                                fs.Close();
                                fs = null;
                            }
                        }
                        catch
                        {

                        }
                        if (autoRespawnCount < 10)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                    }
                    break;
                }

                // Set to 20 after the starter stage whether it succeeded, failed or had nothing to
                // do.
                setCurrentProgressBarValue(20, 100);

                // The launcher stages repeat the starter stages with "game_launcher_version_list",
                // the "gl-" prefix and GameLauncher.exe.
                Version latestLauncherFileVersion = null;
                string latestGameLauncherVersion = null, latestLauncherExeMd5Hash = null;
                long launcherDownloadSize = 0;
                autoRespawnCount = 0;
                while (true)
                {
                    autoRespawnCount++;
                    GC.Collect();
                    HttpWebRequest httpWebRequestVersion = null;
                    HttpWebResponse httpWebResponseVersion = null;
                    try
                    {
                        httpWebRequestVersion = (HttpWebRequest)WebRequest.Create(k_patch_list_http_type + "://" + k_patch_list_start_url + "/game_launcher_version_list" + k_patch_list_end_url);
                        if (!string.IsNullOrWhiteSpace(k_proxy_address))
                        {
                            httpWebRequestVersion.Proxy = new WebProxy(k_proxy_address);
                            httpWebRequestVersion.Proxy.Credentials = new NetworkCredential(k_proxy_account, k_proxy_password, k_proxy_domain);
                        }
                        else
                        {
                            httpWebRequestVersion.Proxy = null;
                        }
                        httpWebRequestVersion.KeepAlive = false;
                        httpWebRequestVersion.Timeout = 5000;
                        httpWebRequestVersion.ReadWriteTimeout = 5000;
                        httpWebResponseVersion = (HttpWebResponse)httpWebRequestVersion.GetResponse();
                        Stream stream = httpWebResponseVersion.GetResponseStream();
                        StreamReader sr = new StreamReader(stream);
                        while (!sr.EndOfStream)
                        {
                            string[] sa = sr.ReadLine().Split(' ');
                            string fileName = sa[0];
                            Version fileVersion = Version.Parse(fileName.Replace("gl-", "").Replace(".exe", ""));

                            if (latestGameLauncherVersion == null || fileVersion > latestLauncherFileVersion)
                            {
                                latestGameLauncherVersion = fileName;
                                latestLauncherFileVersion = fileVersion;
                                latestLauncherExeMd5Hash = sa[1];
                                launcherDownloadSize = Int64.Parse(sa[2]);
                            }

                        }
                        sr.Close();
                        stream.Close();
                        httpWebResponseVersion.Close();
                        httpWebRequestVersion.Abort();
                    }
                    catch
                    {
                        try
                        {
                            if (httpWebResponseVersion != null)
                            {
                                httpWebResponseVersion.Close();
                                httpWebResponseVersion = null;
                            }
                            if (httpWebRequestVersion != null)
                            {
                                httpWebRequestVersion.Abort();
                                httpWebRequestVersion = null;
                            }
                        }
                        catch
                        {

                        }
                        if (autoRespawnCount < 10)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                    }
                    break;
                }

                autoRespawnCount = 0;
                while (true)
                {
                    autoRespawnCount++;
                    GC.Collect();
                    HttpWebRequest httpWebRequestGameLauncher = null;
                    HttpWebResponse httpWebResponseGameLauncher = null;
                    FileStream fs = null;
                    try
                    {
                        if(latestGameLauncherVersion != null)
                        {
                            // The same placeholder as in the starter stage forces a download when
                            // GameLauncher.exe is missing. GetMD5HashFromFile's fallback value
                            // also never matches the listed digest.
                            string original_md5 = "fuck";
                            if (File.Exists(".\\GameLauncher.exe"))
                            {
                                original_md5 = MD5Code.GetMD5HashFromFile(".\\GameLauncher.exe");
                            }
                            if(original_md5 != latestLauncherExeMd5Hash)
                            {
                                httpWebRequestGameLauncher = (HttpWebRequest)WebRequest.Create(mixDownloadUrlWithSecretKey("https://" + k_game_download_url + "/" + latestGameLauncherVersion, latestGameLauncherVersion));
                                if (!string.IsNullOrWhiteSpace(k_proxy_address))
                                {
                                    httpWebRequestGameLauncher.Proxy = new WebProxy(k_proxy_address);
                                    httpWebRequestGameLauncher.Proxy.Credentials = new NetworkCredential(k_proxy_account, k_proxy_password, k_proxy_domain);
                                }
                                else
                                {
                                    httpWebRequestGameLauncher.Proxy = null;
                                }
                                httpWebRequestGameLauncher.KeepAlive = false;
                                httpWebRequestGameLauncher.Timeout = 5000;
                                httpWebRequestGameLauncher.ReadWriteTimeout = 5000;
                                httpWebResponseGameLauncher = (HttpWebResponse)httpWebRequestGameLauncher.GetResponse();
                                Stream stream = httpWebResponseGameLauncher.GetResponseStream();
                                fs = new FileStream(".\\GameLauncher.exe.temp", FileMode.OpenOrCreate);
                                byte[] buffer = new byte[1024];
                                long downloaded_bytes = 0;
                                int nowReadCount = 0;
                                while (true)
                                {
                                    // The launcher download fills 20 to 100 of the bar. For
                                    // example, 250000 of 1000000 bytes gives 250000 * 80 / 1000000
                                    // + 20 = 40.
                                    setCurrentProgressBarValue(downloaded_bytes * 80 / launcherDownloadSize + 20, 100);
                                    nowReadCount = stream.Read(buffer, 0, buffer.Length);
                                    downloaded_bytes += nowReadCount;
                                    if (nowReadCount == 0)
                                    {
                                        break;
                                    }
                                    fs.Write(buffer, 0, nowReadCount);
                                    fs.Flush();
                                }
                                stream.Close();
                                httpWebResponseGameLauncher.Close();
                                fs.Close();
                                httpWebRequestGameLauncher.Abort();

                                // A mismatch deletes the temp file and triggers a retry, just like
                                // the starter check.
                                if (MD5Code.GetMD5HashFromFile(".\\GameLauncher.exe.temp") != latestLauncherExeMd5Hash)
                                {
                                    File.Delete(".\\GameLauncher.exe.temp");
                                    throw new InvalidDataException("GameLauncher.exe checksum mismatch");
                                }

                                if (File.Exists(".\\GameLauncher.exe"))
                                {
                                    FileInfo info = new FileInfo(".\\GameLauncher.exe");
                                    if (info.IsReadOnly)
                                    {
                                        info.IsReadOnly = false;
                                    }
                                    info.Delete();
                                }
                                File.Move(".\\GameLauncher.exe.temp", ".\\GameLauncher.exe");
                            }
                        }
                    }
                    catch
                    {
                        try
                        {
                            if (httpWebResponseGameLauncher != null)
                            {
                                httpWebResponseGameLauncher.Close();
                                httpWebResponseGameLauncher = null;
                            }
                            if (httpWebRequestGameLauncher != null)
                            {
                                httpWebRequestGameLauncher.Abort();
                                httpWebRequestGameLauncher = null;
                            }
                            if (fs != null)
                            {
                                fs.Close();
                                fs = null;
                            }
                        }
                        catch
                        {

                        }
                        if (autoRespawnCount < 10)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                    }
                    break;
                }

                // Shows a full bar after both stages, even if some of them gave up.
                setCurrentProgressBarValue(100, 100);

                // Waits one second, then launches from the UI thread through the dispatcher.
                Thread.Sleep(1000);
                this.Dispatcher.BeginInvoke(new Action(delegate ()
                {
                    
                    // The launcher is started only if the file exists, whether it is freshly
                    // downloaded or an older copy. A failed start is retried once after 2 seconds.
                    // That sleep runs on the UI thread, and errors from the second try are
                    // ignored.
                    if (File.Exists(".\\GameLauncher.exe"))
                    {
                        try
                        {
                            Process process = new Process();
                            process.StartInfo.FileName = Environment.CurrentDirectory + "\\GameLauncher.exe";
                            process.StartInfo.Arguments = m_running_mode;
                            process.StartInfo.WorkingDirectory = Environment.CurrentDirectory;//执行路径
                            process.Start();
                        }
                        catch
                        {
                            try {
                                Thread.Sleep(2000);
                                Process process = new Process();
                                process.StartInfo.FileName = Environment.CurrentDirectory + "\\GameLauncher.exe";
                                process.StartInfo.Arguments = m_running_mode;
                                process.StartInfo.WorkingDirectory = Environment.CurrentDirectory;//执行路径
                                process.Start();
                            }
                            catch
                            {

                            }
                        }
                    }
                    else
                    {
                        // Shown only when GameLauncher.exe is absent; failed starts above show
                        // nothing.
                        MessageBox.Show(Application.Current.TryFindResource("update_launcher_failed").ToString(), Application.Current.TryFindResource("error").ToString(), MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    
                    // Reached on every branch, so the application exits whether or not the
                    // launcher started.
                    Application.Current.Shutdown();
                }));
            });
            thread.Name = "UpdateGameLauncherThread";
            // As a background thread it does not by itself keep the process alive once shutdown
            // begins.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Called from the update thread, so the change is queued to the window's dispatcher. The
        /// percentage is current_value * 100 / max_value in integer math; for example, (37, 100)
        /// gives 37. A max_value of 0 leaves the bar unchanged instead of dividing by zero.
        /// </summary>
        void setCurrentProgressBarValue(long current_value, long max_value)
        {
            this.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                if(max_value != 0)
                {
                    int percentage = (int)(current_value * 100 / max_value);
                    m_progress_bar.Value = percentage;
                }
                
            }));
        }

        /// <summary>
        /// Order of precedence: when .\content\client.cfg is missing, the Config.xml language is
        /// used if set, otherwise "cn" for a zh-CN thread culture and "en" for every other culture.
        /// When the file exists, its language line wins.
        /// </summary>
        public string getCurrentLanguage()
        {
            string client_config_file = ".\\content\\client.cfg";

            if (!File.Exists(client_config_file))
            {
                try
                {
                    if(!string.IsNullOrWhiteSpace(k_launcher_language))
                    {
                        return k_launcher_language;
                    }
                }
                catch
                {

                }
                if(Thread.CurrentThread.CurrentCulture.Name == "zh-CN")
                {
                    return "cn";
                }
                else
                {
                    return "en";
                }
            }

            // File.Open with only a FileMode asks for read and write access, which a read-only
            // file refuses, so the flag is cleared first.
            FileInfo info = new FileInfo(client_config_file);
            if (info.IsReadOnly)
            {
                info.IsReadOnly = false;
            }

            FileStream fs = File.Open(client_config_file, FileMode.OpenOrCreate);
            StreamReader sr = new StreamReader(fs);
            string str = sr.ReadLine();
            // Scans for the first line starting with "language=" and returns the rest of it, so
            // "language=en" yields "en". If there is no such line, "cn" is returned.
            while (str != null && !str.StartsWith("language="))
            {
                str = sr.ReadLine();
            }
            if (str != null)
            {
                str = str.Replace("language=", "");
            }
            else
            {
                str = "cn";
            }
            fs.Close();

            return str;
        }

        void changeAppLanguage(string language)
        {
            // Resource dictionaries are matched by their Source text exactly as written, for
            // example "string_resource_en.xaml" for "en".
            string res_url = "string_resource_" + language + ".xaml";

            ResourceDictionary target_res = null;

            foreach (ResourceDictionary res in Application.Current.Resources.MergedDictionaries)
            {
                if (res.Source.OriginalString.Equals(res_url))
                {
                    target_res = res;
                    break;
                }
            }

            // A language with no matching dictionary leaves the resources as they are.
            if (target_res == null)
            {
                return;
            }

            // WPF searches merged dictionaries from last to first. Moving the match to the end
            // makes its strings win over any other language dictionary that defines the same keys.
            Application.Current.Resources.MergedDictionaries.Remove(target_res);
            Application.Current.Resources.MergedDictionaries.Add(target_res);
        }

    }

    /// <summary>
    /// Static MD5 helpers. initialize checks that the algorithm can be created, and the two GetMD5
    /// methods return 32-character lowercase hex digests.
    /// </summary>
    public class MD5Code
    {
        /// <summary>
        /// First tries to create an MD5 provider. If that throws, it tries to set Enabled to 0
        /// under the FipsAlgorithmPolicy key in HKEY_LOCAL_MACHINE and ignores any failure to open
        /// or write the key. The second creation attempt then decides the result.
        /// </summary>
        public static bool initialize()
        {
            try
            {
                //尝试看看能不能用md5算法，不能的话，自动复位配置（用于解决一些央企电脑的保密配置阻止了进程访问md5算法的问题）
                System.Security.Cryptography.MD5CryptoServiceProvider MD5CSP = new System.Security.Cryptography.MD5CryptoServiceProvider();
                return true;
            }
            catch (Exception)
            {
                try
                {
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy", true).SetValue("Enabled", "0", Microsoft.Win32.RegistryValueKind.DWord);
                }
                catch
                {
                }
            }
            try
            {
                //再尝试看看能不能用md5算法，不能的话，装死退出
                System.Security.Cryptography.MD5CryptoServiceProvider MD5CSP = new System.Security.Cryptography.MD5CryptoServiceProvider();
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes the file's bytes into lowercase hex. On any failure, such as a missing or locked
        /// file, it returns a random fraction as text. That value contains a dot and never equals a
        /// digest, so callers treat the file as changed or as failing verification.
        /// </summary>
        public static string GetMD5HashFromFile(string file_path)
        {
            try
            {
                byte[] retVal;
                using (FileStream file = new FileStream(file_path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    retVal = md5.ComputeHash(file);
                    file.Close();
                }

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch(Exception)
            {
                return new Random().NextDouble().ToString();
            }
        }
        /// <summary>
        /// Hashes the UTF-8 bytes of the string into the same lowercase hex format. The same random
        /// fallback applies, which would give a key1 the download host cannot match.
        /// </summary>
        public static string GetMD5HashFromString(string str)
        {
            try
            {
                System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
                byte[] md5Data = md5.ComputeHash(data);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < md5Data.Length; i++)
                {
                    sb.Append(md5Data[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch(Exception)
            {
                return new Random().NextDouble().ToString();
            }
            
        }
    }
}
