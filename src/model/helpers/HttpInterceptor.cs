namespace dramevel.nw.nwbc.model.helpers
{
    /// <summary>
    /// Settings of the process-wide HTTP interceptor, shared by every browser in this process.
    /// </summary>
    public class HttpInterceptor
    {
        /// <summary>
        /// The one interceptor of this process.
        /// </summary>
        public static HttpInterceptor Instance { get; } = new HttpInterceptor();

        public bool EmulationModeInjectionEnabled { get; set; }

        public int TraceMode { get; set; }

        public string CacheLocation { get; set; }

        private HttpInterceptor()
        {
        }
    }
}
