/*
 * Base class for the objects that report their property changes: a setter hands its backing field
 * and the new value over, and PropertyChanged is raised only when the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorbeLix.Foundation;

public abstract class NotifierPropertyChanged : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

	/// <returns>Whether the value changed.</returns>
	protected bool NotifyPropertyChanged<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return false;
		field = value;
		NotifyPropertyChanged(propertyName);
		return true;
	}

	/// <summary>
	/// Like NotifyPropertyChanged, and also reports the dependent properties named.
	/// </summary>
	protected bool NotifyPropertiesChanged<T>(ref T field, T value, params string[] propertyNames)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return false;
		field = value;
		foreach (var propertyName in propertyNames)
			NotifyPropertyChanged(propertyName);
		return true;
	}
}
