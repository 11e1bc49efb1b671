/*
 * Formats trace lines for the redirection managers and writes each one to
 * System.Diagnostics.Trace. Each line's category names its kind, so listeners can tell entry/exit,
 * message and error lines apart.
 */
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// Tracing for the redirection managers; every line goes to System.Diagnostics.Trace.
    /// </summary>
    public static class CdfLogger
    {
        public static void TraceEntryExitLog(string format, params object[] args)
        {
            Write("EntryExit", format, args);
        }

        public static void TraceMessage(string format, params object[] args)
        {
            Write("Message", format, args);
        }

        public static void TraceError(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        static void Write(string kind, string format, object[] args)
        {
            // With no arguments the format is written as it is, so braces in a plain message never
            // reach string.Format. Otherwise it is formatted with the invariant culture, e.g.
            // ("{0}", 5) gives "5".
            string text = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            Trace.WriteLine(text, "RedirectionManager " + kind);
        }
    }
}
