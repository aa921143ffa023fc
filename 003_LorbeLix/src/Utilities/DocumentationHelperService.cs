/*
 * Opens pages of the offline HTML manual in the system's default browser. Each public entry point
 * supplies a path relative to the manual root and, optionally, an anchor. The shared private
 * method then finds the browser, works out the manual's install location and checks that the page
 * exists. It builds a file URI with the anchor attached and starts the browser with that URI.
 * Every failure is logged or reported, and the call returns without opening anything.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Splat;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Utilities;

public static class DocumentationHelperService
{
    public static void OpenOfflineDocumentationIndex()
        => OpenDocumentationFile("index.html");

    public static void OpenOfflineMeasurementDocumentation(MeasurementDescription description)
    {
        // The anchor is the lower-cased API name, so a measurement named, for example, "Counter"
        // jumps to "#counter" in its page.
        var apiFragment = description.ApiName.ToLowerInvariant();

        // This API name does not have its own anchor and is sent to the gatedcounter anchor
        // instead.
        if (apiFragment == "countbetweenmarkers")
        {
            apiFragment = "gatedcounter";
        }

        OpenDocumentationFile(Path.Combine("api", "measurements", description.DocFile), apiFragment);
    }

    public static void OpenOfflineHistogram2DNormalizationDocumentation()
        => OpenDocumentationFile(Path.Combine("api", "measurements", "time_histograms.html"), "histogram2d");

    public static void OpenOfflineEthernetLinkDocumentation()
        => OpenDocumentationFile(Path.Combine("InDepthGuides", "10GbELink.html"));

    public static void OpenOfflineReferenceClockDocumentation()
        => OpenDocumentationFile(Path.Combine("InDepthGuides", "ReferenceClock.html"));

    /// <summary>
    /// Returns silently when no browser is found, the path cannot be resolved or the page is
    /// missing.
    /// </summary>
    private static void OpenDocumentationFile(string relativePath, string? fragment = null)
    {
        string browserPath;

        try
        {
            browserPath = PlatformMethods.GetDefaultBrowserPath();
        }
        catch (Exception ex)
        {
            Checker.ShouldNotBeHere(ex);
            return;
        }

        if (browserPath is null)
        {
            _logger.LogError("Cannot detect a default application to open.html files.");
            return;
        }

        var si = Locator.Current.GetService<SiDirectory>();
        // The driver base path from SiDirectory takes precedence; otherwise the folder of the
        // entry executable is used as the root.
        var basePath = si.TTDriverBasePath ?? Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        var fullPath = Path.Combine(basePath, "documentation", "html", "TimeTagger", relativePath);

        if (!File.Exists(fullPath))
        {
            _logger.LogError("No corresponding offline documentation available.");
            return;
        }

        // A rooted local path becomes a file URI here, so the browser receives an absolute file
        // URL and the fragment follows it after '#'.
        var uriBuilder = new UriBuilder(fullPath);

        if (fragment is not null)
        {
            uriBuilder.Fragment = fragment;
        }

        Safe.Call(() => Process.Start(new ProcessStartInfo { UseShellExecute = true, FileName = browserPath, Arguments = uriBuilder.Uri.AbsoluteUri }));
    }


    private static readonly ILogger<Context> _logger = Context.Logger;
}
