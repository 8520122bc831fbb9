/*
 * Decides which addresses the chat pane may load: a fixed https host for the bundled build, or the
 * /panel/ pages of one configured site. IsServable checks the site itself, ServedStartUrl builds
 * the site's start address, and IsAllowed applies both rules to every navigation after first
 * rejecting any address that has userinfo. Every check is a pure function of its inputs and keeps
 * no state.
 */
using System;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// Where the Gardetec chat is allowed to run, and where it is served from.
    ///
    /// Two modes, strictly separated:
    ///
    /// - Bundled: content at the synthetic <c>https://gardetec.panel/</c> origin,
    ///   https on the default port only.
    /// - Served: a site's own pages under <c>/panel/</c>, on the same scheme,
    ///   host and port as that site. Plain HTTP is accepted only for loopback,
    ///   and userinfo (<c>host@other/</c>), which changes the real host while
    ///   looking like the stated one, is always refused.
    /// </summary>
    internal static class PaneOrigin
    {
        /// <summary>Host of the synthetic origin the bundled build runs at.</summary>
        internal const string BundledHost = "gardetec.panel";

        /// <summary>Start page of the bundled build.</summary>
        internal const string BundledStartPage = "https://gardetec.panel/index.html";

        /// <summary>Only paths under here are served; anything else at the site is refused.</summary>
        internal const string ServedPathPrefix = "/panel/";

        /// <summary>True when <paramref name="site"/> is a station Gardetec could serve this pane from.</summary>
        internal static bool IsServable(Uri site)
        {
            // A relative Uri is rejected here, before Scheme is read, because reading Scheme on a
            // relative Uri throws.
            if (site == null || !site.IsAbsoluteUri || !string.IsNullOrEmpty(site.UserInfo))
            {
                return false;
            }

            if (string.Equals(site.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Plain HTTP is only ever a loopback development station.
            return string.Equals(site.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && site.IsLoopback;
        }

        /// <summary>
        /// The address the served pane loads at, or null when the station is
        /// not servable. The add-in and bridge versions ride in the query.
        /// </summary>
        internal static string ServedStartUrl(Uri site, string addinVersion, int bridge)
        {
            if (!IsServable(site))
            {
                return null;
            }

            string authority = site.GetLeftPart(UriPartial.Authority);
            return authority + ServedPathPrefix + "index.html"
                + "?addin=" + Uri.EscapeDataString(addinVersion ?? "")
                + "&bridge=" + bridge.ToString();
        }

        /// <summary>
        /// True when navigation to <paramref name="url"/> may happen at all:
        /// the bundled origin, or pages under <c>/panel/</c> of the served
        /// site itself. Everything else is refused.
        /// </summary>
        internal static bool IsAllowed(string url, Uri site)
        {
            Uri parsed;
            // Parsing as Absolute means a relative url is refused rather than resolved against the
            // site.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out parsed))
            {
                return false;
            }

            // `gardetec.panel@host/` is NOT the start page: the authority is host,
            // the hostname you thought you approved is only the userinfo.
            if (!string.IsNullOrEmpty(parsed.UserInfo))
            {
                return false;
            }

            if (IsBundled(parsed))
            {
                return true;
            }

            // With a null or unservable site, only the bundled origin is allowed.
            if (!IsServable(site))
            {
                return false;
            }

            return string.Equals(parsed.Scheme, site.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(parsed.Host, site.Host, StringComparison.OrdinalIgnoreCase)
                && parsed.Port == site.Port
                && IsPanePath(parsed.AbsolutePath);
        }

        /// <summary>True for a path the served pane ships, under <c>/panel/</c>.</summary>
        internal static bool IsPanePath(string path)
        {
            // The prefix test is ordinal and case-sensitive, so /Panel/ is refused. The Uri parser
            // has already removed literal dot segments from AbsolutePath, which is why only the
            // encoded forms are tested below.
            if (path == null || !path.StartsWith(ServedPathPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // Refuse percent-encoded dots and separators, and backslashes, outright:
            // an escape sequence is how a navigation can turn "under /panel/" into
            // "out of it" without the segments ever appearing literally.
            return path.IndexOf("%2e", StringComparison.OrdinalIgnoreCase) < 0
                && path.IndexOf("%2f", StringComparison.OrdinalIgnoreCase) < 0
                && path.IndexOf("%5c", StringComparison.OrdinalIgnoreCase) < 0
                && path.IndexOf('\\') < 0;
        }

        /// <summary>True when <paramref name="url"/> is on the bundled synthetic origin.</summary>
        internal static bool IsBundled(string url)
        {
            // This string overload adds the parse and the userinfo refusal, which the Uri overload
            // leaves to its caller.
            Uri parsed;
            return !string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out parsed)
                && string.IsNullOrEmpty(parsed.UserInfo)
                && IsBundled(parsed);
        }

        /// <summary>
        /// The path is not checked here, so any path on the bundled origin is allowed.
        /// </summary>
        private static bool IsBundled(Uri parsed)
        {
            // Pin https AND the default port; an explicit :443 is still this
            // origin, since browsers normalise it.
            return string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.Equals(parsed.Host, BundledHost, StringComparison.OrdinalIgnoreCase)
                && parsed.IsDefaultPort;
        }
    }
}
