/*
 * Builds a read-only map from serial to PhysicalChannelSourceViewModel for the sources behind a
 * time tagger. Create first expands the device into its sources: a local or virtual tagger is its
 * own only source, while a network tagger contributes each of its servers. Each source then gets
 * letter initials from its position in that list. The indexer later finds a source by the same
 * serial, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorbeLix.Measurements.Base.ChannelScopes;
using ElriVik.TimeTagger;

namespace LorbeLix.Measurements.Base.Channels;

public class SourcesPool
{
    private SourcesPool(IReadOnlyDictionary<string, PhysicalChannelSourceViewModel> sources)
    {
        Sources = sources;
    }

    public IReadOnlyDictionary<string, PhysicalChannelSourceViewModel> Sources { get; }

    /// <summary>
    /// Throws if the source's serial was not among those present when the pool was created.
    /// </summary>
    public PhysicalChannelSourceViewModel this[TimeTaggerSource source] => Sources[GetSerial(source)];

    public static SourcesPool Create(TimeTaggerBase timeTagger)
    {
        IReadOnlyList<TimeTaggerSource> sources = timeTagger switch
        {
            TimeTagger.TimeTagger or TimeTaggerVirtual => [timeTagger],
            TimeTaggerNetwork network => network.getServers(),
            _ => throw new NotSupportedException($"Unsupported device type: {timeTagger.GetType()}"),
        };

        // Passed as the last argument to every view model, so each is built knowing whether the
        // device yielded more than one source.
        var manySources = sources.Count > 1;
        // Keys are serials compared case-insensitively, so two sources whose serials differ only
        // in case, or not at all, make ToDictionary throw.
        return new SourcesPool(
            sources
                .Select(
                    (source, index) =>
                    {
                        var serial = GetSerial(source);
                        var initials = GetInitials(index);
                        return source switch
                        {
                            TimeTagger.TimeTagger hardware => new PhysicalChannelSourceViewModel(
                                initials,
                                hardware.getModel(),
                                serial,
                                null,
                                manySources
                            ),
                            TimeTaggerServer server => new PhysicalChannelSourceViewModel(
                                initials,
                                server.getModel(),
                                serial,
                                server.getAddress(),
                                manySources
                            ),
                            TimeTaggerVirtual => new PhysicalChannelSourceViewModel(
                                initials,
                                "Virtual",
                                serial,
                                null,
                                manySources
                            ),
                            _ => throw new NotSupportedException($"Unsupported source type: {source.GetType()}"),
                        };
                    }
                )
                .ToDictionary(x => x.Serial, StringComparer.InvariantCultureIgnoreCase)
                .AsReadOnly()
        );
    }

    /// <summary>
    /// Hardware sources report their own serial, a virtual source always maps to the fixed key
    /// "Virtual", and any other type is rejected.
    /// </summary>
    private static string GetSerial(TimeTaggerSource source) =>
        source switch
        {
            TimeTaggerHardware hardware => hardware.getSerial(),
            TimeTaggerVirtual => "Virtual",
            _ => throw new ArgumentException($"We don't know how to get a serial number of {source}.", nameof(source)),
        };

    /// <summary>
    /// Turns a zero-based index into spreadsheet-column letters: 0 gives A, 25 gives Z, 26 gives
    /// AA.
    /// </summary>
    private static string GetInitials(int index)
    {
        var initials = "";
        // Subtracting 1 after each division leaves no zero digit; e.g. 27 gives 'B', then 27/26-1
        // = 0 gives 'A' for "AB", then -1 ends the loop.
        for (var value = index; value >= 0; value = value / 26 - 1)
        {
            var ch = (char)('A' + (value % 26));
            // Inserting at the beginning to reverse the order, as we are
            // processing the digits from least significant to most significant.
            initials = ch + initials;
        }
        return initials;
    }
}
