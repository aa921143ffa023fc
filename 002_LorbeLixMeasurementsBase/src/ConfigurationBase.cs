/*
 * Keeps a configuration's channel groups in a reactive source list and builds three things from
 * it: a live flat list of all channels, a completeness flag, and automatic group names. The
 * constructor sets up these pipelines, so IsConfigurationComplete and the group names update
 * whenever groups or channels change. The subclass's ChannelOptions instance is handed to every
 * group, both when groups are initialized and when one is added. Loading runs deserialization,
 * then PostDeserialize, then Validate. Dispose stops the subscriptions before disposing the lists
 * and groups they watch.
 */
using System.ComponentModel;
using System.IO;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Graphs;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// Rules a configuration applies to its channel groups; every group receives the same instance from
/// ChannelOptions.
/// </summary>
public record ConfigurationChannelOptions
{
    public bool CanAddChannelGroups { get; init; }
    public bool CanAddChannels { get; init; }
    public string ChannelLabelTemplate { get; init; } = "{0}: Channel";
    public bool OnlyPhysicalChannels { get; init; }
    /// <summary>
    /// Each group must hold at least this many channels for the configuration to be complete, so
    /// with the default of 1 an empty group makes it incomplete.
    /// </summary>
    public int MinChannelCount { get; init; } = 1;
    /// <summary>
    /// Read once in the constructor to decide whether distinctness is checked at all.
    /// </summary>
    public bool RequireDistinctChannels { get; init; }
    public bool CanHidePeakAtT0 { get; init; }
}

public abstract class ConfigurationBase : NotifierPropertyChanged, IDisposable
{
    /// <summary>
    /// Null until a name is assigned, in which case Name falls back to DisplayTypeName.
    /// </summary>
    private string? _name;

    [Browsable(false)]
    public int Version { get; set; } = 2;

    [Browsable(false)]
    public abstract string Id { get; set; }

    [Browsable(false)]
    [JsonIgnore]
    public abstract string DisplayTypeName { get; }

    [Browsable(false)] public string Category => ConfigurationSerializer.GetConfigurationCategory(GetType());

    [Browsable(false)] public string Name { get => _name ?? DisplayTypeName; set => NotifyPropertyChanged(ref _name, value); }

    [Browsable(false)]
    [JsonIgnore]
    public virtual ConfigurationChannelOptions ChannelOptions { get; } = new();

    /// <summary>
    /// Owned here: Dispose disposes every group still in the list.
    /// </summary>
    private readonly SourceList<MeasurementChannelList> _channelGroups = new();
        
    [Browsable(false)]
    [JsonIgnore]
    public IObservableList<MeasurementChannelList> ChannelGroups => _channelGroups;

    [Browsable(false)]
    [JsonIgnore]
    protected abstract string ChannelGroupRole { get; }

    /// <summary>
    /// Serialized view of the groups: the getter returns a snapshot array, and init replaces the
    /// list contents.
    /// </summary>
    [Browsable(false)] 
    public IReadOnlyList<MeasurementChannelList> ChannelGroupsList
    {
        get => ChannelGroups.Items.ToArray();

        init
        {
            // Configurations with a fixed group must receive exactly one group, so zero or two
            // groups throw; SingleChannelGroup depends on this.
            if (!ChannelOptions.CanAddChannelGroups && value.Count != 1)
                throw new InvalidOperationException($"{GetType().Name} must be initialized with exactly 1 channel group.");

            // Groups created by deserialization get this configuration's options instead of
            // keeping their own.
            foreach (var group in value)
                group.ChannelOptions = ChannelOptions;

            // EditDiff makes the list match value, so the pipelines built in the constructor see
            // the groups as additions.
            _channelGroups.EditDiff(value);
        }
    }

    [Browsable(false)]
    [JsonIgnore]
    public MeasurementChannelList SingleChannelGroup => ChannelGroups.Items.Single();

    [Browsable(false)]
    [JsonIgnore]
    public IObservableList<MeasurementChannel> AllChannels { get; }

    /// <summary>
    /// Holds the constructor's subscriptions and is disposed first in Dispose.
    /// </summary>
    protected readonly System.Reactive.Disposables.CompositeDisposable Cleanup = new();

    protected ConfigurationBase()
    {
        // Flattens every group's Channels into one list that follows additions and removals at
        // both levels.
        AllChannels = _channelGroups.Connect()
            .TransformMany(group => group.Channels)
            .AsObservableList();

        // Whenever the channel set changes, the pipeline switches to the current channels' IsValid
        // streams, so removed channels stop counting.
        var allValid = AllChannels.Connect()
            .QueryWhenChanged(query => query.Select(ch => ch.IsValid))
            .SwitchSelect(observables => observables.CombineLatest())
            .Select(areValid => areValid.All(valid => valid));

        // Each group's channel count is compared with MinChannelCount; with the default 1, a group
        // that drops to 0 channels makes the whole configuration incomplete.
        var countsValid = _channelGroups.Connect()
            .QueryWhenChanged(query => query.Select(group => group.Channels.CountChanged))
            .SwitchSelect(observables => observables.CombineLatest())
            .Select(channelCounts => channelCounts.All(count => count >= ChannelOptions.MinChannelCount));

        // When distinct channels are not required, this check is the constant true.
        var allDistinct = ChannelOptions.RequireDistinctChannels
            ? _channelGroups.Connect()
                .QueryWhenChanged(query => query.Select(group => group.AreChannelsDistinct))
                .SwitchSelect(observables => observables.CombineLatest())
                .Select(areDistinct => areDistinct.All(distinct => distinct))
            : Observable.Return(true);

        // Complete only when validity, counts and distinctness all hold; each combined result goes
        // into IsConfigurationComplete.
        allValid.CombineLatest(countsValid, allDistinct, (valid, countValid, distinct) => valid && countValid && distinct)
            .Subscribe(valid => IsConfigurationComplete = valid)
            .DisposeWith(Cleanup);

        // Names are recomputed when channels are added or removed (the Do step) and when a
        // channel's Channel or ChannelEdge changes, because the implicit names come from those
        // values.
        _channelGroups.Connect()
            .TransformMany(group => group.Channels)
            .Do(_ => AssignUniqueChannelGroupNames())
            .WhenAnyPropertyChanged(nameof(MeasurementChannel.Channel), nameof(MeasurementChannel.ChannelEdge))
            .Subscribe(_ => AssignUniqueChannelGroupNames())
            .DisposeWith(Cleanup);
    }

