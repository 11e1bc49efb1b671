/*
 * Formats trace lines per category and writes them through System.Diagnostics.Trace, so they reach
 * whatever listeners exist, including the log file once TraceModule.Init has run. Which kinds pass
 * is decided globally by TraceModule from a configuration string, not per category. Trace and
 * Block are filtered by kind, while Error, AssertFailed and AOLogImportantInfo are written
 * unconditionally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Dazzle.DB
{
    public enum TraceKind
    {
        Info,
        Warning,
        Error,
        Unexpected,
        Detail,
        DebugDetails,
        DebugExit
    }

    /// <summary>
    /// The trace categories of the client. Every line goes to System.Diagnostics.Trace, and to the
    /// log file once TraceModule.Init has run.
    /// </summary>
    public static class Tracer
    {
        public static readonly TraceCategory AuthMan = new TraceCategory("AuthMan");
        public static readonly TraceCategory PassthroughClient = new TraceCategory("PassthroughClient");
        public static readonly TraceCategory CleanUp = new TraceCategory("CleanUp");
        public static readonly TraceCategory PNA = new TraceCategory("PNA");
        public static readonly TraceCategory Install = new TraceCategory("Install");
        public static readonly TraceCategory Misc = new TraceCategory("Misc");
    }

    public class TraceCategory
    {
        readonly string name;

        public TraceCategory(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Depends only on kind; the category name plays no part.
        /// </summary>
        public bool IsEnabled(TraceKind kind)
        {
            return TraceModule.IsEnabled(kind);
        }

        public void Trace(string format, params object[] args)
        {
            Trace(TraceKind.Info, format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            if (IsEnabled(kind))
                Write(kind, Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            // Errors are written without checking IsEnabled, so they appear even when the
            // configuration omits Error.
            Write(TraceKind.Error, Format(format, args));
        }

        public void Error(Exception e, string format, params object[] args)
        {
            Write(TraceKind.Error, Format(format, args) + ": " + e);
        }

        public void NetworkError(Exception e, string message)
        {
            // The message is passed as a format with no arguments, so Format returns it unchanged
            // and braces in it are not read as placeholders.
            Error(e, message);
        }

        public void UninterestingError(Exception e, string message)
        {
            // Filtered as a Warning, and it carries only e.Message, not the full exception text
            // that Error writes.
            Trace(TraceKind.Warning, "{0}: {1}", message, e.Message);
        }

        public void AssertFailed(string message)
        {
            Write(TraceKind.Error, "Assertion failed: " + message);
        }

        /// <summary>
        /// Written whatever the configuration says.
        /// </summary>
        public void AOLogImportantInfo(string message)
        {
            Write(TraceKind.Info, message);
        }

        public IDisposable Block(string format, params object[] args)
        {
            return Block(TraceKind.Info, format, args);
        }

        /// <summary>
        /// Traces entry now and exit when the result is disposed.
        /// </summary>
        public IDisposable Block(TraceKind kind, string format, params object[] args)
        {
            // The text is formatted once and reused for the exit line; both lines use the same
            // kind, so a disabled kind skips both.
            string text = Format(format, args);
            Trace(kind, "Enter: {0}", text);
            return new BlockExit(() => Trace(kind, "Exit: {0}", text));
        }

        static string Format(string format, object[] args)
        {
            // Without arguments the format is returned as it is, so plain messages with braces
            // never reach string.Format.
            if (args == null || args.Length == 0)
                return format;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A format that does not fit its arguments still yields text: Format("a {1}", "x")
                // throws on the missing index and becomes "a {1} x".
                return format + " " + string.Join(", ", args);
            }
        }

        void Write(TraceKind kind, string message)
        {
            // Each line carries the local time to the millisecond, the category name in brackets
            // and the kind.
            System.Diagnostics.Trace.WriteLine(
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{name}] {kind}: {message}");
        }

        sealed class BlockExit : IDisposable
        {
            Action onExit;

            public BlockExit(Action onExit)
            {
                this.onExit = onExit;
            }

            public void Dispose()
            {
                // Cleared after the first call, so disposing twice writes the exit line only once.
                onExit?.Invoke();
                onExit = null;
            }
        }
    }

    public static class TraceModule
    {
        /// <summary>
        /// Null means no configuration was given, and then every kind but DebugDetails passes; an
        /// empty set passes nothing that is filtered.
        /// </summary>
        static HashSet<TraceKind> enabledKinds;

        /// <summary>
        /// Opens moduleName.log under traceDirectory. The kinds traced come from overrideConfig,
        /// else from the file configFileName in that directory: kind names separated by commas
        /// or spaces, or "All". Without either, every kind but DebugDetails is traced.
        /// </summary>
        public static void Init(string traceDirectory, string configFileName, string moduleName, string[] args,
            string overrideConfig)
        {
            Directory.CreateDirectory(traceDirectory);
            string config = overrideConfig;
            string configPath = Path.Combine(traceDirectory, configFileName);
            // overrideConfig wins, and the file is read only when overrideConfig is null and the
            // file exists.
            if (config == null && File.Exists(configPath))
                config = File.ReadAllText(configPath);
            enabledKinds = config == null ? null : ParseKinds(config);

            // Each call adds another listener, so calling Init twice would write each line twice
            // to the file.
            System.Diagnostics.Trace.Listeners.Add(
                new TextWriterTraceListener(Path.Combine(traceDirectory, moduleName + ".log"), moduleName));
            // AutoFlush writes each line to the file at once, so nothing is left waiting in a
            // buffer if the process ends.
            System.Diagnostics.Trace.AutoFlush = true;
        }

        static HashSet<TraceKind> ParseKinds(string config)
        {
            var kinds = new HashSet<TraceKind>();
            // Words are split on commas, semicolons and whitespace and matched ignoring case.
            // "Error, Warning" enables those two, "All" adds every kind including DebugDetails,
            // and unknown words are ignored.
            foreach (string word in config.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                TraceKind kind;
                if (word.Equals("All", StringComparison.OrdinalIgnoreCase))
                    kinds.UnionWith((TraceKind[])Enum.GetValues(typeof(TraceKind)));
                else if (Enum.TryParse(word, true, out kind))
                    kinds.Add(kind);
            }
            return kinds;
        }

        internal static bool IsEnabled(TraceKind kind)
        {
            return enabledKinds == null ? kind != TraceKind.DebugDetails : enabledKinds.Contains(kind);
        }
    }

    /// <summary>
    /// Entries for the event log, written to the trace with their type.
    /// </summary>
    public static class Log
    {
        public static void Write(System.Diagnostics.EventLogEntryType type, string format, params object[] args)
        {
            // The entry type becomes the trace category, as in "EventLog Error", and formatting
            // uses the invariant culture.
            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args), "EventLog " + type);
        }
    }
}
