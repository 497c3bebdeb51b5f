/*
 * Console logging helpers that prefix each line with the local date, time and milliseconds as
 * separate comma-separated fields. The level methods put the method name in quotes as the first
 * field after the timestamp and differ only in their own name, and none of them filters output.
 */
using System;

namespace Utility
{
    public static class Output
    {
        private static string DateTimeNowString()
        {
            return DateTime.Now.ToString("yyyy/MM/dd,HH:mm:ss,fff");
        }

        /// <summary>
        /// Writes str as it is, without a timestamp or a newline.
        /// </summary>
        public static void Write(string str)
        {
            Console.Write(str);
        }

        public static void Write(string fmt, params object[] args)
        {
            Write(string.Format(fmt, args));
        }

        public static void WriteLine(string str)
        {
            // str is passed as an argument, not as the format, so braces in it are printed
            // literally; the line reads date,time,milliseconds,str.
            Write("{0},{1}{2}", DateTimeNowString(), str, Environment.NewLine);
        }

        public static void WriteLine(string fmt, params object[] args)
        {
            WriteLine(string.Format(fmt, args));
        }

        /// <summary>
        /// add_str, when given, goes between the brackets and the exception message follows them.
        /// ExceptionLog("Open", ex, "COM3") prints "Open",Caught exception. [COM3] and then
        /// ex.Message.
        /// </summary>
        public static void ExceptionLog(string method, Exception ex, string add_str = "")
        {
            string display_str = string.Empty;
            if (add_str == string.Empty)
            {
                display_str = string.Format("\"{0}\",Caught exception. [{1}]", method, ex.Message);
            }
            else
            {
                display_str = string.Format("\"{0}\",Caught exception. [{1}] {2}", method, add_str, ex.Message);
            }
            WriteLine(display_str);
        }

        /// <summary>
        /// Produces "method",message after the timestamp; ErrorLog("Open", "port {0}", 3) writes
        /// "Open",port 3.
        /// </summary>
        public static void ErrorLog(string method, string fmt, params object[] args)
        {
            string message_str = string.Empty;

            string format_str = "\"{0}\",{1}";
            // Called with no extra arguments, params gives an empty array, not null: fmt is then
            // used verbatim, so literal braces are safe.
            if (args != null && args.Length > 0)
            {
                message_str = string.Format(format_str, method, string.Format(fmt, args));
            }
            else
            {
                message_str = string.Format(format_str, method, fmt);
            }
            WriteLine(message_str);
        }

        public static void WarningLog(string method, string fmt, params object[] args)
        {
            string message_str = string.Empty;

            string format_str = "\"{0}\",{1}";
            // With arguments, fmt is used as a format string and needs matching placeholders, or
            // string.Format throws FormatException.
            if (args != null && args.Length > 0)
            {
                message_str = string.Format(format_str, method, string.Format(fmt, args));
            }
            else
            {
                message_str = string.Format(format_str, method, fmt);
            }
            WriteLine(message_str);
        }

        public static void InfoLog(string method, string fmt, params object[] args)
        {
            string message_str = string.Empty;

            string format_str = "\"{0}\",{1}";
            // An empty args array uses fmt verbatim, so literal braces are safe here.
            if (args != null && args.Length > 0)
            {
                message_str = string.Format(format_str, method, string.Format(fmt, args));
            }
            else
            {
                message_str = string.Format(format_str, method, fmt);
            }

            WriteLine(message_str);
        }

        public static void DebugLog(string method, string fmt, params object[] args)
        {
            string message_str = string.Empty;

            string format_str = "\"{0}\",{1}";
            if (args != null && args.Length > 0)
            {
                message_str = string.Format(format_str, method, string.Format(fmt, args));
            }
            else
            {
                message_str = string.Format(format_str, method, fmt);
            }
            WriteLine(message_str);
        }
    }
}
