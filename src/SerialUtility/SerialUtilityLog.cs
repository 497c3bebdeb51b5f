/*
 * Writes timestamped lines to the console when DebugOut is set; ExceptionProc passes force, so the
 * method name and exception message are printed regardless of DebugOut.
 */
using System;

namespace SerialUtility
{
    public static class SerialUtilityLog
    {
        private static bool _debug_out;
        public static bool DebugOut
        {
            get
            {
                return _debug_out;
            }
            set
            {
                _debug_out = value;
            }
        }

        public static void ExceptionProc(string method, System.Exception ex)
        {
            WriteLine(string.Format("[EXCEPTION] {0} {1}", method, ex.Message), true);
        }

        public static void WriteLine(string line, bool force = false)
        {
            if (DebugOut || force)
            {
                // The local time with milliseconds comes first, separated from the line by a
                // comma.
                Console.WriteLine("{0},{1}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), line);
            }
        }
    }
}
