/*
 * Exposes the name of a processor head, with change notification.
 */
using System.ComponentModel;

// ReSharper disable once CheckNamespace
public interface IProcessorHead: INotifyPropertyChanged
{
    string Name { get; }
}
