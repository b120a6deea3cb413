/*
 * One pause interval; both ends stay at DateTime.MinValue until set.
 */
using System;

namespace Chaos.GameLauncher
{
    public class PauseTimeInfo
    {
        public DateTime m_pause_end_time = DateTime.MinValue;
        public DateTime m_pause_start_time = DateTime.MinValue;
    }
}
