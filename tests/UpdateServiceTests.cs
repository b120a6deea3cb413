/*
 * These xUnit facts run whole update checks against the loopback server. Each one arranges server
 * content with publishVersion and AddText, sometimes with a local install, then calls
 * checkUpdateAndWait. It then asserts on file MD5s in the game folder, the paths the server saw,
 * the service's fields and the recorded events. The facts cover a full download into an empty
 * folder, fetching around down hosts, an xdelta patch chain, a forced repair, hot-patch sync with
 * a corrupted first answer and under a speed limit, patch notes, and the manual package list. The
 * last two facts call the pause-time and file-cache members directly, without a check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Chaos.GameLauncher.Tests
{
    public class UpdateServiceTests : UpdateServiceTestBase
    {
        [Fact]
        public void FullUpdateIntoEmptyFolderDownloadsEveryFileAndWritesVersion()
        {
            publishVersion("game-1.0.0.1", gameFiles(k_data_v1));
            m_server.AddText("/patch_list_test", "game-1.0.0.0to1.0.0.1.zip\n");
            Directory.CreateDirectory(localPath("\\content\\_package\\client"));
            File.WriteAllText(localPath("\\content\\_package\\client\\retired.pak"), "not in deploy info");

            checkUpdateAndWait(false);

            Assert.Equal(md5(k_data_v1), localMd5(k_data_path));
            Assert.Equal(md5(k_exe), localMd5(k_exe_path));
            Assert.False(File.Exists(localPath("\\content\\_package\\client\\retired.pak")));
            // The exe must be fetched under its .happy name, the only name publishVersion serves
            // it at.
            Assert.Contains("/game-1.0.0.1/game/x64/Ship/client/game.happy", m_server.m_requested_paths);
            Assert.Equal("1.0.0.1", m_service.m_version);
            // Waits until the button:True that ends the check is the last event, so nothing is
            // still being recorded.
            waitForEvents(events => events.Last() == "button:True");

            // The figures of the 5 s tick: every downloaded byte is counted once.
            long download_speed = 0, check_speed = 0, theoretical_size = 0, current_size = 0;
            // Over one second, 307200 + 40960 = 348160 bytes give 340 KB/s. Both the theoretical
            // and the current size must equal 348160, so no byte was counted twice.
            m_service.advance(ref download_speed, ref check_speed, 1);
            m_service.getUpdateTheoreticalFileSize(ref theoretical_size, ref current_size);
            Assert.Equal((k_data_v1.Length + k_exe.Length) / 1024, download_speed);
            Assert.Equal(k_data_v1.Length + k_exe.Length, theoretical_size);
            Assert.Equal(theoretical_size, current_size);
        }

        [Fact]
        public void DeployInfoIsFetchedFromTheThirdBackupHostWhenTheOthersAreDown()
        {
            publishVersion("game-1.0.0.1", gameFiles(k_data_v1));
            m_server.AddText("/patch_list_test", "game-1.0.0.0to1.0.0.1.zip\n");
            // Requests to these two hosts get 503, so deploy info and files must come from a host
            // that isn't marked down.
            m_server.m_down_hosts["gamedl.example"] = true;
            m_server.m_down_hosts["gamedl02.example"] = true;

            checkUpdateAndWait(false);

            Assert.Equal(md5(k_data_v1), localMd5(k_data_path));
        }

        [Fact]
        public void PatchUpdateBringsChangedFileToNewVersionThroughXdeltaPatchChain()
        {
            // A second file with the same content needs the same patches.
            string copy_path = "\\content\\_package\\client\\copy.pak";
            // Two files with the same old and new content; both must reach v2.
            Dictionary<string, byte[]> old_files = gameFiles(k_data_v1), new_files = gameFiles(k_data_v2);
            old_files[copy_path] = k_data_v1;
            new_files[copy_path] = k_data_v2;
            install("1.0.0.1", old_files);
            publishVersion("game-1.0.0.1", old_files);
            publishVersion("game-1.0.0.2", new_files, false);
            m_server.AddText("/mini_version_list_test", "game-1.0.0.2.zip\n");
            // No direct patch: the chain goes through a middle state, its second step for xdelta3.0.11.exe.
            byte[] middle = k_data_v1.Concat(k_exe).ToArray();
            byte[] first_patch = makePatch(k_data_v1, middle);
            byte[] second_patch = makePatch(middle, k_data_v2);
            // Each patch is served only at the name built from the MD5s of its source and target.
            string first_path = "patches/" + md5(k_data_v1) + "to" + md5(middle) + ".patch";
            string second_path = "patches/" + md5(middle) + "to" + md5(k_data_v2) + ".patch11";
            m_server.m_files["/" + first_path] = first_patch;
            m_server.m_files["/" + second_path] = second_patch;
            // After the version-step line, each patch line gives the name, its MD5 and its length
            // in bytes.
            m_server.AddText("/patch_list_test", "game-1.0.0.1to1.0.0.2.zip\n" + first_path + " " + md5(first_patch) + " " + first_patch.Length + "\n"
                + second_path + " " + md5(second_patch) + " " + second_patch.Length + "\n");

            checkUpdateAndWait(false);

            Assert.Equal(md5(k_data_v2), localMd5(k_data_path));
            // Both files reach v2, and each patch path must have been requested at least once.
            Assert.Equal(md5(k_data_v2), localMd5(copy_path));
            Assert.Contains("/" + first_path, m_server.m_requested_paths);
            Assert.Contains("/" + second_path, m_server.m_requested_paths);
            Assert.Equal("1.0.0.2", m_service.m_version);
        }

        [Fact]
        public void RepairRehashesEveryFileAndRestoresTheBrokenOne()
        {
            install("1.0.0.1", gameFiles(k_data_v1));
            publishVersion("game-1.0.0.1", gameFiles(k_data_v1));
            m_server.AddText("/patch_list_test", "game-1.0.0.0to1.0.0.1.zip\n");
            // The file now holds v2 while the deploy info expects v1, so only rehashing finds it
            // broken.
            File.WriteAllBytes(localPath(k_data_path), k_data_v2);
            FileInfo broken = new FileInfo(localPath(k_data_path));
            // A cache entry that still calls the broken file good: repair must not trust it.
            m_service.m_file_md5_info_map["." + k_data_path] = new FileMD5Info { m_md5 = md5(k_data_v1), m_size = broken.Length, m_modify_time = broken.LastWriteTime };

            // force is true, as for the repair button.
            checkUpdateAndWait(true);

            Assert.Equal(md5(k_data_v1), localMd5(k_data_path));
            Assert.Equal(md5(k_exe), localMd5(k_exe_path));
        }

        [Fact]
        public void HotPatchSyncWritesListedFilesAndDeletesOthers()
        {
            install("1.0.0.1", gameFiles(k_data_v1));
            byte[] hot_patch = k_data_v2.Take(5000).ToArray();
            m_server.m_files["/hotfix_1.0.0.1.pak"] = hot_patch;
            // hotfix_0.9.pak is listed but never served; the asserts expect only
            // hotfix_1.0.0.1.pak, so it is not written and stale.pak is deleted.
            m_server.AddText("/hot_patch_list_test", "hotfix_1.0.0.1.pak " + md5(hot_patch) + " " + hot_patch.Length + "\nhotfix_0.9.pak 00 1\n");
            // The first download comes in corrupted: its checksum sends it round again.
            m_server.m_first_answers["/hotfix_1.0.0.1.pak"] = k_data_v1.Take(5000).ToArray();
            Directory.CreateDirectory(localPath("\\content\\_hot_patch\\client"));
            File.WriteAllText(localPath("\\content\\_hot_patch\\client\\stale.pak"), "old");

            checkUpdateAndWait(false);

            Assert.Equal(md5(hot_patch), localMd5("\\content\\_hot_patch\\client\\hotfix_1.0.0.1.pak"));
            // Two requests: the corrupted first answer, then the good file from m_files.
            Assert.Equal(2, m_server.m_requested_paths.Count(path => path == "/hotfix_1.0.0.1.pak"));
            Assert.Equal(new[] { "hotfix_1.0.0.1.pak" }, Directory.GetFiles(localPath("\\content\\_hot_patch\\client")).Select(Path.GetFileName));
            // A hot-patch sync alone must not report this state.
            Assert.DoesNotContain("state:generating_mysterious_file", snapshotEvents());
        }

        [Fact]
        public void HotPatchSyncUnderSpeedLimitGoesOnAtEachTick()
        {
            install("1.0.0.1", gameFiles(k_data_v1));
            // 240 KB, which is more than a single tick lets through under the limit set below.
            byte[] hot_patch = k_data_v1.Take(240 * 1024).ToArray();
            m_server.m_files["/hotfix_1.0.0.1.pak"] = hot_patch;
            m_server.AddText("/hot_patch_list_test", "hotfix_1.0.0.1.pak " + md5(hot_patch) + " " + hot_patch.Length + "\n");
            // MainWindow's 5 s tick, started and stopped by the event; only this test joins it.
            System.Timers.Timer tick = new System.Timers.Timer(5000);
            tick.Elapsed += (sender, e) =>
            {
                long download_speed = 0, check_speed = 0;
                m_service.advance(ref download_speed, ref check_speed, 5);
            };
            m_service.m_download_tick_enabled_event = enabled => tick.Enabled = enabled;
            // The limit lives on the singleton, so it is saved here and restored in finally for
            // later tests.
            long speed_limit = m_service.m_download_speed_limited;
            m_service.m_download_speed_limited = 16 * 1024;
            try
            {
                // The limit lets about 100 KB through per tick, so the file needs two ticks.
                checkUpdateAndWait(false, 40);
            }
            finally
            {
                m_service.m_download_speed_limited = speed_limit;
                // Disposing stops the timer, so no tick reaches the service after this test.
                tick.Dispose();
            }

            Assert.Equal(md5(hot_patch), localMd5("\\content\\_hot_patch\\client\\hotfix_1.0.0.1.pak"));
        }

        [Fact]
        public void PatchNotesKeepEverySectionIncludingOneEndingInZero()
        {
            install("1.0.0.1", gameFiles(k_data_v1));
            m_server.AddText("/patch_notes_cn_test.txt", "[1.0.0.2]\n新内容\n[1.0.0.0]\n首个版本\n");
            m_server.AddText("/patch_notes_en_test.txt", "[1.0.0.2]\nNew content\nMore\n[1.0.0.0]\nFirst version\n");

            checkUpdateAndWait(false);
            // Waits for two "notes" events, so both languages are parsed before the map is read.
            waitForEvents(events => events.Count(name => name == "notes") == 2);

            lock (m_service.m_update_info_language_map)
            {
                Assert.Equal(new[] { "1.0.0.2|新内容\r\n", "1.0.0.0|首个版本\r\n" }, m_service.m_update_info_language_map["cn"].Select(info => info.m_version + "|" + info.m_info));
                Assert.Equal(new[] { "1.0.0.2|New content\r\nMore\r\n", "1.0.0.0|First version\r\n" }, m_service.m_update_info_language_map["en"].Select(info => info.m_version + "|" + info.m_info));
            }
        }

        [Fact]
        public void UpdateWithoutPatchDownloadsFullFileAndListsManualPackages()
        {
            install("1.0.0.1", gameFiles(k_data_v1));
            publishVersion("game-1.0.0.1", gameFiles(k_data_v1));
            publishVersion("game-1.0.0.2", gameFiles(k_data_v2));
            m_server.AddText("/mini_version_list_test", "game-1.0.0.2.zip\n");
            m_server.AddText("/patch_list_test", "game-1.0.0.0to1.0.0.1.zip\ngame-1.0.0.1to1.0.0.2.zip\ngame-1.0.0.2to1.0.0.3.zip\n");

            checkUpdateAndWait(false);

            // No patch files are listed, so v2 must come as the full file from game-1.0.0.2.
            Assert.Equal(md5(k_data_v2), localMd5(k_data_path));
            lock (m_service.m_manual_download_patch_list)
            {
                Assert.Equal(new[] { "game-1.0.0.1to1.0.0.2.zip" }, m_service.m_manual_download_patch_list);
            }
        }

        [Fact]
        public void PauseTimeIsLeftOutOnlyOfRangesThatHoldIt()
        {
            DateTime before = DateTime.Now;
            // The sleeps put before and after clearly outside the pause.
            Thread.Sleep(20);
            m_service.AddPauseStartTime();
            Thread.Sleep(300);
            m_service.AddPauseEndTime();
            Thread.Sleep(20);
            DateTime after = DateTime.Now;
            PauseTimeInfo pause = m_service.m_pause_time_list.Last();

            // About 340 ms overall, of which at least 300 ms is paused, so roughly 40 ms should
            // remain; Last() takes the pause just added.
            Assert.Equal(after - before - (pause.m_pause_end_time - pause.m_pause_start_time), m_service.GetDeltaTimeWithoutPauseTime(before, after));
            Assert.True(pause.m_pause_end_time - pause.m_pause_start_time >= TimeSpan.FromMilliseconds(300));
            // This 10 ms range ends before the pause begins, 20 ms after before, so nothing is
            // taken off.
            Assert.Equal(TimeSpan.FromMilliseconds(10), m_service.GetDeltaTimeWithoutPauseTime(before, before.AddMilliseconds(10)));
        }

        [Fact]
        public void FileCacheWrittenByDumpIsReadBackByInit()
        {
            // The assert below compares ticks, which DateTime equality does regardless of Kind.
            DateTime modify_time = new DateTime(2020, 4, 4, 12, 30, 0, DateTimeKind.Utc);
            m_service.m_file_md5_info_map["." + k_data_path] = new FileMD5Info { m_md5 = md5(k_data_v1), m_size = 1234, m_modify_time = modify_time };
            m_service.dumpFileCache();
            // A new, empty map, so the entry can only come back through init reading the dump.
            m_service.m_file_md5_info_map = new Dictionary<string, FileMD5Info>();

            m_service.init();

            // Exactly one entry is allowed, so init must add nothing beyond the dumped one.
            KeyValuePair<string, FileMD5Info> entry = Assert.Single(m_service.m_file_md5_info_map);
            Assert.Equal("." + k_data_path, entry.Key);
            Assert.Equal(md5(k_data_v1), entry.Value.m_md5);
            Assert.Equal(1234, entry.Value.m_size);
            Assert.Equal(modify_time, entry.Value.m_modify_time);
        }
    }
}
