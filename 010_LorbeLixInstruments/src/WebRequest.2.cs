/*
 * Holds the web locations used by the application and fetches the latest published version as
 * text, parsed into a Version.
 */
namespace LorbeLix.Instruments
{
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class WebRequest
    {
        public static class Links
        {
            public static string Home { get; } = "https://www.vendor.example/";

            public static string TimeTaggerDownloadsUri { get; } = Home + "time-tagger/downloads/";

            public static string TimeTaggerDocumentationUri { get; } = Home + "static/documentation/TimeTagger/";

            public static string LatestVersionUri { get; } = Home + "static/downloads/time-tagger/latestVersion.txt";
        }

        /// <summary>
        /// One client shared by every request made through this class.
        /// </summary>
        static private readonly HttpClient _client = new();

        /// <summary>
        /// Returns an empty Version, 0.0, when the request fails or the text is unparsable.
        /// </summary>
        public static async Task<Version> GetLatestTTLabDownloadVersion()
        {
            try
            {
                var url = new Uri(Links.LatestVersionUri);
                // For example, '2.17.4' becomes Version 2.17.4, while a reply like 'n/a' makes
                // TryParse leave version null.
                _ = Version.TryParse(await _client.GetStringAsync(url).ConfigureAwait(false), out var version);
                return version ?? new Version();
            }
            catch
            {
                // Network failures, non-success HTTP statuses and URI errors all end here.
                return new Version();
            }
        }
    }
}
