using dramevel.nw.nwbc.util.cookiestore;
using dramevel.nw.nwbc.util.trace;
using System;
using System.Net;

namespace dramevel.nw.nwbc.browser_com.implementation.cookies
{
    /// <summary>
    /// Keeps the internal cookie store of this process up to date with the responses that a
    /// browser reports.
    /// </summary>
    public class CookieHandler
    {
        /// <summary>
        /// The one handler of this process.
        /// </summary>
        public static CookieHandler Instance { get; } = new CookieHandler();

        private readonly CookieStore _internalCookieStore = new CookieStore();

        private CookieHandler()
        {
        }

        public CookieStore GetInternalCookieStore()
        {
            return _internalCookieStore;
        }

        /// <summary>
        /// Takes the Set-Cookie headers of a response into the store with the given ID. A header
        /// that the cookie rules reject is logged and skipped; the others are still taken.
        /// </summary>
        /// <param name="storeId">The ID of the store; only the internal store is known.</param>
        /// <param name="url">The url of the response.</param>
        /// <param name="headers">The raw response header block, one header a line.</param>
        public void OnExternalResponse(string storeId, string url, string headers)
        {
            if (storeId != _internalCookieStore.ID)
            {
                throw new ArgumentException("Unknown cookie store: " + storeId, nameof(storeId));
            }
            if (string.IsNullOrEmpty(headers))
            {
                return;
            }
            Uri uri = new Uri(url);
            foreach (string line in headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                {
                    string setCookieHeader = line.Substring(colon + 1).Trim();
                    try
                    {
                        _internalCookieStore.AddFromSetCookieHeader(uri, setCookieHeader);
                    }
                    catch (CookieException e)
                    {
                        Log.Error("Rejected Set-Cookie header for Url=" + url + ": " + e.Message);
                    }
                }
            }
        }
    }
}
