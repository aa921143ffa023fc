/*
 * Holds shared display labels and category names for configuration properties, so that all
 * measurements show the same text.
 */
namespace LorbeLix.Measurements.Base;

public static class ConfigurationDisplayNames
{
    public const string BinWidthName = "Bin width";
    public const string NumberOfBinsName = "Number of bins";
    public const string WindowName = "Window";
    public const string CoincidenceWindowName = "Coincidence window";
    public const string DisplayCategory = "Display";
    public const string CaptureCategory = "Capture settings";
}
