/*
 * Holds the single-character codes, the shared MessLog and MyStatLog references, and helpers that
 * write one line to messLog with a connection's address, index, elapsed time and DevId. The
 * helpers call messLog.Flush directly, so messLog must be assigned before any of them runs. Each
 * line is written to the file at once instead of waiting for the buffer to fill.
 */
namespace VelvaTor
{
    using NorleRio;
    using System;
    using System.ServiceProcess;

    internal class Global
    {
        /// <summary>
        /// Several codes differ only in case, such as 'O' and 'o', 'S' and 's' or 'V' and 'v', so
        /// any match on them must be case-sensitive.
        /// </summary>
        public const char ACE_CMD = 'D';
        public const char ACK_WITH_DATA = 'Z';
        public const char CHECKLIST_DATA = 'I';
        public const char CIRUS_CMD = 'c';
        public const char COMPU230_CMD = 'W';
        public const char COMPU_CMD = 'X';
        public const char DORVETIX_CMD = 'J';
        public const char OBRAZO_SPREAD_CMD = 'U';
        public const char DRIVER_LOGIN_CMD = 'O';
        public const char DRIVER_LOGOUT_CMD = 'o';
        public const char DTC_CMD = 'T';
        public const char ECM_DATA = 'B';
        public const char EPOKE_CMD = 'E';
        public const char ERRLOG_CMD = 'N';
        public const char FALK_CMD = 'F';
        public const char FORCE_DATA = 'f';
        public const char GENERIC_ACK = 'A';
        public const char GPS_CMD = 'G';
        public const char HECTO_CMD = 'h';
        public const char HELLO_CMD = 'H';
        public const char IMG_CMD = 'i';
        public const char LOGIN_CMD = 'L';
        public static MessLog messLog;
        public static MyStatLog statLog;
        public const char MULTI_CMD = 'C';
        public const char PARAM_ACK = 's';
        public const char PARAM_CMD = 'P';
        public const char PARAM_RESP = 'S';
        public const char PARKER_CMD = 'M';
        public const char RFID_CMD = 'R';
        public const char RWIS_CMD = 'Q';
        public const char SCALE_CMD = 'K';
        public const char SCHMIDT_CMD = 'Y';
        public const char VPM_DATA = 'V';
        public const char VPM_UPDATE = 'v';

        /// <summary>
        /// Prints the elapsed time since state.lastDate from its Minutes, Seconds and Milliseconds
        /// parts only, unpadded: 1 h 2 min 3.045 s shows as 2:3.45.
        /// </summary>
        public static void AddError(TCPPacketBuffer state, string err)
        {
            TimeSpan span = DateTime.UtcNow.Subtract(state.lastDate);
            messLog.Flush(string.Format("{1} - #{2} {3}:{4}.{5} HC {6} Error, {0}", err, state.IPAddress, state.Index, span.Minutes, span.Seconds, span.Milliseconds, state.DevId));
        }

        /// <summary>
        /// A null state logs only the context and the exception message, because the connection
        /// fields cannot be read.
        /// </summary>
        public static void AddException(Exception ex, TCPPacketBuffer state, string err)
        {
            if (state == null)
            {
                messLog.Flush(string.Format("Exception in {0}: {1}", err, ex.Message));
            }
            else
            {
                TimeSpan span = DateTime.UtcNow.Subtract(state.lastDate);
                messLog.Flush(string.Format("{1} - #{2} {3}:{4}.{5} HC {6} Exception in {0}: {7}", err, state.IPAddress, state.Index, span.Minutes, span.Seconds, span.Milliseconds, state.DevId, ex.Message));
            }
        }

        public static void AddMess(TCPPacketBuffer state, string m)
        {
            TimeSpan span = DateTime.UtcNow.Subtract(state.lastDate);
            messLog.Flush(string.Format("{1} - #{2} {3}:{4}.{5} HC {6} {0}", m, state.IPAddress, state.Index, span.Minutes, span.Seconds, span.Milliseconds, state.DevId));
        }

        public static double atod(string s)
        {
            double retVal = 0.0;
            try
            {
                retVal = Convert.ToDouble(s);
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only whole-number text; "12.5" or an out-of-range value throws inside and
        /// returns 0.
        /// </summary>
        public static int atoi(string s)
        {
            int retVal = 0;
            try
            {
                retVal = Convert.ToInt32(s);
            }
            catch
            {
            }
            return retVal;
        }

        /// <summary>
        /// Copies len chars of s into b from pos and keeps only the low 8 bits of each, so 'A'
        /// becomes 65 and a char above 255 is cut. s needs at least len chars and b needs room for
        /// pos + len bytes, or IndexOutOfRangeException is thrown.
        /// </summary>
        public static void StringToBytes(byte[] b, int pos, int len, string s)
        {
            for (int i = 0; i < len; i++)
            {
                b[pos++] = (byte)s[i];
            }
        }
    }
}
