/*
 * Fetches the latest published Time Tagger software version as text, using a shared static
 * HttpClient, and parses it into a Version. The Links class holds the related web addresses.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace LorbeLix.Instruments;

public class WebRequest
{
    private static readonly HttpClient _client = new();

    public static class Links
    {
        public static string Home { get; } = "https://www.vendor.example/";

        public static string TimeTaggerDownloadsUri { get; } = $"{Home}time-tagger/downloads/";

        public static string TimeTaggerDocumentationUri { get; } = $"{Home}static/documentation/TimeTagger/";

        public static string LatestVersionUri { get; } = $"{Home}static/downloads/time-tagger/latestVersion.txt";
    }

    public static async Task<Version> GetLatestTTLabDownloadVersion()
    {
        try
        {
            var response = await _client.GetStringAsync(new Uri(Links.LatestVersionUri)).ConfigureAwait(false);
            if (!Version.TryParse(response, out var latestTTLabVersion))
                return new();
            return latestTTLabVersion!;
        }
        catch
        {
            // Any exception from the request yields Version 0.0, which compares below every real
            // release.
            return new();
        }
    }
}
