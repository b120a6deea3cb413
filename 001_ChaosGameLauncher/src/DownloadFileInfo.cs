/*
 * Holds a file's total size, bytes downloaded so far and a list of patch paths.
 */
using System.Collections.Generic;

namespace Chaos.GameLauncher
{
    public class DownloadFileInfo
    {
        public long m_size;
        public long m_downloaded_size;
        public List<string> m_patch_paths = new List<string>();
    }
}
