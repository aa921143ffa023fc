/*
 * Builds an immutable map from serial number to source view model for one time-tagging device.
 * Create expands the device into its sources, a single one for a local or virtual device and one
 * per server for a networked device. Each source gets letter initials from its position, and the
 * indexer finds a source again by its serial.
 */
using System;
using SourceViewModel = LorbeLix.Measurements.Base.ChannelScopes.PhysicalChannelSourceViewModel;
using System.Collections.Generic;
using System.Linq;
using LorbeLix.Measurements.Base.ChannelScopes;
using ElriVik.TimeTagger;

// ReSharper disable StringLiteralTypo

namespace LorbeLix.Measurements.Base.Channels;

/// <summary>
/// Holds a collection of uniquely configured sources of the same physical TimeTagger.
/// </summary>
/// <remarks>
/// Several unique "sources" can be defined per TimeTagger. For example: 
/// - TT1 Global 200ps (all TT channel, 200ps)
/// - TT1 High-freq 2ps (Ch1+Ch2, 2ps)
/// - TT1 Slow 10us (other chs, 10us)
/// </remarks>
public class SourcesPool
{
    /// <summary>
    /// Serial number to <see cref="SourceViewModel"/> mapping.
    /// </summary>
    /// <remarks>
    /// Note that a TimeTagger 1 itself can be seen as a "virtual" source.
    /// However, in such case its serial number must not be null.
    /// </remarks>
    public IReadOnlyDictionary<string, SourceViewModel> Sources { get; }

    private SourcesPool(IReadOnlyDictionary<string, SourceViewModel> sources)
    {
        Sources = sources;
    }

    /// <summary>
    /// Returns a source view model for a given <see cref="TimeTaggerSource"/>.
    /// </summary>
    public SourceViewModel this[TimeTaggerSource source] => Sources[GetSerial(source)];

    /// <summary>
    /// Returns a new instance of the <see cref="SourcesPool"/>.
    /// </summary>
    public static SourcesPool Create(TimeTaggerBase timeTagger)
    {
        IReadOnlyList<TimeTaggerSource> sources = timeTagger switch
        {
            ElriVik.TimeTagger.TimeTagger or TimeTaggerVirtual => [timeTagger],
            TimeTaggerNetwork ttn => ttn.getServers(),
            _ => throw new NotSupportedException(
                $"Unsupported device type: {timeTagger.GetType()}")
        };

        // Tells each view model whether it shares the pool with other sources.
        var manySources = sources.Count > 1;
        return new SourcesPool(sources
            .Select((source, index) =>
            {
                // Serials are compared ignoring case, so two sources whose serials differ only in
                // case make ToDictionary throw.
                var serialNumber = GetSerial(source);
                var initials = GetInitials(index);
                // Any source type not listed here throws, so a device with an unsupported server
                // type fails as a whole.
                var result = source switch
                {
                    ElriVik.TimeTagger.TimeTagger ttx => new SourceViewModel(initials, ttx.getModel(), serialNumber, null, manySources),
                    TimeTaggerServer ttn => new SourceViewModel(initials, ttn.getModel(), serialNumber, ttn.getAddress(), manySources),
                    TimeTaggerVirtual => new SourceViewModel(initials, "Virtual", serialNumber, null, manySources),
                    _ => throw new NotSupportedException(
                        $"Unsupported source type: {source.GetType()}")
                };

                return result;
            })
            .ToDictionary(x => x.Serial, StringComparer.InvariantCultureIgnoreCase)
            .AsReadOnly()
        );
    }

    /// <summary>
    /// Returns a serial number for the given TimeTagger source.
    /// </summary>
    private static string GetSerial(TimeTaggerSource source)
    {
        // All virtual sources share one fixed serial, so at most one can be in a pool.
        return source switch
        {
            TimeTaggerHardware hw => hw.getSerial(),
            // keep it at the bottom of the list
            TimeTaggerVirtual => $"Virtual",
            _ => throw new ArgumentException($"We don't know how to get a serial number of {source}.", nameof(source))
        };
    }

    // bottom line (for inspiration): 26th letter is Z, 27th is AA, 28th is AB...
    private static string GetInitials(int index)
    {
        var result = "";
        // For example, index 27: 27 % 26 = 1 gives B; 27 / 26 − 1 = 0 gives A; then −1 ends the
        // loop, yielding AB.
        for (var remainingIndex = index; remainingIndex >= 0; remainingIndex = remainingIndex / 26 - 1)
        {
            var initial = (char)(65 + remainingIndex % 26);
            result = initial + result; // we feed it from right to left
        }

        return result;
    }
}
