/*
 * Base class for channels. It holds the display name, number, type and the test and in-use flags
 * with change notification, and it tracks which measurements hold the channel. StartChannel and
 * StopChannel are paired per measurement id. Each call recomputes IsChannelInUse from that set and
 * pushes the result to the time tagger's registration for ChannelNumber. The text form is
 * delegated to the subclass's SourceViewModel.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Instruments;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public abstract partial class ChannelBase : NotifierPropertyChanged, IChannel
{
    /// <summary>
    /// Ids of the measurements that currently use the channel. Because this is a set, starting
    /// twice with one id needs only one stop to release it.
    /// </summary>
    protected HashSet<string> _usedByMeasurements = [];
    private string _displayName;
    private bool _isTestChannel;
    private bool _isChannelInUse;

    [JsonIgnore]
    public MetaTimeTagger MetaTimeTagger => InstrumentsContext.MetaTimeTagger;
    public string Id { get; set; }
    /// <summary>
    /// Channels have no tails: each instance creates one empty read-only collection.
    /// </summary>
    ReadOnlyObservableCollection<Head> IVertex.Tails { get; } = new(new());
    public abstract ChannelScopes.ChannelSourceViewModel SourceViewModel { get; }
    public string DisplayName
    {
        get => _displayName;
        set => NotifyPropertyChanged(ref _displayName, value);
    }
    public ChannelType ChannelType { get; protected init; }
    public int ChannelNumber { get; set; }
    public virtual int SourceChannelNumber => ChannelNumber;
    public string Category => ChannelConverter.GetChannelCategory(GetType());

    public bool IsTestChannel
    {
        get => _isTestChannel;
        set => NotifyPropertyChanged(ref _isTestChannel, value);
    }

    public bool IsMultiHeaded => false;

    public bool IsChannelInUse
    {
        get => _isChannelInUse;
        set => NotifyPropertyChanged(ref _isChannelInUse, value);
    }

    protected ILogger<Context> _logger;

    protected ChannelBase() => _logger = Context.Logger;

    protected ChannelBase(string displayName, int channelNumber, ChannelType channelType, string id) : this()
    {
        DisplayName = displayName;
        ChannelNumber = channelNumber;
        ChannelType = channelType;
        // A null id leaves Id as it was rather than overwriting it.
        if (id != null) Id = id;
    }

    public override string ToString() => ToString(null, null);
    public string ToString(string format, IFormatProvider formatProvider)
        => SourceViewModel.ComposeChannelName(SourceChannelNumber, DisplayName, format);

    public virtual void StartChannel(string measurementId)
    {
        _usedByMeasurements.Add(measurementId);
        IsChannelInUse = true;
        MetaTimeTagger.Device.setRegistrationPatched(ChannelNumber, IsChannelInUse);
    }

    public virtual void StopChannel(string measurementId)
    {
        _usedByMeasurements.Remove(measurementId);
        // The channel stays in use while any other measurement still holds it. With A and B
        // started, stopping A leaves a count of 1 and true; stopping B gives false.
        IsChannelInUse = _usedByMeasurements.Count > 0;
        MetaTimeTagger.Device.setRegistrationPatched(ChannelNumber, IsChannelInUse);
    }
}
