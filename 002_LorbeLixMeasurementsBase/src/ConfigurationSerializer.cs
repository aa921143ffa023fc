/*
 * Converts measurement and processor configurations to and from indented JSON. A static
 * constructor loads the "Measurements" assembly once and maps each configuration type's category
 * to that type. Deserialization reads "Category" from the parsed tree, rejects obsolete or unknown
 * categories, upgrades older layouts in place, and then deserializes into the mapped type. Both
 * directions use channel converters built from this instance's channel list. Unknown channel ids
 * may become placeholders only when the requested type is a ProcessorConfiguration.
 */
using LorbeLix.Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LorbeLix.Measurements.Base;

public class ConfigurationSerializer
{
    private IChannelList _channelList;
    private const string _measurementAssemblyName = "Measurements";
    /// <summary>
    /// Suffixes are tried in this order and only the first match is removed.
    /// </summary>
    private static string[] _typeSuffixes = { "Measurement", "Processor" };

    private static readonly HashSet<string> _obsoleteMeasurementCategories = new()
    {
        "AntibunchingSimulated",
        "Histogram2DSimulated",
        "LaserLifetimeSimulated"
    };

    /// <summary>
    /// Filled once by the static constructor. Two configuration types with the same category make
    /// Add throw, which fails type initialization and makes the whole class unusable.
    /// </summary>
    private static readonly Dictionary<string, Type> _measurementConfigurationTypes = new();

    public ConfigurationSerializer(IChannelList channelList)
    {
        _channelList = channelList;
    }

    static ConfigurationSerializer()
    {
        var assembly = Assembly.Load(_measurementAssemblyName);
        foreach (var type in assembly.GetTypes())
        {
            if (MeasurementHelper.IsConfigurationType(type))
            {
                var category = GetConfigurationCategory(type);
                _measurementConfigurationTypes.Add(category, type);
            }
        }
    }

    public string Serialize(ConfigurationBase configuration)
    {
        // Serializing by the runtime type writes the properties of derived configurations too. The
        // numeric converters only support writing, and the reference converter writes just the
        // channel Id.
        return JsonSerializer.Serialize(configuration, configuration.GetType(),
            new JsonSerializerOptions
            {
                WriteIndented = true,

                Converters =
                {
                    new NumericParameterConverter<int>(),
                    new NumericParameterConverter<long>(),
                    new NumericParameterConverter<double>(),
                    new ChannelConverter(_channelList),
                    new ChannelRefConverter(_channelList)
                }
            });
    }

    public T Deserialize<T>(string jsonString, out bool hasBreakingChanges) where T : ConfigurationBase
    {
        // A missing "Category" fails here, while "Name" may be absent and stays null. Both values
        // are read before migration so the exceptions below can report them.
        var configuration = JsonNode.Parse(jsonString).NotNull().AsObject();
        var category = configuration["Category"].NotNull().GetValue<string>();
        var name = configuration["Name"]?.GetValue<string>();

        if (_obsoleteMeasurementCategories.Contains(category))
        {
            throw new ObsoleteMeasurementCategoryException(name);
        }

        if (!_measurementConfigurationTypes.TryGetValue(category, out var type))
        {
            throw new MeasurementCategoryNotFoundException(category, name);
        }

        // Migrations rewrite the JsonObject in place before deserialization, so the target type
        // only ever sees the current layout.
        hasBreakingChanges = ApplyMigrations(configuration, category);

        var allowPlaceholderChannels = typeof(T) == typeof(ProcessorConfiguration) ||
                                       typeof(T).IsSubclassOf(typeof(ProcessorConfiguration));

        try
        {
            // The NumericParameter converters are not added here because their Read throws
            // NotSupportedException.
            return (T)JsonSerializer.Deserialize(configuration, type, new JsonSerializerOptions
                {
                    Converters =
                    {
                        new ChannelConverter(_channelList),
                        new ChannelRefConverter(_channelList, allowPlaceholderChannels)
                    }
                })
                .NotNull();
        }
        catch (ChannelNotFoundException ex)
        {
            // The configuration name is attached before rethrowing, and `throw;` keeps the
            // original stack trace.
            ex.MeasurementName = name;
            throw;
        }
    }

    public static string GetConfigurationCategory(Type type)
    {
        Checker.MustBe(MeasurementHelper.IsConfigurationType(type));
        // Configuration types must be nested, because the category comes from the declaring type.
        // For example, a configuration nested in HistogramLogBinsProcessor gives
        // "HistogramLogBins", and one nested in CoincidencesMeasurement gives "Coincidences". A
        // name without either suffix is returned unchanged.
        var categoryName = type.DeclaringType.NotNull().Name;

        foreach (var suffix in _typeSuffixes)
        {
            if (categoryName.EndsWith(suffix))
            {
                return categoryName[..^suffix.Length];
            }
        }

        return categoryName;
    }

