/*
 * Tests the process-wide cookie handler by feeding it raw response headers, as a download would,
 * and then reading back what its internal store gives for a URL. Respond sends the headers under
 * the internal store's own ID, so they land in the store the tests read from. CookiesFor renders
 * the matches as sorted name=value strings, so the assertions don't depend on store order.
 */
using dramevel.nw.nwbc.browser_com.implementation.cookies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace dramevel.nw.nwbc.browser.external.tests
{
    /// <summary>
    /// The cookie rules that cookie sync rests on, called as ExternalWebBrowserCtrl's
    /// OnResourceDownloaded and OnMissingCookiesRequested call them. Each test uses hosts of its
    /// own, since the handler and its store are process-wide.
    /// </summary>
    public class CookieHandlerTests
    {
        private static void Respond(string url, string headers)
        {
            CookieHandler.Instance.OnExternalResponse(CookieHandler.Instance.GetInternalCookieStore().ID, url, headers);
        }

        private static string[] CookiesFor(string url)
        {
            return CookieHandler.Instance.GetInternalCookieStore().GetCookiesForUrl(new Uri(url))
                .Select(c => c.Name + "=" + c.Value).OrderBy(c => c).ToArray();
        }

        [Fact]
        public void SetCookieHeadersOfAResponseLandInTheStore()
        {
            // Header names match case-insensitively, so both Set-Cookie and set-cookie are stored,
            // while the status line and Content-Type add nothing.
            Respond("http://land.example.com/cart", "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nSet-Cookie: a=1\r\nset-cookie: b=2; Path=/\r\n\r\n");

            Assert.Equal(new[] { "a=1", "b=2" }, CookiesFor("http://land.example.com/cart"));
        }

        [Fact]
        public void DomainAndPathScopeTheCookiesOfAUrl()
        {
            // shared sets Domain=scope.example.com, so it reaches every host under that domain.
            // app has no Domain and Path=/app, so it stays on the www host under /app.
            Respond("http://www.scope.example.com/app/page",
                "Set-Cookie: shared=1; Domain=scope.example.com; Path=/\r\n" +
                "Set-Cookie: app=2; Path=/app\r\n");

            Assert.Equal(new[] { "app=2", "shared=1" }, CookiesFor("http://www.scope.example.com/app/other"));
            // The root path is outside /app, so only the domain-wide cookie matches.
            Assert.Equal(new[] { "shared=1" }, CookiesFor("http://www.scope.example.com/"));
            Assert.Equal(new[] { "shared=1" }, CookiesFor("http://other.scope.example.com/app/x"));
            Assert.Empty(CookiesFor("http://scope.example.org/app/x"));
        }

        [Fact]
        public void MissingAndChangedCookiesAreReturnedAndUnchangedLeftOut()
        {
            // These lines end in a bare LF, so header parsing must also split on LF alone.
            Respond("http://sync.example.com/", "Set-Cookie: same=1\nSet-Cookie: changed=2\nSet-Cookie: missing=3\n");
            List<Cookie> present = new List<Cookie> { new Cookie("same", "1"), new Cookie("changed", "old") };

            // same matches a present cookie in both name and value, so it is left out. changed
            // differs in value and missing isn't present, so both come back.
            List<Cookie> result = CookieHandler.Instance.GetInternalCookieStore().GetMissingOrChangedCookiesForUrl(new Uri("http://sync.example.com/"), present);

            Assert.Equal(new[] { "changed=2", "missing=3" }, result.Select(c => c.Name + "=" + c.Value).OrderBy(c => c));
        }

        [Fact]
        public void HeadersWithoutSetCookieOrWithAMalformedOneAddNothingOfTheirs()
        {
            // X-Set-Cookie is a different header name, so this response stores nothing.
            Respond("http://bad.example.com/", "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nX-Set-Cookie: x=1\r\n");
            // A Domain that doesn't cover the response host rejects only that cookie; good=1 is
            // still stored.
            Respond("http://bad.example.com/", "Set-Cookie: foreign=1; Domain=elsewhere.org\r\nSet-Cookie: good=1\r\n");

            Assert.Equal(new[] { "good=1" }, CookiesFor("http://bad.example.com/"));
        }
    }
}
