/*
 * Describes one byte range of a download and where that part is stored locally.
 */
namespace Chaos.GameLauncher
{
    public class DownloadFilePartInfo
    {
        public string m_server_path;
        public string m_target_file_local_path;
        public long m_part_index;
        public long m_size;
        public long m_begin_position;
        public string m_local_path
        {
            get 
            {
                // For example, index 3 on "data.pak" yields "data.pak.part3".
                return m_target_file_local_path + ".part" + m_part_index.ToString();
            }
        }
    }
}
