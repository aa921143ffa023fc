/*
 * Describes a physical instrument as a channel source, identified by initials, model, serial and
 * address. Its name falls back from an explicit name to the serial. When it is one of several
 * sources, its initials are prefixed to channel names and shown in the description. Sorting places
 * physical sources after other channel sources and orders physical ones by ordinal comparison of
 * initials.
 */
using System.Diagnostics;

namespace LorbeLix.Measurements.Base.ChannelScopes;

[DebuggerDisplay("[ {Description} ]")]
public class PhysicalChannelSourceViewModel : ChannelSourceViewModel
{
	private string _explicitName;

	public PhysicalChannelSourceViewModel(string initials, string model, string serial, string address, bool isOneOfMany)
	{
		Initials = initials;
		Model = model;
		Serial = serial;
		Address = address;
		IsOneOfMany = isOneOfMany;

		_explicitName = string.Empty;
	}

	public string Initials { get; }
	public string Model { get; }
	public string Serial { get; }
	public string Address { get; }
	public bool IsOneOfMany { get; }

	public string Name => string.IsNullOrWhiteSpace(ExplicitName) ? Serial : ExplicitName;

	public override string Description => !IsOneOfMany ? "Physical channel" : $"Physical channel {Initials} ({Name})";

	public string ExplicitName
	{
		get => _explicitName;
		set
		{
			// Name and Description are derived from this value, so their change notifications are
			// raised too.
			NotifyPropertyChanged(ref _explicitName, value);
			NotifyPropertyChanged(nameof(Name));
			NotifyPropertyChanged(nameof(Description));
		}
	}

	protected override string ComposeChannelName(string sourceChannelName, string displayName, string? format)
	{
		if (IsOneOfMany)
		{
			// For example, initials "A" and channel 3 compose "A3" before any display name is
			// appended.
			sourceChannelName = Initials + sourceChannelName;
		}
		return base.ComposeChannelName(sourceChannelName, displayName, format);
	}

	public override int CompareTo(object obj)
	{
		return obj switch
		{
			PhysicalChannelSourceViewModel physicalChannel => string.Compare(Initials, physicalChannel.Initials,
				StringComparison.Ordinal),
			ChannelSourceViewModel _ => 1,
			_ => throw new ArgumentException("Object is not a ChannelSourceViewModel")
		};
	}
}
