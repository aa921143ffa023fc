using System.ComponentModel;
using System.Runtime.CompilerServices;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// An attribute that provides a display name for a measurement parameter. The display name is
/// looked up in <see cref="ParameterGlossary"/> by the property name followed by "Name".
/// </summary>
/// <example>
/// public sealed class ParameterGlossary {
///   public static string BinWidthName => "Bin width";  
/// }
///
/// public class MyParameterView : INotifyPropertyChanged {
///
///   [ParameterName]
///   public int BinWidth { get; set; } = 10;
/// }  
///
/// When the BinWidth property is viewed using Xceed or Infragistics property grid, its user
/// friendly display name is shown instead of property's full name.
/// </example>
public class ParameterNameAttribute : DisplayNameAttribute
{
	/// <summary>
	/// The bool parameter exists only so that [ParameterName] with no arguments binds here rather
	/// than to the string overload; the compiler fills propertyName with the decorated property's
	/// name, so BinWidth looks up "BinWidthName".
	/// </summary>
	public ParameterNameAttribute (bool @bool = false,
		[CallerMemberName] string propertyName = null)
		: base (ParameterGlossary.GetString(propertyName + "Name"))
	{
	}

	/// <summary>
	/// An attribute with a hand crafted display name
	/// </summary>
	public ParameterNameAttribute (string displayName)
		: base (displayName)
	{
	}
}

/// <summary>
/// An attribute that provides a description for a measurement parameter. The description is
/// looked up in <see cref="ParameterGlossary"/> by the property name followed by "Description".
/// </summary>
/// <example>
/// public sealed class ParameterGlossary {
///   public static string BinWidthDescription => "Width of a histogram bin";  
/// }
///
/// public class MyParameterView : INotifyPropertyChanged {
///
///   [ParameterDescription]
///   public int BinWidth { get; set; } = 10;
/// }
///
/// When the BinWidth property is viewed using Xceed or Infragistics property grid, 
/// its description is shown.
/// </example>
public class ParameterDescriptionAttribute : DescriptionAttribute
{
	/// <summary>
	/// As with the name attribute, the unused bool keeps the no-argument form on this overload;
	/// CallerMemberName supplies the property, so BinWidth looks up "BinWidthDescription".
	/// </summary>
	public ParameterDescriptionAttribute (bool @bool = false,
		[CallerMemberName] string propertyName = null)
		: base (ParameterGlossary.GetString(propertyName + "Description"))
	{
	}

	/// <summary>
	/// An attribute with a hand crafted description
	/// </summary>
	public ParameterDescriptionAttribute (string displayName)
		: base (displayName)
	{
	}
}
