/*
 * Carries the update check's state and the release data it compares. UpdateState records the
 * running version, a newer or an ignored release, and flags for a check, download or install in
 * progress. UpdateInfo describes one release, and IsNewerThan decides whether that release beats a
 * given version string. GitHubRelease and GitHubAsset take their fields from GitHub's release JSON
 * through their JsonPropertyName attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace AstroHybrid.App.Services
{
    public class UpdateState
    {
        public string CurrentVersion { get; set; }
        public bool IsChecking { get; set; }
        public bool UpdateAvailable { get; set; }
        public UpdateInfo LatestUpdate { get; set; }
        public string IgnoredVersion { get; set; }
        public UpdateInfo IgnoredUpdate { get; set; }
        public DateTime? LastCheckTime { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsDownloading { get; set; }
        public double DownloadProgress { get; set; }
        public string DownloadStatus { get; set; }
        public bool IsInstalling { get; set; }
        public bool IsReadyToRestart { get; set; }

        /// <summary>A check, download or install is running.</summary>
        public bool IsBusy => IsChecking || IsDownloading || IsInstalling;
    }

    public class UpdateInfo
    {
        public string Version { get; set; }
        public string ReleaseName { get; set; }
        public string ReleaseNotes { get; set; }
        public DateTime? PublishedAt { get; set; }
        public string DownloadUrl { get; set; }
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public bool IsPrerelease { get; set; }
        public string Sha256 { get; set; }

        /// <summary>
        /// Compares dotted version numbers part by part, a missing part counting as 0, so 1.2
        /// equals 1.2.0.0. A leading "v" is ignored.
        /// </summary>
        public bool IsNewerThan(string current)
        {
            // Both sides go through Parts, so a null or "v"-prefixed string compares without
            // throwing; for example, "v1.10" against "1.9" gives [1,10] and [1,9].
            int[] mine = Parts(Version), theirs = Parts(current);
            for (int i = 0; i < Math.Max(mine.Length, theirs.Length); i++)
            {
                int left = i < mine.Length ? mine[i] : 0, right = i < theirs.Length ? theirs[i] : 0;
                // The first differing part decides: for [1,10] against [1,9], part 0 ties and part
                // 1 gives 10 > 9, so the result is true.
                if (left != right) return left > right;
            }
            // When every part matches, the result is "not newer", so an equal version is never
            // offered as an update.
            return false;
        }

        private static int[] Parts(string version)
        {
            var parts = new List<int>();
            // A null version reads as an empty string, which still splits into one empty part and
            // yields [0].
            foreach (string part in (version ?? "").Trim().TrimStart('v', 'V').Split('.'))
            {
                // Only the leading digits count, so "3-beta" reads as 3.
                int digits = 0;
                while (digits < part.Length && char.IsDigit(part[digits])) digits++;
                // At most nine digits are parsed, so "12345678901" reads as 123456789 and never
                // overflows int. A part with no leading digit, such as "rc", reads as 0.
                parts.Add(digits == 0 ? 0 : int.Parse(part.Substring(0, Math.Min(digits, 9)), CultureInfo.InvariantCulture));
            }
            return parts.ToArray();
        }
    }

    public class GitHubRelease
    {
        [JsonPropertyName("tag_name")]
        public string TagName { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("body")]
        public string Body { get; set; }

        [JsonPropertyName("published_at")]
        public DateTime? PublishedAt { get; set; }

        [JsonPropertyName("prerelease")]
        public bool Prerelease { get; set; }

        [JsonPropertyName("assets")]
        public List<GitHubAsset> Assets { get; set; } = new List<GitHubAsset>();
    }

    public class GitHubAsset
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("browser_download_url")]
        public string BrowserDownloadUrl { get; set; }

        [JsonPropertyName("size")]
        public long Size { get; set; }
    }
}
