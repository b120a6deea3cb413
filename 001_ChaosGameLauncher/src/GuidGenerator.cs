/*
 * Builds a 16-character id from base-36 digits: year offset, month, day, hour, minute-and-second,
 * millisecond, process id, a rolling counter and two random digits. The counter and the random
 * source are static fields shared by every call.
 */
using System;
using System.Diagnostics;

namespace Chaos.GameLauncher
{
    public class GuidGenerator
    {
        public static string generateNewGuid()
        {
            char[] guid = new char[16];
            // 只有2048年才会出现溢出问题：实际上年份还是会过去的，但是年份出现很大值时，占用的位数现在是算不到的。
            // 那时候就扩展一下再用就可以了。（主要是给别的函数用的时候添加断言，然后自行修改。）
			DateTime	now_time			= DateTime.Now;
			Trace.Assert(now_time.Year <= 2048);
			// Year minus 2013 must fit one digit, 0 to 35, which is why the assert caps the year
			// at 2048.
			guid[0] = parseInt2Char(now_time.Year - 2013);
			guid[1] = parseInt2Char(now_time.Month	);
			guid[2] = parseInt2Char(now_time.Day	);
			guid[3] = parseInt2Char(now_time.Hour	);
			// Minute*60+second spans 0–3599 and is written least significant digit first: 3599
			// gives 35, 27, 2, i.e. Z, R, 2.
			int total_seconds = now_time.Minute * 60 + now_time.Second;
			guid[4] = parseInt2Char(total_seconds % 36);
			total_seconds = (total_seconds - total_seconds % 36) / 36;
			guid[5] = parseInt2Char(total_seconds % 36);
			total_seconds = (total_seconds - total_seconds % 36) / 36;
			guid[6] = parseInt2Char(total_seconds % 36);
            // Milliseconds 0–999 fit two digits, whose limit is 1295.
            int total_milliseconds = now_time.Millisecond;
            guid[7] = parseInt2Char(total_milliseconds % 36);
            total_milliseconds = (total_milliseconds - total_milliseconds % 36) / 36;
            guid[8] = parseInt2Char(total_milliseconds % 36);
			// 由于现在的pid还是4位16进制数，所以不会超过 36 * 36 * 36 = 46656 (十六进制最大也就是nFF nFF，超出不了)
			// 如果变成nFFFF，考虑到在windows下为4的倍数，可能会改成6位16进制数(FFFFFF），那么我们可以通过枚举来支持。
            int pid = Process.GetCurrentProcess().Id;
			// Reducing mod 46656 (36³) fits the pid into three digits.
			pid = pid % 46656;
            guid[9] = parseInt2Char(pid % 36);
			pid = (pid - pid % 36) / 36;
            guid[10] = parseInt2Char(pid % 36);
			pid = (pid - pid % 36) / 36;
            guid[11] = parseInt2Char(pid % 36);
			// 最简单的办法就是扩展一个数字
			// 根据观测，gc会1次执行1000~1500ms左右，假定最高极限是在GC时每0.1ms挂起一下，也是1.5w以下。
			// 所以每3位也可以1个guid内全部使用完，但想要进一步改善gc性能只能改变代码结构了。
			int sequence_id = m_sequence_id;
            guid[12] = parseInt2Char(sequence_id % 36);
			sequence_id = (sequence_id - sequence_id % 36) / 36;
            guid[13] = parseInt2Char(sequence_id % 36);
			// The counter wraps at 1296 (36²), so its two digits never overflow.
			m_sequence_id = (m_sequence_id + 1) % (36 * 36 );
			guid[14] = parseInt2Char(m_rnd.Next(36));
			guid[15] = parseInt2Char(m_rnd.Next(36));
			return new string(guid);
        }

        /// <summary>
        /// Maps 0–9 to '0'–'9' and 10–35 to 'A'–'Z', e.g. 27 gives 'R'.
        /// </summary>
        protected static char parseInt2Char(int num)
        {
            Trace.Assert(num >= 0 && (num <= 35));
            char ret;
            if (num < 10)
            {
                ret = (char)('0' + num);
            }
            else
            {
                ret = (char)('A' + num - 10);
            }
            return ret;
        }

        protected static int m_sequence_id = 0;
        protected static Random m_rnd = new Random((int)(DateTime.Now.Ticks));
    }

}
