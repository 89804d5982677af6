using Microsoft.Win32;

namespace dramevel.nw.nwbc.util.info
{
    /// <summary>
    /// Facts about the machine read from the system.
    /// </summary>
    public static class BasicSystemInformation
    {
        /// <summary>
        /// The installed Internet Explorer version from the registry (svcVersion, else Version),
        /// or null when neither is there.
        /// </summary>
        public static string InstalledInternetExplorer
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    return (key?.GetValue("svcVersion") ?? key?.GetValue("Version")) as string;
                }
            }
        }
    }
}
