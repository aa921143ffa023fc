namespace LorbeLix.Measurements.Base;

/// <summary>
/// Constant strings used as display names for various parameters in the application.
/// </summary>
public static class ConfigurationDisplayNames
{
	/// <summary> Display name for the bin width parameter. </summary>
	public const string BinWidthName = "Bin width";
	
	/// <summary> Display name for the number of bins parameter. </summary>
	public const string NumberOfBinsName = "Number of bins";
	
	/// <summary> Display name for the window parameter. </summary>
	public const string WindowName = "Window";
	
	/// <summary> Category name for display-related settings. </summary>
	public const string DisplayCategory = "Display";
	
	/// <summary> Category name for capture-related settings. </summary>
	public const string CaptureCategory = "Capture settings";
}
