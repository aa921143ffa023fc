/*
 * Turns a channel group into a bound collection of mini channel views, one per channel, kept in
 * sync with the group's Channels list. Changes reach the collection on the main thread.
 */
using System;
using System.Reactive.Linq;
using DynamicData;
using ReactiveUI;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Converters;

public class MeasurementChannelListToChannelMiniViewCollectionConverter : OneWayValueConverterBase
{
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        ((MeasurementChannelList)value.NotNull()).Channels.Connect().Transform(
                ch => new ChannelMiniView { ViewModel = new ChannelMiniViewModel(ch) })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Bind(out var collection).Subscribe();
        return collection;
    }
}
