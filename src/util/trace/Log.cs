using System;
using System.Diagnostics;

namespace dramevel.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes trace messages through System.Diagnostics.Trace, filtered by
    /// <see cref="LogInfrastructure.TraceLevel"/>.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Flushes every message to the trace listeners as it is written and records the level in
        /// force from now on.
        /// </summary>
        public static void StartLogging()
        {
            Trace.AutoFlush = true;
            Write(TraceLevel.Info, null, "Logging started at level " + LogInfrastructure.TraceLevel);
        }

        public static void Verbose(string message)
        {
            Write(TraceLevel.Verbose, null, message);
        }

        public static void Error(string message)
        {
            Write(TraceLevel.Error, null, message);
        }

        /// <summary>
        /// True when messages of the given level are written.
        /// </summary>
        internal static bool IsEnabled(TraceLevel level)
        {
            return level != TraceLevel.Off && level <= LogInfrastructure.TraceLevel;
        }

        /// <summary>
        /// Writes one line with time, level and, if given, the ambit.
        /// </summary>
        internal static void Write(TraceLevel level, Type ambit, string message)
        {
            if (IsEnabled(level))
            {
                string ambitPart = ambit != null ? " [" + ambit.Name + "]" : "";
                Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level}{ambitPart} {message}");
            }
        }
    }
}
