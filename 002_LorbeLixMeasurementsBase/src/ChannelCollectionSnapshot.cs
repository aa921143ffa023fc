/*
 * Read-only list of per-channel snapshots taken from enabled measurement channels, with each edge
 * turned into a falling flag. A second constructor derives a list in which falling-edge entries
 * become rising entries with a negated backend channel number. GetChannelDescription turns an
 * index into display text.
 */
using LorbeLix.Foundation;
using System.Collections;

namespace LorbeLix.Measurements.Base;

public class ChannelCollectionSnapshot : IReadOnlyList<ChannelSnapshot>
{
    private readonly List<ChannelSnapshot> _channels = [];

    public ChannelSnapshot this[int index] => _channels[index];
    public int Count => _channels.Count;

    public static ChannelCollectionSnapshot Empty { get; } = new ChannelCollectionSnapshot();

    private ChannelCollectionSnapshot()
    {
    }

    public ChannelCollectionSnapshot(IEnumerable<MeasurementChannel> channels)
    {
        // Disabled channels are dropped, so indices here need not match the source list.
        _channels = channels.Where(ch => ch.IsEnabled)
            .Select(ch => new ChannelSnapshot(ch.Channel, ChannelEdgeToBool(ch.ChannelEdge), ch.GetHeadName(), ch.BackendChannelNumber))
            .ToList();
    }

    public ChannelCollectionSnapshot(ChannelCollectionSnapshot mainSnapshot)
    {
        // Distinct and Contains use ChannelSnapshot's equality. A falling entry on backend 5
        // becomes a rising entry on -5, which is skipped if the source already holds that entry.
        foreach (var snapshot in mainSnapshot.Distinct())
        {
            if (snapshot.IsFalling)
            {
                var negatedSnapshot = new ChannelSnapshot(snapshot.Channel, false, snapshot.HeadName, -snapshot.BackendChannelNumber);
                if (!mainSnapshot.Contains(negatedSnapshot))
                {
                    _channels.Add(negatedSnapshot);
                }
            }
            else
            {
                _channels.Add(snapshot);
            }
        }
    }

    public IEnumerator<ChannelSnapshot> GetEnumerator()
    {
        foreach (var item in _channels) yield return item;
    }

    public string GetChannelDescription(int index)
    {
        if (index < 0 || index >= _channels.Count)
        {
            // An out-of-range index is reported as unexpected, then "n/a" is returned. Callers
            // that want no report use GetChannelDescriptionOrEmptyString.
            Checker.ShouldNotBeHere();
            return "n/a";
        }

        var snapshot = _channels[index];
        if (!string.IsNullOrWhiteSpace(snapshot.HeadName))
        {
            return $"{snapshot.Channel.DisplayName} ({snapshot.HeadName})";
        }
        return snapshot.Channel.ToString().NotNull();
    }

    public string GetChannelDescriptionOrEmptyString(int index) => index >= 0 && index < _channels.Count ? GetChannelDescription(index) : "";

    private static bool ChannelEdgeToBool(ChannelEdge channelEdge)
    {
        // The result is the IsFalling flag; any edge other than rising or falling throws.
        return channelEdge switch
        {
            ChannelEdge.Rising => false,
            ChannelEdge.Falling => true,
            _ => throw Checker.NewWrongPlaceException()
        };
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
