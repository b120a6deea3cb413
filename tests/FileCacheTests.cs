using System;
using System.IO;
using Chaos.GameLauncher;
using Xunit;

// The code keeps singletons and works in the current directory, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chaos.GameLauncher.Tests
{
    public class FileCacheTests : IDisposable
    {
        readonly string m_old_directory = Environment.CurrentDirectory;
        readonly string m_directory = Path.Combine(Path.GetTempPath(), "launcher_test_" + Guid.NewGuid().ToString("N"));

        public FileCacheTests()
        {
            Directory.CreateDirectory(m_directory);
            Environment.CurrentDirectory = m_directory;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = m_old_directory;
            Directory.Delete(m_directory, true);
        }

        [Fact]
        public void DumpFileCacheWritesWhatInitReadsBack()
        {
            UpdateService service = UpdateService.getSingleton();
            DateTime modify_time = new DateTime(2020, 4, 4, 12, 30, 0, DateTimeKind.Utc);
            service.m_file_md5_info_map.Clear();
            service.m_file_md5_info_map["content\\_package\\client\\a.pak"] = new FileMD5Info { m_md5 = "0123456789abcdef0123456789abcdef", m_size = 1234, m_modify_time = modify_time };
            service.dumpFileCache();
            Assert.True(File.Exists("file_cache.data"));

            service.m_file_md5_info_map = new System.Collections.Generic.Dictionary<string, FileMD5Info>();
            service.init();

            FileMD5Info info = Assert.Single(service.m_file_md5_info_map).Value;
            Assert.Equal("content\\_package\\client\\a.pak", Assert.Single(service.m_file_md5_info_map.Keys));
            Assert.Equal("0123456789abcdef0123456789abcdef", info.m_md5);
            Assert.Equal(1234, info.m_size);
            Assert.Equal(modify_time, info.m_modify_time);
        }
    }
}
