/*
 * Adds small operators over DynamicData change-set streams. One turns an observable collection
 * into a change-set stream, and two reduce list or keyed change sets to the items they add.
 * WithPlaceholder keeps a single placeholder item in a keyed stream whenever the source holds no
 * items. The placeholder operator keeps its running count and placeholder state per subscription,
 * inside Observable.Create.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;

namespace LorbeLix;

public static class DynamicDataExtensions
{
    public static IObservable<IChangeSet<T>> ToObservableChangeSet<T>(
        this IObservableCollection<T> source)
    {
        // Explicit type arguments bind the call to the interface type of the source.
        return ObservableCollectionEx.ToObservableChangeSet<IObservableCollection<T>, T>(source);
    }

    public static IObservable<T> AddedItems<T>(this IObservable<IChangeSet<T>> source)
    {
        // Flatten splits range changes into single-item changes; a Replace counts as an addition
        // and yields the new item.
        return source
               .SelectMany(changeset => changeset.Flatten())
               .Where(change => change.Reason == ListChangeReason.Add || change.Reason == ListChangeReason.Replace)
               .Select(change => change.Current);
    }

    public static IObservable<T> AddedItems<T, TKey>(this IObservable<IChangeSet<T, TKey>> source)
    {
        // Only Add passes, so updated items are not reported.
        return source
               .SelectMany(changeset => changeset)
               .Where(change => change.Reason == ChangeReason.Add)
               .Select(change => change.Current);
    }

    public static IObservable<IChangeSet<T, TKey>> WithPlaceholder<T, TKey>(
        this IObservable<IChangeSet<T, TKey>> source, TKey placeholderKey, Func<T> placeholderFactory)
    {
        // The placeholder shares one keyed stream with the source items, so placeholderKey is
        // expected to differ from every source key.
        return Observable.Create<IChangeSet<T, TKey>>(
            observer =>
            {
                int count = 0;
                bool hasPlaceholder = false;
                T placeholderInstance = default;

                placeholderInstance = placeholderFactory();
                // Emitted before subscribing to the source, so observers see the placeholder even
                // if the source never emits.
                observer.OnNext(new ChangeSet<T, TKey>
                {
                    new(ChangeReason.Add, placeholderKey, placeholderInstance)
                });
                hasPlaceholder = true;

                return source.Subscribe(
                    onNext: changes =>
                    {
                        // Source changes are forwarded first, so the placeholder is added or
                        // removed after them in a separate change set.
                        observer.OnNext(changes);

                        var delta = 0;
                        foreach (var change in changes)
                        {
                            // Only adds and removes move the count; updates and refreshes leave it
                            // unchanged. Example: at count 0 with the placeholder shown, a change
                            // set with two adds gives 2 and removes the placeholder; removing both
                            // later gives 0 and adds a new placeholder from the factory.
                            switch (change.Reason)
                            {
                                case ChangeReason.Add:
                                    delta += 1;
                                    break;

                                case ChangeReason.Remove:
                                    delta -= 1;
                                    break;
                            }
                        }

                        var newCount = count + delta;
                        if (newCount < 0)
                        {
                            newCount = 0;
                        }

                        if (newCount == 0)
                        {
                            if (!hasPlaceholder)
                            {
                                placeholderInstance = placeholderFactory();
                                observer.OnNext(new ChangeSet<T, TKey>
                                {
                                    new(ChangeReason.Add, placeholderKey, placeholderInstance)
                                });
                                hasPlaceholder = true;
                            }
                        }
                        else if (hasPlaceholder)
                        {
                            observer.OnNext(new ChangeSet<T, TKey>
                            {
                                new(ChangeReason.Remove, placeholderKey, placeholderInstance)
                            });
                            hasPlaceholder = false;
                        }

                        count = newCount;
                    },
                    onError: observer.OnError,
                    onCompleted: observer.OnCompleted);
            });
    }
}
