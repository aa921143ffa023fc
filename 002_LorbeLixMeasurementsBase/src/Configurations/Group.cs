/*
 * Holds a group name and a synchronized flag. Assigning either one goes through the base class
 * setter, which raises a property-change notification.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.Configurations;

public class Group : NotifierPropertyChanged
{
	private string _name;
	private bool _isSynchronized;

	public string Name
	{
		get => _name;
		set => NotifyPropertyChanged(ref _name, value);
	}

	public bool IsSynchronized
	{
		get => _isSynchronized;
		set => NotifyPropertyChanged(ref _isSynchronized, value);
	}

	public Group(string name)
	{
		_name = name;
	}
}
