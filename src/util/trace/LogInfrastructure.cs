using System.Diagnostics;

namespace dramevel.nw.nwbc.util.trace
{
    /// <summary>
    /// Process-wide trace settings.
    /// </summary>
    public static class LogInfrastructure
    {
        /// <summary>
        /// The most detailed level that is written; messages of a more detailed level are dropped.
        /// </summary>
        public static TraceLevel TraceLevel { get; set; } = TraceLevel.Warning;
    }
}
