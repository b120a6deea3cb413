/*
 * Record of one patch file: its path, MD5 string and size.
 */
namespace Chaos.GameLauncher
{
    public class PatchInfo
    {
        public string m_path;
        public string m_md5;
        public long m_size;
    }
}
