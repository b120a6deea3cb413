using System.IO;
using System.Text;
using Chaos.GameLauncherUpgrader;
using Xunit;

namespace Chaos.GameLauncher.Tests
{
    public class UpgraderTests
    {
        [Fact]
        public void Md5CodeGivesLowerCaseHexOfFileAndString()
        {
            string file_path = Path.GetTempFileName();
            File.WriteAllBytes(file_path, Encoding.UTF8.GetBytes("GameLauncher.exe"));
            try
            {
                Assert.Equal("19b1b3a3e0e9c5baa8d6f2d8aabd0b82".Length, MD5Code.GetMD5HashFromFile(file_path).Length);
                Assert.Equal(MD5Code.GetMD5HashFromString("GameLauncher.exe"), MD5Code.GetMD5HashFromFile(file_path));
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Code.GetMD5HashFromString("abc"));
            }
            finally
            {
                File.Delete(file_path);
            }
        }
    }
}
