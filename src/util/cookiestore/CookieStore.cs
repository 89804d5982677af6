using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace dramevel.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// A cookie store of this process. System.Net.CookieContainer applies the domain, path and
    /// expiry rules.
    /// </summary>
    public class CookieStore
    {
        private readonly CookieContainer _cookies = new CookieContainer();

        /// <summary>
        /// Identifies this store among the stores of the process.
        /// </summary>
        public string ID { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// The cookies that apply to the url: matching domain and path, not expired.
        /// </summary>
        public List<Cookie> GetCookiesForUrl(Uri uri)
        {
            return _cookies.GetCookies(uri).Cast<Cookie>().ToList();
        }

        /// <summary>
        /// Stores a cookie received for the uri. A cookie that the rules reject throws a
        /// CookieException.
        /// </summary>
        /// <param name="expires">When given, the cookie expires then instead of at its own expiry.</param>
        /// <param name="overwrite">
        /// True replaces a stored cookie of the same name and path; false keeps the stored one and
        /// drops the new one.
        /// </param>
        public void Add(Uri uri, Cookie cookie, DateTime? expires, bool overwrite)
        {
            if (!overwrite && GetCookiesForUrl(uri).Any(c => c.Name == cookie.Name && (string.IsNullOrEmpty(cookie.Path) || c.Path == cookie.Path)))
            {
                return;
            }
            if (expires.HasValue)
            {
                cookie.Expires = expires.Value;
            }
            _cookies.Add(uri, cookie);
        }

        /// <summary>
        /// Stores the cookies of one Set-Cookie header value received for the uri. A header that
        /// the rules reject throws a CookieException.
        /// </summary>
        public void AddFromSetCookieHeader(Uri uri, string setCookieHeader)
        {
            _cookies.SetCookies(uri, setCookieHeader);
        }

        /// <summary>
        /// The stored cookies for the url that <paramref name="presentCookies"/> lacks, or holds
        /// under the same name with another value.
        /// </summary>
        public List<Cookie> GetMissingOrChangedCookiesForUrl(Uri uri, List<Cookie> presentCookies)
        {
            return GetCookiesForUrl(uri)
                .Where(stored => presentCookies == null || !presentCookies.Any(present => present.Name == stored.Name && present.Value == stored.Value))
                .ToList();
        }
    }
}
