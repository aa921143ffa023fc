using System.Diagnostics;
using System.Reflection;

using Microsoft.Extensions.Logging;

using Splat;

using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Utilities;

/// <summary>
/// Provides methods to locate and open documentation, e.g., in response to user action.
/// </summary>
public static class DocumentationHelperService
{
    /// <summary>
    /// Open the offline documentation in the browser mapping a given <b>measurementApiName</b>, if any.
    /// </summary>
    /// <param name="measurementApiName">Measurement API name for which to find and show documentation.</param>
    public static void OpenOfflineMeasurementDocumentation(string measurementApiName)
    {
        // Lowercasing makes the lookup case-insensitive, since every dictionary key is lowercase;
        // the same lowercased name doubles as the page fragment further down.
        measurementApiName = measurementApiName.ToLowerInvariant();
        string htmlName;
        try
        {
            // An unmapped name counts as a programming error: it is reported through Checker and
            // nothing is opened.
            htmlName = _fileNameByMeasurementApiName[measurementApiName];
        }
        catch (KeyNotFoundException e)
        {
            Checker.ShouldNotBeHere(e);
            return;
        }

        // Several measurements share one page, so the file comes from the map and the fragment
        // below picks the section within it.
        var relativePath = Path.Combine("api", "measurements", htmlName);

        // Documentation HTML files may contain an additional heading scoping the documentation
        // down to a specific measurement.
        //
        // Most fragments should "exactly" match the respective measurement ApiName.
        // The few exceptions to this prefix mapping are collected here.
        var measurementFragment = measurementApiName switch
        {
            // CountBetweenMarkers documentation is found under Gated Counter on the Event Counting page.
            "countbetweenmarkers" => "gatedcounter",

            _ => measurementApiName
        };

        // Example: "CountBetweenMarkers" opens api/measurements/event_counting.html#gatedcounter.
        OpenDocumentationFile(relativePath, measurementFragment);
    }

    /// <summary>
    /// Open the offline documentation in the browser that references
    /// the timetagger's ethernet link for fast data streaming.
    /// </summary>
    public static void OpenOfflineEthernetLinkDocumentation()
    {
        var relativePath = Path.Combine("InDepthGuides", "10GbELink.html");
        OpenDocumentationFile(relativePath);
    }

    /// <summary>
    /// Open the offline documentation index page.
    /// </summary>
    public static void OpenOfflineDocumentationIndex()
    {
        OpenDocumentationFile("index.html");
    }

    /// <summary>
    /// Every failure here (no browser, missing file, failed start) is logged or reported and the
    /// method returns without throwing to the UI caller.
    /// </summary>
    private static void OpenDocumentationFile(string relativePath, string? fragment = null)
    {
        string? browserPath;
        try
        {
            // Any exception from the platform lookup is reported and ends the attempt, so a broken
            // registry entry cannot crash the user action.
            browserPath = PlatformMethods.GetDefaultBrowserPath();
        }
        catch (Exception e)
        {
            Checker.ShouldNotBeHere(e);
            return;
        }

        if (browserPath == null)
        {
            _logger.LogError("Cannot detect a default application to open.html files.");
            return;
        }

        // The driver install path wins; without one, the folder of the entry executable is used as
        // the root of the documentation tree.
        var basePath = Locator.Current.GetService<SiDirectory>().TTDriverBasePath
                       ?? Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!;

        var absolutePath = Path.Combine(basePath, "documentation", "html", "TimeTagger", relativePath);
        // The file is checked before starting the browser, so a missing page gives a log entry
        // rather than a browser error page.
        if (!File.Exists(absolutePath))
        {
            _logger.LogError("No corresponding offline documentation available.");
            return;
        }

        // UriBuilder turns the local path into a file URI, which can carry the #fragment that a
        // bare path cannot.
        var uriBuilder = new UriBuilder(absolutePath);
        if (fragment != null)
        {
            uriBuilder.Fragment = fragment;
        }

        // We explicitly instruct the OS to attempt to open the file with its default
        // associated application. See documentation for Process class, e.g.
        //   https://docs.microsoft.com/dotnet/api/system.diagnostics.process.start or
        //   https://docs.microsoft.com/windows/win32/api/shellapi/nf-shellapi-shellexecutea
        // for details.
        Safe.Call(() => Process.Start(new ProcessStartInfo
        {
            UseShellExecute = true,
            FileName = browserPath,
            Arguments = uriBuilder.Uri.AbsoluteUri
        }));
    }

    private static readonly ILogger<Context> _logger = Context.Logger;

    /// <summary>
    /// Keys must be lowercase to match the lowered lookup name; several keys may point at the same
    /// page.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> _fileNameByMeasurementApiName =
        new Dictionary<string, string>
        {
            // Event Counting
            { "counter", "event_counting.html" },
            { "countrate", "event_counting.html" },
            { "countbetweenmarkers", "event_counting.html" },

            // Time histograms
            { "correlation", "time_histograms.html" },
            { "histogram", "time_histograms.html" },
            { "histogramlogbins", "time_histograms.html" },
            { "histogram2d", "time_histograms.html" },
            { "timedifferences", "time_histograms.html" },
            { "startstop", "time_histograms.html" },

            // Phase & Frequency
            { "frequencycounter", "phase_frequency_analyses.html" },
            { "pulsepersecondmonitor", "phase_frequency_analyses.html" },
            { "frequencystability", "phase_frequency_analyses.html" },
            { "phasenoise", "phase_frequency_analyses.html" },

            // Time-tag streaming
            { "scope", "time_tag_streaming.html" },
            { "filewriter", "time_tag_streaming.html" }
        };
}
