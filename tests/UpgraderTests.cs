/*
 * Checks that MD5 hashing of a file and of the same text both give the same lowercase hex digest.
 */
using System.IO;
using Chaos.GameLauncherUpgrader;
using Xunit;

namespace Chaos.GameLauncher.Tests
{
    public class UpgraderTests
    {
        [Fact]
        public void Md5CodeGivesTheLowerCaseHexThatVersionListsHold()
        {
            string file_path = Path.GetTempFileName();
            // Without an encoding argument, WriteAllText writes UTF-8 with no byte order mark, so
            // the file holds just the three bytes of the text.
            File.WriteAllText(file_path, "abc");
            try
            {
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Code.GetMD5HashFromFile(file_path));
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Code.GetMD5HashFromString("abc"));
            }
            finally
            {
                // Runs even when an assertion fails.
                File.Delete(file_path);
            }
        }
    }
}
