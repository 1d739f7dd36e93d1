/*
 * Formats log lines through System.Diagnostics.Trace at six levels, each public method shaping its
 * message before write adds the local time, the level, T's short type name and the calling
 * function's name. Error and fatal lines show the HRESULT as eight hex digits; debug lines show it
 * in decimal.
 */
using System;
using System.Diagnostics;

namespace SmartClipboardBRIVERIA
{
    /// <summary>Writes log lines through System.Diagnostics.Trace, tagged with T's name, the level and the function.</summary>
    public static class LogWriter<T>
    {
        public static void log_fatal(string msg, int hresult, string func)
        {
            // X8 prints a negative int in two's complement: an hresult of -2147024891 shows as
            // "(0x80070005)".
            write("FATAL", string.Format("{0} (0x{1:X8})", msg, hresult), func);
        }

        public static void log_error(string msg, int hresult, string func)
        {
            write("ERROR", string.Format("{0} (0x{1:X8})", msg, hresult), func);
        }

        public static void log_debug(string msg, int hresult, string func)
        {
            // Debug shows the number as given: -5 prints as "(-5)".
            write("DEBUG", string.Format("{0} ({1})", msg, hresult), func);
        }

        public static void log_warning(string msg, string func)
        {
            write("WARN", msg, func);
        }

        public static void log_info(string msg, string func)
        {
            write("INFO", msg, func);
        }

        public static void log_trace(string msg, string func)
        {
            write("TRACE", msg, func);
        }

        private static void write(string level, string msg, string func)
        {
            // log_error("Denied", -2147024891, "f") through LogWriter<App> gives "{time} [ERROR]
            // App.f: Denied (0x80070005)".
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}.{3}: {4}", DateTime.Now, level, typeof(T).Name, func, msg));
        }
    }
}
