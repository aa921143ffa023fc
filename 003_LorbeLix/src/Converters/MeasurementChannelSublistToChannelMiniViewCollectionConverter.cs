/*
 * Turns a MeasurementChannelSublist into a read-only collection of ChannelMiniView controls that
 * follows the sublist's changes. Each channel gets a new view and view model, and updates are
 * moved to the UI thread before reaching the collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Operators;
using ReactiveUI;
using LorbeLix.ChannelViews;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Converters;

public class
    MeasurementChannelSublistToChannelMiniViewCollectionConverter : OneWayValueConverterBase
{
    public override object Convert(
        object value,
        Type targetType,
        object parameter,
        System.Globalization.CultureInfo culture)
    {
        value.NotNull();

        var sublist = (MeasurementChannelSublist)value;

        var collection = sublist
            .Connect()
            .Transform(ch => new ChannelMiniView { ViewModel = new ChannelMiniViewModel(ch) })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Bind(out ReadOnlyObservableCollection<ChannelMiniView> roMiniViews)
            .Subscribe();

        return roMiniViews;
    }
}
