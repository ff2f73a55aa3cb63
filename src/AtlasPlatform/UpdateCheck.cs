using System;
using System.Net.Http;

namespace AtlasPlatform
{
    public static class UpdateCheck
    {
        /// <summary>
        /// Fetches updateUrl + appId, a plain-text version such as 1.2.0, and returns it when it is
        /// newer than currentVersion, else null. A blank updateUrl means no check.
        /// </summary>
        public static string FindNewerVersion(string updateUrl, string appId, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(updateUrl)) return null;
            string latest;
            using (var http = new HttpClient())
                latest = http.GetStringAsync(updateUrl + appId).GetAwaiter().GetResult().Trim();
            return Version.Parse(latest) > Version.Parse(currentVersion) ? latest : null;
        }
    }
}
