/*
 * Keeps channels in a DynamicData source list and disposes any removed or cleared channel that
 * implements IDisposable. It offers lookups by id, number and physical index. Dispose ends both
 * the list and that removal subscription.
 */
using DynamicData;
using ReactiveMarbles.ObservableEvents;
using System.Reactive.Disposables;

namespace LorbeLix.Measurements.Base;

public class ChannelList : IDisposable, IChannelList
{
    private readonly CompositeDisposable _cleanup = [];
    public SourceList<IChannel> List { get; }
    public IObservable<IChangeSet<IChannel>> Connect(Func<IChannel, bool> predicate = null)
        => List.Connect(predicate);

    public int Count => List.Count;

    public ChannelList()
    {
        List = new SourceList<IChannel>().DisposeWith(_cleanup);
        List.Connect()
            .OnItemRemoved(ch => (ch as IDisposable)?.Dispose())
            .Subscribe().DisposeWith(_cleanup);
    }

    public bool Contains(string id)
    {
        return List.Items.FirstOrDefault(ch => ch.Id == id) != null;
    }

    public IChannel Get(string id)
    {
        // Throws when no channel has the id, unlike Get(int), which returns null.
        return List.Items.First(ch => ch.Id == id);
    }

    public IChannel Get(int number)
    {
        return List.Items.FirstOrDefault(ch => ch.ChannelNumber == number);
    }

    public IChannel GetAvailablePhysicalChannelByIndex(int index)
    {
        // Only physical channels numbered above zero count, sorted ascending. With numbers 3, 1
        // and 0, index 1 gives channel 3; an index past the end throws.
        return List.Items.Where(ch => ch.ChannelType == ChannelType.Physical && ch.ChannelNumber > 0).OrderBy(ch => ch.ChannelNumber).ElementAt(index);
    }

    public IChannel GetAvailablePhysicalChannelById(string id)
    {
        return List.Items.FirstOrDefault(ch => ch.ChannelType == ChannelType.Physical && ch.ChannelNumber > 0 && ch.Id == id);
    }

    public (IChannel, int) NamedChannelsInformation(ChannelType type)
    {
        var channels = List.Items.Where(ch => ch.ChannelType == type && !string.IsNullOrWhiteSpace(ch.DisplayName));
        // With no named channel of the given type, the result is (null, 0).
        return (channels.MaxBy(ch => ch.ChannelNumber), channels.Count());
    }

    public void Add(IChannel item)
    {
        // Ids stay unique: an item whose Id is already present is ignored without error.
        if (!List.Items.Any(x => x.Id == item.Id)) List.Add(item);
    }
    public void Clear()
    {
        List.Clear();
    }
    public bool Remove(IChannel item)
    {
        return List.Remove(item);
    }

    public void Dispose()
    {
        _cleanup.Dispose();
    }
}
