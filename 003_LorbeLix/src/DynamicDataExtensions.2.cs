/*
 * Adds Rx helpers over DynamicData change sets. One helper turns an observable collection into a
 * change stream, two others pick out newly added items, and one injects a placeholder item into a
 * keyed stream while the source holds no items. The placeholder logic keeps its own running item
 * count per subscription.
 */
using DynamicData;
using DynamicData.Binding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace LorbeLix;

public static class DynamicDataExtensions
{
    public static IObservable<IChangeSet<T>> ToObservableChangeSet<T>(this IObservableCollection<T> source) =>
        ObservableCollectionEx.ToObservableChangeSet<IObservableCollection<T>, T>(source);

    /// <summary>
    /// Flattens each list change set into single changes; Replace counts as an addition, so the new
    /// value of a replaced item is also emitted.
    /// </summary>
    public static IObservable<T> AddedItems<T>(this IObservable<IChangeSet<T>> source) =>
        from change in source.SelectMany(changeset => changeset.Flatten())
        where change.Reason is ListChangeReason.Add or ListChangeReason.Replace
        select change.Current;

    /// <summary>
    /// Keyed version: only Add is passed, so Update changes are not emitted.
    /// </summary>
    public static IObservable<T> AddedItems<T, TKey>(this IObservable<IChangeSet<T, TKey>> source) =>
        from change in source.SelectMany(changeset => changeset)
        where change.Reason == ChangeReason.Add
        select change.Current;

    /// <summary>
    /// Each subscriber gets its own count and placeholder state because they live inside the
    /// Observable.Create callback.
    /// </summary>
    public static IObservable<IChangeSet<T, TKey>> WithPlaceholder<T, TKey>(
        this IObservable<IChangeSet<T, TKey>> source,
        TKey placeholderKey,
        Func<T> placeholderFactory) =>
        Observable.Create<IChangeSet<T, TKey>>(observer =>
        {
            var count = 0;
            var hasPlaceholder = false;
            var placeholderInstance = default(T);

            // The placeholder is emitted before subscribing to the source, so subscribers see it
            // even if the source never emits.
            placeholderInstance = placeholderFactory();
            observer.OnNext(new ChangeSet<T, TKey>
                { new(ChangeReason.Add, placeholderKey, placeholderInstance) });
            hasPlaceholder = true;

            return source.Subscribe(changes =>
            {
                // Source changes are forwarded first, so the placeholder Remove arrives after the
                // real items appear.
                observer.OnNext(changes);
                var delta = 0;
                foreach (var change in changes)
                {
                    switch (change.Reason)
                    {
                        case ChangeReason.Add:
                            delta++;
                            break;
                        case ChangeReason.Remove:
                            delta--;
                            break;
                    }
                }

                var newCount = count + delta;
                // Clamps the count in case removals exceed the additions seen since subscribing.
                if (newCount < 0)
                    newCount = 0;

                // Example: the source adds 2 items, so the count goes from 0 to 2 and the
                // placeholder is removed; 2 later removals bring it back to 0 and a fresh
                // placeholder from the factory is added. Update or Refresh changes leave the count
                // unchanged.
                if (newCount == 0)
                {
                    if (!hasPlaceholder)
                    {
                        placeholderInstance = placeholderFactory();
                        observer.OnNext(new ChangeSet<T, TKey>
                            { new(ChangeReason.Add, placeholderKey, placeholderInstance) });
                        hasPlaceholder = true;
                    }
                }
                else if (hasPlaceholder)
                {
                    observer.OnNext(new ChangeSet<T, TKey>
                        { new(ChangeReason.Remove, placeholderKey, placeholderInstance) });
                    hasPlaceholder = false;
                }


                count = newCount;
            }, observer.OnError, observer.OnCompleted);
        });
}
