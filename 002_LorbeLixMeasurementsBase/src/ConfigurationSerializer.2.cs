/*
 * Turns measurement and processor configurations into indented JSON and back. The static
 * constructor loads the "Measurements" assembly and maps each configuration type's category to its
 * type. Deserialize parses into a mutable JsonObject, rejects obsolete or unknown categories, and
 * migrates old layouts in place. It then binds the migrated JSON to the mapped type.
 * Channel-valued properties go through ChannelConverter, while IChannelSource references go
 * through ChannelRefConverter, which writes only an id.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorbeLix.Measurements.Base;

public class ConfigurationSerializer(IChannelList channelList)
{
    private const string _measurementAssemblyName = "Measurements";
    
    /// <summary>
    /// Suffixes are tried in this order and the first match is stripped.
    /// </summary>
    static readonly string[] _typeSuffixes = ["Measurement", "Processor"];

    /// <summary>
    /// Measurement categories that have been removed and should throw
    /// an <see cref="ObsoleteMeasurementCategoryException"/> when encountered.
    /// </summary>
    private static readonly HashSet<string> _obsoleteMeasurementCategories =
    [
        "AntibunchingSimulated",
        "Histogram2DSimulated",
        "LaserLifetimeSimulated"
    ];

    private static readonly Dictionary<string, Type> _measurementConfigurationTypes;

    static ConfigurationSerializer()
    {
        _measurementConfigurationTypes = [];

        // A missing "Measurements" assembly makes the type initializer fail, so every use of this
        // class then throws.
        foreach (var type in Assembly.Load(_measurementAssemblyName).GetTypes())
        {
            if (MeasurementHelper.IsConfigurationType(type))
            {
                var category = GetConfigurationCategory(type);
                // Duplicate categories throw here during type initialization.
                _measurementConfigurationTypes.Add(category, type);
            }
        }
    }

    public string Serialize(ConfigurationBase configuration)
    {
        // Only int and long numeric parameters get the custom converter; other type arguments use
        // default serialization.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters =
            {
                new NumericParameterConverter<int>(),
                new NumericParameterConverter<long>(),
                new ChannelConverter(channelList),
                new ChannelRefConverter(channelList)
            }
        };

        // Passing the runtime type includes the derived class's properties rather than only
        // ConfigurationBase's.
        var json = JsonSerializer.Serialize(configuration, configuration.GetType(), options);
        return json;
    }

    public T Deserialize<T>(string jsonString, out bool hasBreakingChanges) where T : ConfigurationBase
    {
        var configuration = JsonNode.Parse(jsonString).NotNull().AsObject();

        var category = configuration[nameof(Configuration.Category)].NotNull().GetValue<string>();
        var name = configuration["Name"]?.GetValue<string>();

        // Obsolete categories are checked before the lookup so they raise their own exception
        // instead of the not-found one.
        if (_obsoleteMeasurementCategories.Contains(category))
        {
            throw new ObsoleteMeasurementCategoryException(name);
        }
        if (!_measurementConfigurationTypes.TryGetValue(category, out var type))
        {
            throw new MeasurementCategoryNotFoundException(category, name);
        }

        // Migrations rewrite the JsonObject in place before any typed binding, so the typed read
        // only sees the current layout.
        hasBreakingChanges = ApplyMigrations(configuration, category);

        // Allow references to non-existing channels if we're deserializing a processor
        var allowPlaceholderChannels = typeof(T) == typeof(ProcessorConfiguration) || typeof(T).IsSubclassOf(typeof(ProcessorConfiguration));

        try
        {
            // NumericParameterConverter is left out because its Read throws NotSupportedException.
            var configurationObject = JsonSerializer.Deserialize(configuration, type, new JsonSerializerOptions
            {
                Converters =
                {
                    new ChannelConverter(channelList),
                    new ChannelRefConverter(channelList, allowPlaceholderChannels)
                }
            });
            // If the category's type is not a T, this cast throws InvalidCastException.
            return (T)configurationObject.NotNull();
        }
        catch (ChannelNotFoundException e)
        {
            // The measurement name is attached for context, and the bare throw keeps the original
            // stack trace.
            e.MeasurementName = name;
            throw;
        }
    }

    /// <returns>The category of the given configuration type, eg: VoltageMeasurement => Voltage</returns>
    public static string GetConfigurationCategory(Type type)
    {
        Checker.MustBe(MeasurementHelper.IsConfigurationType(type));

        // The category comes from the declaring type, so the checked type must be nested, e.g. a
        // configuration inside "XProcessor" yields "X".
        var typeName = type.DeclaringType.NotNull().Name;

        // Remove suffix
        foreach (var suffix in _typeSuffixes)
        {
            if (typeName.EndsWith(suffix))
                return typeName[..^suffix.Length];
        }

        return typeName;
    }

    /// <returns><c>hasBreakingChanges</c> - whether the migration had any changes that can alter the measurement output</returns>
    private static bool ApplyMigrations(JsonObject configuration, string category)
    {
        // A missing Version is treated as 1.
        var version = configuration["Version"]?.GetValue<int>() ?? 1;
        var hasBreakingChanges = false;

        // Each call runs before the "||", so every migration executes even after an earlier one
        // reported changes. Order matters: the Coincidences step creates ChannelGroupsList, which
        // makes the Channels step skip. The HistogramLogBins step then needs the ChannelGroupsList
        // that one of them produced.
        if (version < 2)
        {
            hasBreakingChanges = MigrateCoincidencesSublistsAsDataToChannelGroupsV1ToV2(configuration, category) || hasBreakingChanges;
            hasBreakingChanges = MigrateChannelsToChannelGroupsV1ToV2(configuration) || hasBreakingChanges;
            hasBreakingChanges = MigrateHistogramLogBinsChannelOrderV1ToV2(configuration, category) || hasBreakingChanges;
        }

        // Version 2 and later return false without touching the JSON.
        return hasBreakingChanges;
    }

    /// <summary>
    /// Moves <c>SublistsAsData</c> to <c>ChannelGroupsList</c> and the <c>"Channels"</c> property to <c>"ChannelsList"</c>, in line with all other channel groups <br/>
    /// <c>SublistsAsData / ChannelsList</c><br/>
    /// => <c>ChannelGroupsList / ChannelsList</c>
    /// </summary>
    /// <returns><c>true</c> if there were changes, <c>FALSE</c> otherwise</returns>
    private static bool MigrateCoincidencesSublistsAsDataToChannelGroupsV1ToV2(JsonObject configuration, string category)
    {
        // Applies only to Coincidences configurations that still carry SublistsAsData.
        if (category != "Coincidences" || !configuration.TryGetPropertyValue("SublistsAsData", out var sublists))
            return false;

        // The top-level Channels is dropped because the sublists become the channel groups.
        configuration.Remove("Channels");
        configuration.Remove("SublistsAsData");

        // Move sublists' "Channels" => "ChannelsList" and "Channels" to "ChannelGroupsList"
        if (sublists is JsonArray sublistsArray)
        {
            foreach (var sublist in sublistsArray)
            {
                // Each entry must be an object; any other node makes this cast throw.
                var sublistObject = (JsonObject)sublist.NotNull(nameof(sublist));
                var channels = sublistObject["Channels"].NotNull();

                // A JsonNode can have only one parent, so it is removed before being re-added
                // under the new name.
                sublistObject.Remove("Channels");
                sublistObject.Add("ChannelsList", channels);

                var name = sublistObject["Name"].NotNull();

                sublistObject.Remove("Name");
                // Name becomes ExplicitName.
                sublistObject.Add("ExplicitName", name);
            }
        }
        // This is safe to re-add because Remove detached the node from the configuration.
        configuration.Add("ChannelGroupsList", sublists);

        return true;
    }

    /// <summary>
    /// Moves <c>Channels/List</c> to <c>ChannelGroupsList/[<seealso cref="ChannelGroup"/>]/ChannelsList</c> and <c>HidePeakAtT0</c> to <c>Channels/HidePeakAtT0</c>
    /// </summary>
    /// <returns><c>true</c> if there were changes, <c>FALSE</c> otherwise</returns>
    private static bool MigrateChannelsToChannelGroupsV1ToV2(JsonObject configuration)
    {
        // This skips when ChannelGroupsList already exists, such as after the Coincidences
        // migration.
        if (!configuration.TryGetPropertyValue("Channels", out var channels) || configuration.ContainsKey("ChannelGroupsList"))
            return false;

        configuration.Remove("Channels");

        // Channels must be an object holding a List; an array would make this cast throw.
        var channelsObject = (JsonObject)channels.NotNull(nameof(channels));

        var list = channelsObject["List"].NotNull();

        channelsObject.Remove("List");
        channelsObject.Add("ChannelsList", list);


        // Move HidePeakAtT0 to ChannelGroup
        if (configuration.TryGetPropertyValue("HidePeakAtT0", out var hidePeakAtT0))
        {
            configuration.Remove("HidePeakAtT0");
            // HidePeakAtT0 moves from the configuration root into the single channel group.
            channelsObject["HidePeakAtT0"] = hidePeakAtT0;
        }

        // The detached Channels object becomes the only element of a new group list.
        configuration.Add("ChannelGroupsList", new JsonArray(channels));

        return true;
    }

    /// <summary>
    /// Reverses the order of the channels in the single HistogramLogBins channel group, as the expected order has changed and it might change the output
    /// </summary>
    private static bool MigrateHistogramLogBinsChannelOrderV1ToV2(JsonObject configuration, string category)
    {
        if (category != "HistogramLogBins")
            return false;

        // Single() throws unless there is exactly one channel group.
        var channelGroup = (JsonObject)configuration["ChannelGroupsList"].NotNull().AsArray().Single().NotNull();
        // Clones are needed because the originals still belong to the old array; for example, [A,
        // B, C] becomes [C, B, A].
        var channelsArr = channelGroup["ChannelsList"].NotNull().AsArray().Select(ch => ch?.DeepClone()).Reverse().ToArray();

        channelGroup.Remove("ChannelsList");
        channelGroup.Add("ChannelsList", new JsonArray(channelsArr));

        // This reports a breaking change for every HistogramLogBins configuration, even one with a
        // single channel.
        return true;
    }


}
