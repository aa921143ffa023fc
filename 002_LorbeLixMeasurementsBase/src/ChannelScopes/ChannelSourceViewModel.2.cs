using System.Diagnostics;
using System.Text;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.ChannelScopes;

/// <summary>
/// The debugger shows the source by its Description, for example "[ Physical channel ]".
/// </summary>
[DebuggerDisplay("[ {Description} ]")]
public abstract class ChannelSourceViewModel : NotifierPropertyChanged, IComparable
{
	public abstract string Description { get; }

	/// <summary>
	/// Sorting rule shared by subclasses: virtual sources order before physical ones.
	/// </summary>
	public abstract int CompareTo(object obj);

	/// <summary>
	/// Composes a channel name with additional display information based on the provided format.
	/// </summary>
	/// <param name="displayName">Optional user-specified name to append.</param>
	/// <param name="format">"F" (default) for a full name, "S" for a short one.</param>
	/// <returns>The composed channel name as a string.</returns>
	public virtual string ComposeChannelName(int sourceChannelNumber, string displayName, string? format = null)
	{
		// Forwards to the string overload so that subclasses need to override only that one.
		return ComposeChannelName(sourceChannelNumber.ToString(), displayName, format);
	}

	protected virtual string ComposeChannelName(string sourceChannelName, string displayName, string? format)
	{
		// Format is case-insensitive, so "s" and "f" also work. Any other value throws
		// ArgumentException.
		bool isShort = format?.ToUpper() switch
		{
			"S" => false,
			"F" or null => true,
			_ => throw new ArgumentException("Unknown format: " + format)
		};
		var sb = new StringBuilder();
		sb.Append(sourceChannelName);

		// With "F" or null, channel 3 named "Laser" gives "3 <Laser>". With "S", or a blank
		// display name, it gives "3".
		if (isShort && !string.IsNullOrWhiteSpace(displayName))
		{
			sb.Append($" <{displayName}>");
		}
		return sb.ToString();
	}
}
