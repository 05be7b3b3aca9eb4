/*
 * Decides which absolute URLs belong to the app's own origin, and which workspace paths, invite
 * start addresses and outside web links are acceptable. TryCove parses a string and passes the
 * result to IsCove, which IsWorkspace and StartAddress both build on.
 */
using System;
using System.Text.RegularExpressions;

namespace Cove.Desktop
{
    /// <summary>Shared rules for the desktop navigation boundary.</summary>
    internal static class CoveLinks
    {
        internal static readonly Uri Home = new Uri("https://203.0.113.10:8443/");

        /// <summary>
        /// Anchored with \A and \z, so the whole query must be ?invite= plus 1 to 64 letters,
        /// digits, underscores or hyphens; a second parameter fails.
        /// </summary>
        private static readonly Regex InviteQuery = new Regex(
            "\\A\\?invite=[A-Za-z0-9_-]{1,64}\\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// For example /m/channel/42/ matches, while /m/channel/42/x or a 17-digit id does not.
        /// </summary>
        private static readonly Regex MessagePath = new Regex(
            "\\A/m/(direct|channel)/[0-9]{1,16}/?\\z", RegexOptions.CultureInvariant);

        internal static bool IsWorkspace(string value, bool includeGuest = false)
        {
            Uri address;
            if (!TryCove(value, out address)) return false;
            string path = address.AbsolutePath;
            return path == "/" || path == "/app" || path == "/app/"
                || MessagePath.IsMatch(path)
                || (includeGuest && (path == "/guest-call" || path == "/guest-call/"));
        }

        /// <summary>
        /// A port left out of the address takes the scheme default, so it matches only if Home uses
        /// that same port.
        /// </summary>
        internal static bool IsCove(Uri address)
        {
            return address != null && address.IsAbsoluteUri
                && address.Scheme == Home.Scheme
                && address.UserInfo.Length == 0 && address.Port == Home.Port
                && string.Equals(address.IdnHost, Home.IdnHost,
                    StringComparison.OrdinalIgnoreCase);
        }

        internal static bool TryCove(string value, out Uri address)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out address) && IsCove(address);
        }

        /// A single exact Cove invite URL. Only the expected origin and
        /// invitation query may influence the preserved address surface;
        /// every path remains Home.
        internal static Uri StartAddress(string[] args)
        {
            Uri address;
            // Exactly one argument at the root path, with no fragment and a valid invite query;
            // anything else, including no arguments, falls back to Home.
            if (args.Length == 1 && TryCove(args[0], out address)
                && address.AbsolutePath == "/" && address.Fragment.Length == 0
                && InviteQuery.IsMatch(address.Query)) {
                return new Uri(Home, address.Query);
            }
            return Home;
        }

        /// <summary>
        /// Unlike IsCove, this accepts plain http and any host.
        /// </summary>
        internal static bool IsPublicWebLink(Uri address)
        {
            return address != null && address.IsAbsoluteUri
                && address.UserInfo.Length == 0
                && (address.Scheme == Uri.UriSchemeHttps
                    || address.Scheme == Uri.UriSchemeHttp)
                && address.Host.Length > 0;
        }
    }
}
