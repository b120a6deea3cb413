/*
 * Serializable record of a file's MD5 string, its size and its modification time.
 */
using System;

namespace Chaos.GameLauncher
{
    [Serializable]
    public class FileMD5Info
    {
        public string m_md5;
        public long m_size;
        public DateTime m_modify_time;
    }
}
