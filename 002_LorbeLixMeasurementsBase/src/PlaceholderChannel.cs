/*
 * Stands in for a channel known only by its id. It has no tails, default numbers and type, and it
 * cannot be started or stopped.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using LorbeLix.Graphs;

namespace LorbeLix.Measurements.Base;

public class PlaceholderChannel(string id) : IChannelSource
{
    public string Id { get; } = id;
    public string DisplayName { get; set; }
    public ReadOnlyObservableCollection<Head> Tails { get; } = new ReadOnlyObservableCollection<Head>(new ObservableCollection<Head>());
    public ChannelType ChannelType { get; }
    public int ChannelNumber { get; }
    public int SourceChannelNumber { get; }
    public bool IsTestChannel { get; set; }
    public bool IsMultiHeaded { get; } 

    public void StartChannel(string measurementId)
    {
        // Start and stop both throw, so callers must not treat a placeholder as runnable.
        throw new NotSupportedException();
    }

    public void StopChannel(string measurementId)
    {
        throw new NotSupportedException();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Ignores format and provider and returns the default ToString result.
    /// </summary>
    public string ToString(string format, IFormatProvider formatProvider)
    {
        return ToString();
    }
}
