/*
 * Classifies URLs the pane wants to open by parsing them as absolute URIs and comparing them with
 * the site origin and the booking host. IsSiteUrl and IsBookingUrl are the two allow checks, and
 * IsSignInUrl and IsPaneOpenUrl are built from them. Decide adds a middle tier for any other https
 * address, which its caller confirms before opening. Every check parses with TryCreate, so
 * malformed input gives false or Refuse rather than an exception.
 */
using System;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The allowlist the friendly pane and the chat open URLs through
    /// (plugins\§30.3, plugins\§30.5). On the Gardetec site origin and on Cal.com booking pages
    /// a click opens directly; any other https URL opens only after an explicit confirm;
    /// everything else is refused.
    /// </summary>
    internal static class LinkPolicy
    {
        /// <summary>Only this public host may be booked through the contact statement.</summary>
        internal const string BookingHost = "cal.com";

        /// <summary>The Gardetec event-type paths: /gardetec or /gardetec/(...).</summary>
        internal const string BookingPathTrunk = "/gardetec";

        /// <summary>
        /// Exact origin of the site — scheme, host, and port.
        /// The sign-in path compares exactly this origin too; only the path may differ.
        /// </summary>
        internal static bool IsSiteUrl(string url, Uri origin, out Uri parsed)
        {
            parsed = null;
            // A null origin, which SiteOrigin returns for an unusable Cloud URL, makes every site
            // check fail.
            if (origin == null || string.IsNullOrEmpty(url)) return false;
            // On a later mismatch parsed still holds this URI, and Decide reuses it.
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed)) return false;
            if (!string.Equals(parsed.Scheme, origin.Scheme, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(parsed.Host, origin.Host, StringComparison.OrdinalIgnoreCase)) return false;
            return parsed.Port == origin.Port;
        }

        /// <summary>
        /// Cal.com booking links the contact statement may name: https, the public host
        /// with the default port, no userinfo, and the /gardetec event-type path.
        /// </summary>
        internal static bool IsBookingUrl(string url, out Uri parsed)
        {
            parsed = null;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var candidate)) return false;
            if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(candidate.Host, BookingHost, StringComparison.OrdinalIgnoreCase)
                || !candidate.IsDefaultPort) return false;
            // Addresses that carry user information before the host are rejected.
            if (!string.IsNullOrEmpty(candidate.UserInfo)) return false;
            var path = candidate.AbsolutePath;
            // An ordinal, case-sensitive match: the trunk itself or the trunk followed by a slash
            // passes, while a path that only begins with the trunk's letters or differs in case
            // fails.
            if (path != BookingPathTrunk && !path.StartsWith(BookingPathTrunk + "/", StringComparison.Ordinal)) return false;
            parsed = candidate;
            return true;
        }

        /// <summary>
        /// The sign-in destination check (plugins\§32.3): the site origin, implicitly trusted.
        /// Kept as the method name the sign-in code already calls.
        /// </summary>
        internal static bool IsSignInUrl(string url, Uri origin, out Uri parsed)
        {
            return IsSiteUrl(url, origin, out parsed);
        }

        /// <summary>
        /// Destinations the pane's own buttons may open on the pilot's browser without asking:
        /// the site origin and the public Cal.com booking pages. Chat hyperlinks go through
        /// <see cref="Decide"/>.
        /// </summary>
        internal static bool IsPaneOpenUrl(string url, Uri origin, out Uri parsed)
        {
            // When the site check fails, the booking check overwrites parsed and leaves it null
            // unless it passes.
            if (IsSiteUrl(url, origin, out parsed)) return true;
            return IsBookingUrl(url, out parsed);
        }

        /// <summary>
        /// Classify a pane-initiated URL.
        ///   Open  — the Gardetec site origin, or a well-formed https Cal.com booking link: open
        ///           directly, no native prompt (plugins\§30.5).
        ///   Ask   — any other well-formed https URL: the native confirm dialog shows it and
        ///           opens only on an explicit Open.
        ///   Refuse — scheme or address outside https unless it is the site origin: opened
        ///           never, nothing shown.
        /// </summary>
        internal static LinkDecision Decide(string url, Uri origin, out Uri parsed)
        {
            if (IsSiteUrl(url, origin, out parsed)) return LinkDecision.Open;
            if (IsBookingUrl(url, out var booking))
            {
                parsed = booking;
                return LinkDecision.Open;
            }

            // Reuses the URI that IsSiteUrl already parsed, and parses again only when IsSiteUrl
            // returned before parsing, as it does for a null origin.
            if (parsed == null && (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out parsed)))
            {
                parsed = null;
                return LinkDecision.Refuse;
            }
            if (!string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(parsed.Host))
            {
                parsed = null;
                return LinkDecision.Refuse;
            }
            return LinkDecision.Ask;
        }
    }
}