    private static bool ApplyMigrations(JsonObject configuration, string category)
    {
        // A file with no "Version" is treated as version 1.
        var version = configuration["Version"]?.GetValue<int>() ?? 1;

        var hasBreakingChanges = false;

        // The order matters. The Coincidences step creates ChannelGroupsList, which makes the
        // Channels step skip. The HistogramLogBins step needs the ChannelGroupsList that one of
        // the earlier steps produced.
        if (version < 2)
        {
            hasBreakingChanges |= MigrateCoincidencesSublistsAsDataToChannelGroupsV1ToV2(configuration, category);
            hasBreakingChanges |= MigrateChannelsToChannelGroupsV1ToV2(configuration);
            hasBreakingChanges |= MigrateHistogramLogBinsChannelOrderV1ToV2(configuration, category);
        }

        return hasBreakingChanges;
    }

    private static bool MigrateCoincidencesSublistsAsDataToChannelGroupsV1ToV2(JsonObject configuration,
        string category)
    {
        if (category != "Coincidences" || !configuration.TryGetPropertyValue("SublistsAsData", out var sublists))
        {
            return false;
        }

        // The top-level channels are replaced by the sublists, which become the channel groups.
        configuration.Remove("Channels");

        configuration.Remove("SublistsAsData");

        // A non-array value is moved across unchanged. Inside each sublist, "Channels" becomes
        // "ChannelsList" and "Name" becomes "ExplicitName", and a missing key in any sublist
        // throws.
        if (sublists is JsonArray sublistsArray)
        {
            foreach (var sublist in sublistsArray)
            {
                var sublistObject = (JsonObject)sublist.NotNull();

                var channels = sublistObject["Channels"].NotNull();
                sublistObject.Remove("Channels");
                sublistObject.Add("ChannelsList", channels);

                var explicitName = sublistObject["Name"].NotNull();
                sublistObject.Remove("Name");
                sublistObject.Add("ExplicitName", explicitName);
            }
        }

        // The node was already detached by the Remove above. A JsonNode can have only one parent,
        // so adding it while it was still attached would throw.
        configuration.Add("ChannelGroupsList", sublists);

        return true;
    }

    private static bool MigrateChannelsToChannelGroupsV1ToV2(JsonObject configuration)
    {
        // This step is skipped when a group list already exists, as it does after the Coincidences
        // step. Otherwise the single Channels object is wrapped into a one-element
        // ChannelGroupsList.
        if (!configuration.TryGetPropertyValue("Channels", out var channels) ||
            configuration.ContainsKey("ChannelGroupsList"))
        {
            return false;
        }

        // Detaching first lets the same node become the array element below.
        configuration.Remove("Channels");

        var channelsObject = (JsonObject)channels.NotNull();
        var list = channelsObject["List"].NotNull();
        channelsObject.Remove("List");
        channelsObject.Add("ChannelsList", list);

        // HidePeakAtT0 moves from the top level into the single channel group.
        if (configuration.TryGetPropertyValue("HidePeakAtT0", out var hidePeakAtT0))
        {
            configuration.Remove("HidePeakAtT0");
            channelsObject["HidePeakAtT0"] = hidePeakAtT0;
        }

        configuration.Add("ChannelGroupsList", new JsonArray(channels));

        return true;
    }

    private static bool MigrateHistogramLogBinsChannelOrderV1ToV2(JsonObject configuration, string category)
    {
        if (category != "HistogramLogBins")
        {
            return false;
        }

        // Single() throws unless there is exactly one channel group.
        var firstChannelGroup =
            (JsonObject)((JsonArray)configuration["ChannelGroupsList"].NotNull()).Single().NotNull();
        // The order of the channels was reversed in FPGA v1. Sort them back into proper order for standard related
        // configurations and produce a warning - reversing the order loses the original order of channels. Users can
        // use the warning to recreate the configuration.
        var newChannelList = ((JsonArray)firstChannelGroup["ChannelsList"].NotNull())
            .Select(ch => ch?.DeepClone()).Reverse()
            .ToArray();
        firstChannelGroup.Remove("ChannelsList");
        firstChannelGroup.Add("ChannelsList", new JsonArray(newChannelList));

        return true;
    }
}
