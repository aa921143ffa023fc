using System.ComponentModel;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.Json.Serialization;
using DynamicData;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Primitives;

namespace LorbeLix.Measurements.Base;

/// <summary>
/// The base class for all measurement configurations.
/// </summary>
public abstract class ConfigurationBase : NotifierPropertyChanged, IDisposable
{
    /// <summary>
    /// Occurs when any channel-related property in this configuration changes.
    /// </summary>
    public event EventHandler? AcquisitionAffected;

    /// <summary>
    /// Triggers <see cref="AcquisitionAffected" />.
    /// </summary>
    protected void TriggerAcquisitionAffected() => AcquisitionAffected?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Provides the identifier of this configuration.
    /// </summary>
    [Browsable(false)]
    public abstract string Id { get; set; }

    /// <summary>
    /// Provides the category of the measurement that the configuration is for.
    /// </summary>
    [Browsable(false)]
    public string Category => ConfigurationSerializer.GetConfigurationCategory(GetType());

    /// <summary>
    /// Provides a human-readable name of this measurement configuration.
    /// </summary>
    [Browsable(false)]
    public string Name
    {
        get => name;
        set => NotifyPropertyChanged(ref name, value);
    }

    /// <summary>
    /// Provides the configuration format version.
    /// </summary>
    [Browsable(false)]
    public int Version { get; set; } = 2;

    /// <summary>
    /// Provides the channel options for this configuration.
    /// </summary>
    [Browsable(false)]
    [JsonIgnore]
    public virtual ConfigurationChannelOptions ChannelOptions { get; } =
        new ConfigurationChannelOptions();

    /// <summary>
    /// Provides a collection of <see cref="MeasurementChannelList" />.
    /// </summary>
    [Browsable(false)]
    [JsonIgnore]
    public IObservableList<MeasurementChannelList> ChannelGroups => _channelGroups;

    /// <summary>
    /// Provides a collection of <see cref="MeasurementChannelList" />.
    /// </summary>
    [Browsable(false)]
    public IReadOnlyList<MeasurementChannelList> ChannelGroupsList
    {
        // Returns a snapshot array, so later additions or removals of groups do not show up in a
        // list already read.
        get => ChannelGroups.Items.ToArray();
        init
        {
            // Fixed-group configurations must be given exactly one group; an empty list fails here
            // too, since Single() on SingleChannelGroup would otherwise throw later.
            if (!ChannelOptions.CanAddChannelGroups && value.Count != 1)
                throw new InvalidOperationException(GetType().Name +
                                                    " must be initialized with exactly 1 channel group.");

            // Groups share this configuration's options object, so limits such as MinChannelCount
            // apply to every group alike.
            foreach (var group in value)
                group.ChannelOptions = ChannelOptions;

            // EditDiff keeps groups already present and only adds or removes the difference, so
            // setting the same list again raises no removals.
            _channelGroups.EditDiff(value);
        }
    }

    /// <summary>
    /// Provides the only channel group, if there is only one.
    /// Useful for configurations that can have multiple channel groups in general, but can use a single one.
    /// </summary>
    [Browsable(false)]
    [JsonIgnore]
    public MeasurementChannelList SingleChannelGroup => ChannelGroups.Items.Single();

    /// <summary>
    /// Provides a collection of all <see cref="MeasurementChannel" />s.
    /// </summary>
    [Browsable(false)]
    [JsonIgnore]
    public IObservableList<MeasurementChannel> AllChannels { get; }

    /// <summary>
    /// Provides a value indicating whether the configuration is complete.
    /// </summary>
    [Browsable(false)]
    [JsonIgnore]
    public bool IsConfigurationComplete
    {
        get => isConfigurationComplete;
        private set => NotifyPropertyChanged(ref isConfigurationComplete, value);
    }

    /// <summary>
    /// Creates a new <see cref="ConfigurationBase" />.
    /// </summary>
    protected ConfigurationBase()
    {
        // Flattens every group's channels into one live list that follows group and channel
        // additions and removals.
        AllChannels = _channelGroups.Connect()
                                    .TransformMany(group => group.Channels)
                                    .AsObservableList();

        // Rebuilds the CombineLatest over all IsValid streams whenever the channel set changes;
        // SwitchSelect drops the old combination. With zero channels CombineLatest of nothing may
        // never emit, so completeness then rests on the count check.
        var validChannels = AllChannels
                            .Connect()
                            .QueryWhenChanged(query => query.Select(ch => ch.IsValid))
                            .SwitchSelect(observables => observables.CombineLatest())
                            .Select(areValid => areValid.All(valid => valid));

        // Each group must hold at least MinChannelCount channels; with the default of 1, a group
        // with 0 channels makes the configuration incomplete.
        var channelCounts = _channelGroups
                            .Connect()
                            .QueryWhenChanged(query => query.Select(group => group.Channels.CountChanged))
                            .SwitchSelect(observables => observables.CombineLatest())
                            .Select(channelCounts => channelCounts.All(count => count >= ChannelOptions.MinChannelCount));

        // Completeness needs both streams to have emitted; until then IsConfigurationComplete
        // keeps its default false.
        validChannels
            .CombineLatest(channelCounts, (a, b) => a && b)
            .Subscribe(valid => { IsConfigurationComplete = valid; })
            .DisposeWith(_disposables);

        // Names are reassigned on any channel add or remove (Do) and again when a channel's
        // Channel or ChannelEdge changes, since those feed the abbreviated names.
        _channelGroups
            .Connect()
            .TransformMany(group => group.Channels)
            .Do(_ => AssignUniqueChannelGroupNames())
            .WhenAnyPropertyChanged(nameof(MeasurementChannel.Channel), nameof(MeasurementChannel.ChannelEdge))
            .Subscribe(_ => AssignUniqueChannelGroupNames())
            .DisposeWith(_disposables);
    }

