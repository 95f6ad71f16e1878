/*
 * Source-generated regexes validate user names and numeric user ids, and CleanUsername trims input
 * and treats blank input as absent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evnevan.Core.Avatar
{
    public static partial class AvatarRules
    {
        public const string UsernameRule =
            "A Roblox username has 3 to 20 letters or digits and at most one underscore, " +
            "which cannot start or end it.";

        public static bool IsUsername(string value) => value is not null && UsernamePattern().IsMatch(value);
        public static bool IsUserId(string value) => value is not null && UserIdPattern().IsMatch(value);

        public static string CleanUsername(string value)
        {
            string clean = value?.Trim();
            // Null, empty or whitespace-only input returns null rather than throwing.
            if (string.IsNullOrEmpty(clean)) return null;
            return IsUsername(clean) ? clean : throw new ArgumentException(UsernameRule);
        }

        /// <summary>
        /// Invariant lowercasing maps case variants of one name to the same key.
        /// </summary>
        public static string Key(string username) => username.ToLowerInvariant();

        /// <summary>
        /// The lookahead caps total length at 3 to 20, so "a_b1" passes while "_ab" and "a__b"
        /// fail.
        /// </summary>
        [GeneratedRegex(@"^(?=.{3,20}\z)[A-Za-z0-9]+(?:_[A-Za-z0-9]+)?\z", RegexOptions.CultureInvariant)]
        private static partial Regex UsernamePattern();

        /// <summary>
        /// Allows 1 to 20 digits with no leading zero, so "0" fails.
        /// </summary>
        [GeneratedRegex(@"^[1-9][0-9]{0,19}\z", RegexOptions.CultureInvariant)]
        private static partial Regex UserIdPattern();
    }
}
