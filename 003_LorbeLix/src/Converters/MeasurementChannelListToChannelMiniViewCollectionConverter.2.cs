/*
 * Turns a measurement channel list into a live read-only collection of mini views that follows
 * changes to its channels.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using LorbeLix.Measurements.Base;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;

namespace LorbeLix.Converters;

public class MeasurementChannelListToChannelMiniViewCollectionConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        ((MeasurementChannelList)value.NotNull()).Channels.Connect()
            .Transform(ch => new ChannelMiniView { ViewModel = new ChannelMiniViewModel(ch) })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out ReadOnlyObservableCollection<ChannelMiniView> data)
            .Subscribe();

        // Bind fills this collection on the main thread scheduler. Each call builds a new pipeline
        // and collection, with a new view model for every channel.
        return data;
    }
}