    /// <summary>
    /// Disposes resources used by this instance.
    /// </summary>
    public virtual void Dispose()
    {
        // Subscriptions are disposed first so that tearing down the lists below does not fire
        // handlers that rename groups or update completeness.
        _disposables.Dispose();

        // AllChannels is derived from the groups, so it is released before the groups and the
        // source list it reads from.
        AllChannels.Dispose();

        foreach (var group in ChannelGroups.Items)
            group.Dispose();

        ChannelGroups.Dispose();
    }

    /// <summary>
    /// Gets called after deserialization to validate the configuration.
    /// </summary>
    protected virtual void Validate()
    {
    }

    /// <summary>
    /// Gets called after deserialization.
    /// Override to fix potential issues caused by breaking changes.
    /// </summary>
    protected virtual void PostDeserialize()
    {
    }

    /// <summary>
    /// Serializes this configuration into a JSON string.
    /// </summary>
    /// <param name="serializer">The serializer.</param>
    public string SerializeToJsonString(ConfigurationSerializer serializer) => serializer.Serialize(this);

    /// <summary>
    /// Serializes this configuration and writes it into a JSON file.
    /// </summary>
    /// <param name="fileName">The target file name.</param>
    /// <param name="serializer">The serializer.</param>
    public void SerializeToFile(string fileName, ConfigurationSerializer serializer)
    {
        // Creates missing parent folders; NotNull rejects a bare root path, for which
        // GetDirectoryName returns null.
        var directory = Path.GetDirectoryName(fileName).NotNull();
        if (directory.Length > 0)
            Directory.CreateDirectory(directory);
        File.WriteAllText(fileName, SerializeToJsonString(serializer));
    }

    /// <summary>
    /// Deserializes the specified JSON string as configuration.
    /// </summary>
    /// <typeparam name="T">The type of the configuration to create.</typeparam>
    /// <param name="jsonString">The JSON string to read the definition from.</param>
    /// <param name="serializer">The serializer.</param>
    /// <param name="hasBreakingChanges">Whether the serialized configuration contained breaking changes.</param>
    /// <returns>An instance of <typeparamref name="T" /> that will perform the configured measurement.</returns>
    protected static T DeserializeFromJsonString<T>(string jsonString,
                                                    ConfigurationSerializer serializer,
                                                    out bool hasBreakingChanges
    )
        where T : ConfigurationBase
    {
        // PostDeserialize runs before Validate so that repairs for breaking changes are in place
        // before the configuration is checked.
        var config = serializer.Deserialize<T>(jsonString, out hasBreakingChanges);
        config.PostDeserialize();
        config.Validate();
        return config;
    }

    /// <summary>
    /// Deserializes the specified JSON file as configuration.
    /// </summary>
    /// <typeparam name="T">The type of the configuration to create.</typeparam>
    /// <param name="fileName">The JSON file to read the definition from.</param>
    /// <param name="serializer">The serializer.</param>
    /// <param name="hasBreakingChanges">Whether the serialized configuration contained breaking changes.</param>
    /// <returns>An instance of <typeparamref name="T" /> that will perform the configured measurement.</returns>
    public static T DeserializeFromFile<T>(string fileName, ConfigurationSerializer serializer, out bool hasBreakingChanges)
        where T : ConfigurationBase => DeserializeFromJsonString<T>(File.ReadAllText(fileName), serializer, out hasBreakingChanges);

    /// <summary>
    /// Adds a new channel group to configuration.
    /// </summary>
    /// <returns>The added channel group.</returns>
    public MeasurementChannelList AddChannelGroup()
    {
        // Adding and removing share one switch: fixed configurations allow neither.
        if (!ChannelOptions.CanAddChannelGroups)
            throw new InvalidOperationException("Cannot add channel group to " + GetType().Name + ".");

        var group = CreateChannelGroup();
        // Options are assigned before the group enters the list so subscribers never see a group
        // without them.
        group.ChannelOptions = ChannelOptions;
        _channelGroups.Add(group);
        return group;
    }

    /// <summary>
    /// Creates a new channel group. Override this to create and setup a new channel group for the configuration.
    /// </summary>
    /// <returns>A new channel group.</returns>
    protected virtual MeasurementChannelList CreateChannelGroup() => new();

    /// <summary>
    /// Removes the channel group from the configuration.
    /// </summary>
    /// <param name="group">The channel group to remove.</param>
    public void RemoveChannelGroup(MeasurementChannelList group)
    {
        if (!ChannelOptions.CanAddChannelGroups)
            throw new InvalidOperationException("Cannot remove channel group from " + GetType().Name + ".");

        // ShouldBe checks the removal result, so removing a group that is not part of this
        // configuration is not passed over silently.
        _channelGroups.Remove(group).ShouldBe();
    }

    /// <summary>
    /// Assigns unique names to channel groups based on their content.
    /// </summary>
    public void AssignUniqueChannelGroupNames()
        => ChannelGroups.Items.AssignUniqueNames(group => GetImplicitGroupName(group.Channels.Items),
                                                 (group, name) => group.ImplicitName = name);

    /// <summary>
    /// Channels without an abbreviated name are skipped, e.g. names "A" and "B" plus one null give
    /// "A, B"; a group with none gives an empty string.
    /// </summary>
    private static string GetImplicitGroupName(IEnumerable<MeasurementChannel> channels) =>
        string.Join(", ", channels
                          .Select(ch => ch.GetAbbreviatedChannelName())
                          .Where(name => name != null)
                   );

    private string name = string.Empty;
    private bool isConfigurationComplete;
    private readonly SourceList<MeasurementChannelList> _channelGroups = new();
    private readonly CompositeDisposable _disposables = new();
}
