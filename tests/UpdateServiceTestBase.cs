/*
 * Gives each test a fresh temporary game folder as the current directory and a running
 * UpdateService wired to recording callbacks. The constructor writes Config.xml, clears state that
 * the server and service singletons kept from earlier tests and serves empty defaults for the
 * lists a check reads. It then calls init and subscribes the events, and Dispose restores the old
 * directory and deletes the folder. The notes, button and state callbacks append names to m_events
 * under its lock and pulse it; waitForEvents waits on that, and checkUpdateAndWait uses it to
 * block until a check ends. The other helpers build server content and local installs from the
 * same seeded byte arrays, so tests can compare MD5s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The code keeps singletons and works in the current directory, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chaos.GameLauncher.Tests
{
    /// <summary>
    /// Joins UpdateService as MainWindow does: a game folder as working directory with a Config.xml
    /// that points the list requests at the loopback server, init(), the working drive set and all
    /// nine events subscribed.
    /// </summary>
    public abstract class UpdateServiceTestBase : IDisposable
    {
        /// <summary>
        /// These paths use the backslash form of deploy info; localPath maps them into the game
        /// folder.
        /// </summary>
        protected const string k_data_path = "\\content\\_package\\client\\data.pak";
        protected const string k_exe_path = "\\game\\x64\\Ship\\client\\game.exe";
        /// <summary>
        /// The seeded Random gives the same 300 KB in every run, so MD5s stay stable.
        /// </summary>
        protected static readonly byte[] k_data_v1 = makeBytes(1, 300 * 1024);
        /// <summary>
        /// Differs from k_data_v1 only in bytes 1000 to 1999, and keeps the same length.
        /// </summary>
        protected static readonly byte[] k_data_v2 = changeBytes(k_data_v1);
        protected static readonly byte[] k_exe = makeBytes(2, 40 * 1024);

        protected readonly LoopbackServer m_server = LoopbackServer.Instance;
        /// <summary>
        /// The service is the same object in every test, so the constructor clears its maps before
        /// init.
        /// </summary>
        protected readonly UpdateService m_service = UpdateService.getSingleton();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        protected readonly string m_directory = Path.Combine(Path.GetTempPath(), "launcher_test_" + Guid.NewGuid().ToString("N"));
        readonly string m_old_directory = Environment.CurrentDirectory;
        readonly List<string> m_events = new List<string>();

        protected UpdateServiceTestBase()
        {
            Directory.CreateDirectory(m_directory);
            Environment.CurrentDirectory = m_directory;
            File.WriteAllText("Config.xml", "<root><patch_list_http_type>http</patch_list_http_type><patch_list_start_url>127.0.0.1:"
                + m_server.m_port + "</patch_list_start_url><patch_list_end_url>_test</patch_list_end_url></root>");
            // Runs before the defaults are added, so no earlier test's files or down hosts remain;
            // a test can overwrite any default through AddText.
            m_server.Clear();
            m_server.AddText("/version_list_test", "game-1.0.0.1.zip 1024\n");
            m_server.AddText("/mini_version_list_test", "");
            m_server.AddText("/hot_patch_list_test", "");
            m_server.AddText("/patch_notes_cn_test.txt", "");
            m_server.AddText("/patch_notes_en_test.txt", "");

            m_service.m_file_md5_info_map.Clear();
            m_service.m_update_info_language_map.Clear();
            // init runs after the chdir and after the maps are cleared, so whatever it loads comes
            // from this folder.
            m_service.init();
            DownloadService.getSingleton().m_current_working_drive = new DriveInfo(Path.GetPathRoot(m_directory));
            // Recorded names are "notes", "button:True"/"button:False" and "state:<key>", and
            // waitForEvents conditions match on these exact strings.
            m_service.m_display_update_info_event = () => record("notes");
            m_service.m_button_enabled_changed_event = enabled => record("button:" + enabled);
            m_service.m_pause_button_visible_changed_event = visible => { };
            m_service.m_update_state_event = (visible, key) => record("state:" + key);
            m_service.m_download_percentage_event = (visible, text) => { };
            m_service.m_download_speed_changed_event = (visible, text) => { };
            m_service.m_update_progress_changed_event = (visible, progress) => { };
            m_service.m_start_game_button_and_check_for_update_button_state_event = (start_visible, check_visible) => { };
            m_service.m_download_tick_enabled_event = enabled => { };
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_old_directory;
            try
            {
                // An IOException, such as from a file still held open, is swallowed and leaves the
                // folder behind.
                Directory.Delete(m_directory, true);
            }
            catch (IOException)
            {
            }
        }

        void record(string name)
        {
            lock (m_events)
            {
                m_events.Add(name);
                // PulseAll wakes a waitForEvents blocked in Monitor.Wait, so it re-checks at once
                // instead of after its one-second wait.
                Monitor.PulseAll(m_events);
            }
        }

        protected List<string> snapshotEvents()
        {
            lock (m_events)
            {
                // Returns a copy made under the lock, so callers can enumerate it while service
                // threads keep adding.
                return new List<string>(m_events);
            }
        }

        /// <summary>
        /// Waits until the condition holds over the events seen so far; fails after the timeout.
        /// </summary>
        protected void waitForEvents(Func<List<string>, bool> condition, int timeout_seconds = 120)
        {
            DateTime deadline = DateTime.Now.AddSeconds(timeout_seconds);
            lock (m_events)
            {
                // The condition runs under the lock on the live list. Monitor.Wait releases the
                // lock so record can add. The deadline is checked only after a failed condition,
                // so a timeout fails at most about a second late.
                while (!condition(m_events))
                {
                    Assert.True(DateTime.Now < deadline, "timed out; events: " + string.Join(", ", m_events));
                    Monitor.Wait(m_events, 1000);
                }
            }
        }

        /// <summary>
        /// Runs a check as the check and repair buttons do and waits for its end: every check ends in
        /// the hot-patch sync, which enables the buttons again.
        /// </summary>
        protected void checkUpdateAndWait(bool force, int timeout_seconds = 120)
        {
            m_service.checkUpdate(force);
            waitForEvents(events =>
            {
                // Looks for a "button:True" at or after the first "state:sync_hot_patch"; an
                // enabled button recorded before the sync doesn't end the wait.
                int sync = events.IndexOf("state:sync_hot_patch");
                return sync >= 0 && events.Skip(sync).Contains("button:True");
            }, timeout_seconds);
        }

        /// <summary>
        /// Publishes a version's deploy_info.xml and, where given, its files (".exe" served as ".happy").
        /// </summary>
        protected void publishVersion(string version_name, Dictionary<string, byte[]> files, bool publish_files = true)
        {
            StringBuilder deploy_info = new StringBuilder("<deploy_info><files>");
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                // Each entry holds the path as given, with backslashes, the lowercase hex MD5 and
                // the byte length.
                deploy_info.Append("<file><file_path>" + file.Key + "</file_path><md5>" + md5(file.Value) + "</md5><size>" + file.Value.Length + "</size></file>");
                if (publish_files)
                {
                    m_server.m_files["/" + version_name + file.Key.Replace('\\', '/').Replace(".exe", ".happy")] = file.Value;
                }
            }
            // The deploy info is always served; with publish_files false the files it lists get
            // 404.
            m_server.AddText("/" + version_name + "/deploy_info.xml", deploy_info.Append("</files></deploy_info>").ToString());
        }

        /// <summary>
        /// Lays the files of an installed version into the game folder, with its version.xml.
        /// </summary>
        protected void install(string version, Dictionary<string, byte[]> files)
        {
            foreach (KeyValuePair<string, byte[]> file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath(file.Key)));
                File.WriteAllBytes(localPath(file.Key), file.Value);
            }
            File.WriteAllText("version.xml", "<root><version>" + version + "</version><hash>" + md5(Encoding.UTF8.GetBytes(version)) + "</hash></root>");
        }

        protected static Dictionary<string, byte[]> gameFiles(byte[] data)
        {
            return new Dictionary<string, byte[]> { { k_data_path, data }, { k_exe_path, k_exe } };
        }

        protected string localPath(string file_path)
        {
            // Plain concatenation: a key must start with a backslash, as every path here does, to
            // give m_directory + "/content/...".
            return m_directory + file_path.Replace('\\', '/');
        }

        protected string localMd5(string file_path)
        {
            return md5(File.ReadAllBytes(localPath(file_path)));
        }

        protected static string md5(byte[] data)
        {
            using (MD5 hash = MD5.Create())
            {
                // Gives 32 lowercase hex digits without dashes, the form written into deploy info
                // and the patch lists.
                return BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Makes an xdelta patch from old to new with this machine's xdelta3.
        /// </summary>
        protected static byte[] makePatch(byte[] old_data, byte[] new_data)
        {
            string folder = Path.Combine(Path.GetTempPath(), "launcher_patch_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllBytes(Path.Combine(folder, "old"), old_data);
                File.WriteAllBytes(Path.Combine(folder, "new"), new_data);
                // -e encodes, -s old takes old as the source and -f overwrites, so the patch turns
                // old into new; xdelta3 must be on PATH, and a non-zero exit fails the test.
                Process xdelta = Process.Start(new ProcessStartInfo("xdelta3", "-e -f -s old new patch") { WorkingDirectory = folder, UseShellExecute = false });
                xdelta.WaitForExit();
                Assert.Equal(0, xdelta.ExitCode);
                return File.ReadAllBytes(Path.Combine(folder, "patch"));
            }
            finally
            {
                // Runs even when the exit-code assert throws.
                Directory.Delete(folder, true);
            }
        }

        static byte[] makeBytes(int seed, int size)
        {
            byte[] data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        static byte[] changeBytes(byte[] data)
        {
            byte[] changed = (byte[])data.Clone();
            // XOR with 0x5a changes each of the 1000 bytes, because 0x5a is not zero.
            for (int i = 1000; i < 2000; i++)
            {
                changed[i] ^= 0x5a;
            }
            return changed;
        }
    }
}
