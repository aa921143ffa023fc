using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// A sublist of a channel multilist.
/// </summary>
public class MeasurementChannelSublist : MeasurementChannelList, IProcessorHead, INotifyPropertyChanged, INotifyDataErrorInfo
{
	/// <summary>
	/// Names start empty rather than null so Name never returns null before the first assignment.
	/// </summary>
	private string _implicitName = "";
	private string _explicitName = "";

	/// <summary>
	/// Normally the name of the sublist is computed automatically as a list of individual channels
	/// separated by ',' (abbreviated channel names such as +1, -1, while the polarity is not
	/// displayd for timestamps edges). The channels in the sublist, and thus the automatically
	/// assigned names, are modified on measurement configuration changes.
	/// </summary>
	public string Name
	{
		get
		{
			// A custom name, when not empty, wins over the generated one; setting it back to empty
			// restores the generated name.
			if (!string.IsNullOrEmpty(_explicitName))
			{
				return _explicitName;
			}

			return _implicitName;
		}
	}

	/// <summary>
	/// The (automatically generated) unique group name, based on the channel specification.
	/// </summary>
	public string ImplicitName
	{
		get
		{
			return _implicitName;
		}
		set
		{
			// Name is derived, so it is notified together with the field that changed.
			NotifyPropertiesChanged(ref _implicitName, value,
				nameof(Name), 
				nameof(ImplicitName));
		}
	}

	/// <summary>
	/// Normally the name of the sublist is computed automatically based on the list of
	/// channels in the list. In this case, <see cref="ExplicitName"/> is empty and the
	/// effective name <see cref="Name"/> is derived from the channel list. However, it is
	/// possible to assign a custom name, as well. In this case, the custom name
	/// is used.
	/// </summary>
	public string ExplicitName
	{
		get
		{
			return _explicitName;
		}
		set
		{
			NotifyPropertiesChanged(ref _explicitName, value, 
				nameof(Name),
				nameof(ExplicitName));
		}
	}

	public long Stamp { get; set; } = Stamper.GetStamp();

	/// <summary>
	/// Internal so sublists are created only through the multilist's AddSublist, which wires their
	/// events.
	/// </summary>
	internal MeasurementChannelSublist()
	{
		// Validation depends on the channel count, so each count change re-raises errors for
		// ExplicitName, where an empty group is reported.
		this.Connect()
		  .CountChanged()
		  .Subscribe(_ => ErrorsChanged?.Invoke(this,
			 new DataErrorsChangedEventArgs(nameof(ExplicitName))));
	}

	public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

	/// <summary>
	/// An empty sublist is the only error state.
	/// </summary>
	public bool HasErrors => List.Count == 0;

	public IEnumerable GetErrors(string propertyName)
	{
		if (propertyName == nameof(ExplicitName) && List.Count == 0)
		{
			yield return "At least one group is required";
		}
	}
}
