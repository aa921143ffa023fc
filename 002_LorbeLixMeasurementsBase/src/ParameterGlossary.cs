/*
 * Provides display names and descriptions for measurement parameters as static string properties,
 * paired as XName and XDescription. GetString finds a property by its name through reflection, and
 * the parameter attributes use it to get their text. Renaming a property therefore breaks any
 * lookup that still uses the old name. An unknown property or a non-string value is reported
 * through Checker, and GetString then returns a question mark followed by the requested name.
 */
using System.Reflection;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// A pool of known measurement parameter names and their descriptions.
/// </summary>
public sealed class ParameterGlossary
{
	#region Binning

	/// <summary>
	/// Every description in this class returns this value, except SamplesPerOctaveDescription,
	/// which has its own text.
	/// </summary>
	private const string _description = "";

	/// <summary>
	/// Property names must match the keys callers build, for example "BinWidth" + "Name", because
	/// lookups go by name and not by the displayed text.
	/// </summary>
	public static string BinWidthName => "Bin width";

	public static string BinWidthDescription => _description;

	public static string BinWidth1Name => "Bin width X";

	public static string BinWidth1Description => _description;

	public static string BinWidth2Name => "Bin width Y";

	public static string BinWidth2Description => _description;

	public static string Channel1Name => "Channel 1";

	public static string Channel1Description => _description;

	public static string Channel2Name => "Channel 2";

	public static string Channel2Description => _description;

	public static string ChannelListName => "Channels";

	public static string ChannelListDescription => _description;

	public static string ClickChannelName => "Click ch.";

	public static string ClickChannelDescription => _description;

	public static string NameName => "Name";

	public static string NameDescription => _description;

	public static string NCountsName => "Number of bins";

	public static string NCountsDescription => _description;

	public static string NCounts1Name => "Number of bins X";

	public static string NCounts1Description => _description;

	public static string NCounts2Name => "Number of bins Y";

	public static string NCounts2Description => _description;

	public static string StartChannelName => "Start ch.";

	public static string StartChannelDescription => _description;

	public static string StopChannel1Name => "Stop ch. 1";

	public static string StopChannel1Description => _description;

	public static string StopChannel2Name => "Stop ch. 2";

	public static string StopChannel2Description => _description;

	#endregion

	public static string UpdateIntervalName => "Update interval";

	public static string UpdateIntervalDescription =>
		_description;

	public static string MonitorUpdateIntervalName => "Monitor update";

	public static string MonitorUpdateIntervalDescription =>
		_description;

	public static string RunModeName => "Mode";

	public static string RunModeDescription => _description;

	public static string StartForDurationName => "Duration";

	public static string StartForDurationDescription => _description;

	/// <summary>
	/// Shows the same text "Duration" as StartForDurationName and DurationName; lookups still stay
	/// separate because they go by property name.
	/// </summary>
	public static string InfiniteStartForDurationName => "Duration";

	public static string InfiniteStartForDurationDescription =>
		_description;

	// Statistics

	public static string LogScaleUnitName => "Log scale unit";

	public static string LogScaleUnitDescription => _description;

	public static string UnitCountName => "Number of units";

	public static string UnitCountDescription => _description;

	public static string PointsPerUnitCountName => "Points per unit";

	public static string PointsPerUnitCountDescription => _description;

	public static string AverageName => "Average";

	public static string AverageDescription => _description;

	// Timetrace

	public static string TraceLengthName => "Trace Length";

	public static string TraceLengthDescription => _description;

	// timestamps

	public static string DurationName => "Duration";

	public static string DurationDescription => _description;

	public static string NTracesName => "Trace count";

	public static string NTracesDescription => _description;

	public static string MaxEventsName => "Max events";

	public static string MaxEventsDescription => _description;

	public static string OverlayPlotsName => "Overlay plots";

	public static string OverlayPlotsDescription => _description;

	public static string HistogramStartName => "Histogram start";

	public static string HistogramStartDescription => _description;

	public static string HistogramStopName => "Histogram stop";

	public static string HistogramStopDescription => _description;

	// autocorrelation

	public static string NHistogramsName => "Number of histograms";

	public static string NHistogramsDescription => _description;

	public static string SamplesPerOctaveName => "Samples per octave";

	public static string SamplesPerOctaveDescription =>
		"The number of phase noise samples per octave (default: 32). For optimal FFT performance, " +
		"this should be set to a power of two.";

	// It is important to query strings by name.

	public static string GetString(string propertyName)
	{
		// GetProperty with only a name searches public static and instance properties; for
		// example, "BinWidthName" resolves to the property that returns "Bin width".
		var property = typeof(ParameterGlossary).GetProperty(propertyName);

		// An unknown name such as "FooName" is reported through Checker and returns "?FooName", so
		// the caller still gets text that shows which entry is missing.
		if (property == null)
		{
			Checker.ShouldNotBeHere(propertyName);
			return "?" + propertyName;
		}

		// GetValue(null) works because every property here is static. A null or non-string value
		// takes the same fallback path as an unknown name.
		if (property.GetValue(null) is not string value)
		{
			Checker.ShouldNotBeHere(propertyName);
			return "?" + propertyName;
		}

		return value;
	}
}