    public virtual void Dispose()
    {
        // Subscriptions are disposed first, so the pipelines stop reacting while the lists and
        // groups underneath them are torn down.
        Cleanup.Dispose();

        AllChannels.Dispose();
            
        foreach (var group in ChannelGroups.Items)
            group.Dispose();

        ChannelGroups.Dispose();
    }

    private bool _isConfigurationComplete;

    [Browsable(false)]
    [JsonIgnore]
    public bool IsConfigurationComplete { get => _isConfigurationComplete; private set => NotifyPropertyChanged(ref _isConfigurationComplete, value); }

    public event EventHandler? AcquisitionAffected;

    protected void TriggerAcquisitionAffected() => AcquisitionAffected?.Invoke(this, EventArgs.Empty);
        
    /// <summary>
    /// Channels whose ToHead returns null are left out; the null-forgiving operator is allowed
    /// because those nulls are filtered.
    /// </summary>
    public IReadOnlyList<Head> GetTails() => AllChannels.Items.Select(measurementChannel => measurementChannel.ToHead()).Where(head => head != null).ToArray()!;

    /// <summary>
    /// Called after PostDeserialize when loading; does nothing by default.
    /// </summary>
    protected virtual void Validate() { }
    protected virtual void PostDeserialize() { }
        
    public string SerializeToJsonString(ConfigurationSerializer serializer) => serializer.Serialize(this);

    public void SerializeToFile(string fileName, ConfigurationSerializer serializer)
    {
        // Creates the target folder first so that writing to a new path works.
        var directory = Path.GetDirectoryName(fileName).NotNull();
        if (directory.Length > 0)
            Directory.CreateDirectory(directory);
        File.WriteAllText(fileName, SerializeToJsonString(serializer));
    }

    protected static T DeserializeFromJsonString<T>(string jsonString, ConfigurationSerializer serializer, out bool hasBreakingChanges) where T : ConfigurationBase
    {
        // hasBreakingChanges comes straight from the serializer.
        var configuration = serializer.Deserialize<T>(jsonString, out hasBreakingChanges);
        configuration.PostDeserialize();
        configuration.Validate();
        return configuration;
    }

    public static T DeserializeFromFile<T>(string fileName, ConfigurationSerializer serializer, out bool hasBreakingChanges) where T : ConfigurationBase
        => DeserializeFromJsonString<T>(File.ReadAllText(fileName), serializer, out hasBreakingChanges);


    public MeasurementChannelList AddChannelGroup()
    {
        if (!ChannelOptions.CanAddChannelGroups)
            throw new InvalidOperationException($"Cannot add channel group to {GetType().Name}.");

        // The group gets the shared options before Add, so the name and completeness pipelines see
        // a fully set-up group.
        var group = CreateChannelGroup();    
        group.ChannelOptions = ChannelOptions;
        _channelGroups.Add(group);

        return group;
    }
        
    /// <summary>
    /// Override to supply a subclass-specific group type.
    /// </summary>
    protected virtual MeasurementChannelList CreateChannelGroup() => new();
        
    public void RemoveChannelGroup(MeasurementChannelList group)
    {
        if (!ChannelOptions.CanAddChannelGroups)
            throw new InvalidOperationException($"Cannot remove channel group from {GetType().Name}.");

        // Remove returns false when the group is not in the list, and that result is passed to
        // Checker.ShouldBe.
        Checker.ShouldBe(_channelGroups.Remove(group));
    }

    /// <summary>
    /// Each group's candidate name comes from its channels, and AssignUniqueNames writes the result
    /// into ImplicitName.
    /// </summary>
    public void AssignUniqueChannelGroupNames() =>
        ChannelGroups.Items.AssignUniqueNames(group => GetImplicitGroupName(group.Channels.Items), (group, name) => group.ImplicitName = name);

    private string GetImplicitGroupName(IReadOnlyList<MeasurementChannel> channels)
    {
        var names = channels.Select(ch => ch.GetAbbreviatedChannelName()).Where(name => name is not null).ToList()!;
        // For example, abbreviations "A" and "B" give "A, B"; if no channel has an abbreviated
        // name, the result is "New " followed by ChannelGroupRole.
        return names.Count > 0 ? string.Join(", ", names) : "New " + ChannelGroupRole;
    }
}
