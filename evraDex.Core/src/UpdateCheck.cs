using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace evraDex.Core
{
    /// <summary>
    /// Checks a small JSON feed for a release newer than the running one. Every failure yields
    /// null, so a check never blocks or fails a launch.
    /// </summary>
    public static class UpdateCheck
    {
        public const string FeedUrl     = "https://launcher-updates.example/updates/fc3.json";
        public const string ProjectPage = "https://launcher-updates.example/projects/fc3/";
        private const int MaxFeedBytes = 64 * 1024;

        /// <summary>
        /// Returns null on timeout, non-OK status, oversized body or unreadable feed. Returns an
        /// UpdateFeed with a null version when the feed is valid but lists no release.
        /// </summary>
        public static async Task<UpdateFeed> FetchAsync(string url, Version current, TimeSpan timeout)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = "evraDex/" + (current == null ? "unknown" : current.ToString());
                request.Accept = "application/json";
                request.Timeout = (int)timeout.TotalMilliseconds;
                request.ReadWriteTimeout = (int)timeout.TotalMilliseconds;
                // A moved feed is a suspicious surprise; never follow it silently.
                request.AllowAutoRedirect = false;

                // HttpWebRequest.Timeout does not bound the async call, so the race with
                // Task.Delay below enforces the limit.
                var pending = request.GetResponseAsync();
                if (await Task.WhenAny(pending, Task.Delay(timeout)).ConfigureAwait(false) != pending) {
                    // Abort the late request and observe its eventual fault.
                    request.Abort();
                    pending.ContinueWith(t => t.Exception,
                                         TaskContinuationOptions.OnlyOnFaulted);
                    return null;   // slow network: not an update, do not block launch
                }

                using (var response = (HttpWebResponse)(await pending.ConfigureAwait(false)))
                {
                    // Because redirects are not followed, a 3xx answer ends here as null.
                    if (response.StatusCode != HttpStatusCode.OK)
                        return null;

                    using (var stream = response.GetResponseStream())
                        return Parse(await ReadLimitedAsync(stream).ConfigureAwait(false));
                }
            }
            catch (Exception ex) when (ex is WebException     || ex is IOException
                                    || ex is InvalidOperationException
                                    || ex is NotSupportedException
                                    || ex is UriFormatException
                                    || ex is ObjectDisposedException)
            {
                // Network, HTTP, feed, or file state says nothing about whether a
                // newer release exists.
                return null;
            }
        }

        // Reads at most MaxFeedBytes; anything larger is discarded.
        private static async Task<byte[]> ReadLimitedAsync(Stream stream)
        {
            using (var buffer = new MemoryStream()) {
                var chunk = new byte[4096];
                int n;
                while ((n = await stream.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0) {
                    // The size is checked before writing, so exactly 65536 bytes pass and 65537
                    // are refused. At most one 4096-byte chunk beyond the limit is ever read.
                    if (buffer.Length + n > MaxFeedBytes)
                        return null;   // oversized answer is not a version feed
                    buffer.Write(chunk, 0, n);
                }
                return buffer.ToArray();
            }
        }

        internal static UpdateFeed Parse(byte[] json)
        {
            if (json == null || json.Length == 0)
                return null;
            try {
                Feed feed;
                using (var stream = new MemoryStream(json))
                    feed = (Feed)new DataContractJsonSerializer(typeof(Feed))
                                    .ReadObject(stream);
                // A missing "schema" key deserializes as 0 and is refused like any unknown schema.
                if (feed == null || feed.Schema != 1)
                    return null;           // a schema this build cannot read
                // A readable feed with no release is not a failure, so it gets a non-null result.
                if (feed.Latest == null)
                    return new UpdateFeed(null);
                var version = ParseVersion(feed.Latest.Version);
                // One malformed version string makes the whole feed count as failed.
                return version == null ? null : new UpdateFeed(version);
            }
            catch (Exception ex) when (ex is SerializationException
                                    || ex is InvalidCastException
                                    || ex is ArgumentException) { return null; }
        }

        /// <summary>n.n, n.n.n or n.n.n.n -- nothing else. A pre-release tag or a
        /// SemVer build metadata suffix is refused rather than guessed at.</summary>
        public static Version ParseVersion(string text)
        {
            // Up to six digits per part keeps every part inside int range. "v1.2.3" passes, while
            // "1", "1.2.3-beta" and "vv1.2" fail.
            if (text == null || !Regex.IsMatch(text.Trim(), @"^v?\d{1,6}(\.\d{1,6}){1,3}$"))
                return null;
            Version version;
            return Version.TryParse(text.Trim().TrimStart('v'), out version)
                    ? version
                    : null;
        }

        public static bool IsNewer(Version latest, Version current)
        {
            // A missing version on either side is never newer, so a failed fetch never prompts.
            return latest != null && current != null && Normalize(latest).CompareTo(Normalize(current)) > 0;
        }

        // Version.Build and .Revision are -1 when absent; treat every
        // unspecified part as zero so that 1.2 and 1.2.0 compare equal.
        private static Version Normalize(Version version)
        {
            return new Version(version.Major, version.Minor,
                               Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }

        // Once per day. The first launch after install, and any attempt record
        // that does not read back as one of ours, are due.
        public static readonly TimeSpan Interval = TimeSpan.FromDays(1);
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

        /// <summary>True when a new attempt should be made; false while the
        /// recorded one is still inside its window. Absent, unreadable or in the
        /// future counts as due -- a record this build cannot vouch for is no
        /// reason to stay silent, and a clock set back two years is no reason to
        /// stay silent either.</summary>
        public static bool IsDue(string lastAttempt, DateTime nowUtc)
        {
            DateTime when;
            if (string.IsNullOrEmpty(lastAttempt)
                || !DateTime.TryParseExact(lastAttempt, "o",
                                           System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.RoundtripKind, out when))
                return true;
            // With RoundtripKind, a trailing "Z" reads back as UTC and an offset reads back as
            // local time. Both end up in UTC here.
            var attempt = when.ToUniversalTime();
            // A record exactly 24 hours old is already due.
            return attempt > nowUtc || (nowUtc - attempt) >= Interval;
        }

        /// <summary>Round-trip form, culture-free, so it reads back the same way
        /// in any locale.</summary>
        public static string FormatTime(DateTime utc)
        {
            // The output ends in "Z", so IsDue reads it back as UTC.
            return utc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keys absent from the JSON leave the defaults: null for Latest, 0 for Schema.
        /// </summary>
        [DataContract]
        private sealed class Feed
        {
            [DataMember(Name = "schema")]
            public int Schema { get; set; }
            [DataMember(Name = "latest")]
            public Release Latest { get; set; }
        }

        [DataContract]
        private sealed class Release
        {
            [DataMember(Name = "version")]
            public string Version { get; set; }
        }
    }
}
