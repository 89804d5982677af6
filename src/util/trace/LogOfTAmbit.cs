using System;
using System.Diagnostics;

namespace dramevel.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes trace messages tagged with the ambit <typeparamref name="TAmbit"/>.
    /// </summary>
    public static class Log<TAmbit>
    {
        public static void Verbose(string message)
        {
            Log.Write(TraceLevel.Verbose, typeof(TAmbit), message);
        }

        public static void Warn(string message)
        {
            Log.Write(TraceLevel.Warning, typeof(TAmbit), message);
        }

        public static void Error(string message)
        {
            Log.Write(TraceLevel.Error, typeof(TAmbit), message);
        }

        /// <summary>
        /// Writes the message and the exception with its stack trace at Error level.
        /// </summary>
        public static void LogException(Exception exception, string message)
        {
            Log.Write(TraceLevel.Error, typeof(TAmbit), message + Environment.NewLine + exception);
        }
    }
}
