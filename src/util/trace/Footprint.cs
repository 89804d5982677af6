using System;
using System.Diagnostics;
using System.Reflection;

namespace dramevel.nw.nwbc.util.trace
{
    /// <summary>
    /// Traces entry to the calling method when created and exit from it when disposed, both at
    /// Verbose level. Use it in a using block.
    /// </summary>
    public class Footprint : IDisposable
    {
        /// <summary>
        /// The ambit the lines are tagged with, or null.
        /// </summary>
        private readonly Type _ambit;

        /// <summary>
        /// The traced method, or null when Verbose was off at entry.
        /// </summary>
        private readonly string _method;

        /// <param name="message">Written after the method name on entry.</param>
        /// <param name="details">Appended to the entry line as they are.</param>
        public Footprint(string message = null, params object[] details)
            : this(null, message, details)
        {
        }

        protected Footprint(Type ambit, string message, object[] details)
        {
            if (Log.IsEnabled(TraceLevel.Verbose))
            {
                _ambit = ambit;
                _method = GetCallingMethod();
                string messagePart = message != null ? " " + message : "";
                Log.Write(TraceLevel.Verbose, _ambit, "Enter " + _method + messagePart + string.Concat(details ?? new object[0]));
            }
        }

        public void Dispose()
        {
            if (_method != null)
            {
                Log.Write(TraceLevel.Verbose, _ambit, "Leave " + _method);
            }
        }

        /// <summary>
        /// The first method on the stack that is not a footprint constructor.
        /// </summary>
        private static string GetCallingMethod()
        {
            foreach (StackFrame frame in new StackTrace(1, false).GetFrames())
            {
                MethodBase method = frame.GetMethod();
                if (method != null && !typeof(Footprint).IsAssignableFrom(method.DeclaringType))
                {
                    return method.DeclaringType?.Name + "." + method.Name;
                }
            }
            return "?";
        }
    }
}
