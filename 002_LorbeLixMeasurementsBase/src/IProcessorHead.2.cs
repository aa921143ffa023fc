/*
 * Exposes a processor head's stamp and name, with property change notification.
 */
using System.ComponentModel;

public interface IProcessorHead : INotifyPropertyChanged
{
	long Stamp { get; }
	string Name { get; }
}
