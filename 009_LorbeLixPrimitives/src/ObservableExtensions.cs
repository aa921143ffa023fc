/*
 * Adds Rx operators for six jobs: ending a stream on a matching item, disposing each previous
 * item when the next arrives, polling a producer, moving to a scheduler only after initialization,
 * delivering only the newest value, and switching to the stream selected for the newest item. ObserveUpdatesOn and InitializationToken work as a pair.
 * Notifications pass straight through while the token is open and go through the scheduler once it
 * is disposed. ObserveLatestOn keeps pending notifications under a lock and drains them with one
 * recursive scheduled loop.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace LorbeLix.Primitives;

/// <summary>
/// Set of extensions for <see cref="IObservable"/> and some derived classes.
/// </summary>
public static class ObservableExtensions {
    /// <summary>
    /// Unlike TakeWhile, the matching item is emitted before completion: for 1, 2, 3 with the
    /// predicate x == 2, the output is 1, 2 and then completion.
    /// </summary>
    public static IObservable<T> TakeUntilInclusive<T>(
        this IObservable<T> source,
        Func<T, bool> predicate
    ) => Observable.Create<T>(observer => source.Subscribe(
        x => {
            observer.OnNext(x);
            if (predicate(x)) {
                observer.OnCompleted();
            }
        },
        observer.OnError,
        observer.OnCompleted
    ));

    /// <summary>
    /// Each new item is handed to the SerialDisposable, which disposes the item before it; Using
    /// disposes the last item when the subscription ends.
    /// </summary>
    public static IObservable<T> DisposeSerial<T>(this IObservable<T> source)
        where T : IDisposable =>
        Observable.Using(
            () => new SerialDisposable(),
            (SerialDisposable disposable) => source.Do(x => disposable.Disposable = x)
        );

    /// <summary>
    /// Calls producer first after zero delay or one interval, then again one interval after each
    /// value, so the time spent in producer adds to the period. A throwing producer ends the stream
    /// with OnError, and no further call is scheduled.
    /// </summary>
    public static IObservable<T> Poll<T>(
        this Func<T> producer,
        TimeSpan interval,
        IScheduler scheduler,
        bool emitImmediately = true
    ) => Observable.Create<T>(observer => scheduler.Schedule(
        emitImmediately ? TimeSpan.Zero : interval,
        void (Action<TimeSpan> recurse) => {
            try {
                observer.OnNext(producer());
            } catch (Exception ex) {
                observer.OnError(ex);
                return;
            }

            recurse(interval);
        }
    ));

    public static IObservable<T> ObserveUpdatesOn<T>(
        this IObservable<T> source,
        IScheduler scheduler,
        InitializationToken token
    ) =>
        Observable.Create<T>(observer => {
            var disposables = new CompositeDisposable();
            // Read at subscribe time: if the token has already finished, every notification is
            // scheduled. Otherwise the token's first Dispose flips the flag through Finished.
            var initialPhase = !token.IsFinished;
            if (initialPhase) {
                token.Finished.Take(1).Subscribe(_ => initialPhase = false).DisposeWith(disposables);
            }

            source.Subscribe(
                x => {
                    if (initialPhase) {
                        observer.OnNext(x);
                        return;
                    }

                    // After initialization each notification becomes its own scheduled action
                    // instead of an inline call on the source's thread.
                    scheduler.Schedule(() => observer.OnNext(x));
                },
                ex => {
                    if (initialPhase) {
                        observer.OnError(ex);
                        return;
                    }

                    scheduler.Schedule(() => observer.OnError(ex));
                },
                () => {
                    if (initialPhase) {
                        observer.OnCompleted();
                        return;
                    }

                    scheduler.Schedule(() => observer.OnCompleted());
                }
            ).DisposeWith(disposables);
            return disposables;
        });

    /// <summary>
    /// Select followed by Switch: only the stream selected for the newest item is followed.
    /// </summary>
    public static IObservable<TResult> SwitchSelect<TSource, TResult>(
        this IObservable<TSource> source,
        Func<TSource, IObservable<TResult>> selector
    ) => source.Select(selector).Switch();

    /// <summary>
    /// Keeps only the newest OnNext: if 1, 2 and 3 arrive while a delivery is pending, the loop
    /// sees only 3. A terminal notification is stored apart and delivered once no newer value
    /// waits.
    /// </summary>
    public static IObservable<T> ObserveLatestOn<T>(this IObservable<T> source, IScheduler scheduler) =>
        Observable.Create<T>(observer => {
            var gate = new Lock();
            Notification<T>? latest = null;
            Notification<T>? end = null;
            var isDelivering = false;
            var isDisposed = false;

            var subscription = source.Materialize().Subscribe(notification => {
                using (gate.EnterScope()) {
                    if (notification.Kind == NotificationKind.OnNext) {
                        latest = notification;
                    } else {
                        end = notification;
                    }
                    // A delivery loop is already scheduled and will pick up the stored
                    // notification.
                    if (isDelivering) {
                        return;
                    }

                    isDelivering = true;
                }

                scheduler.Schedule(delegate (Action next) {
                    Notification<T>? notification;
                    using (gate.EnterScope()) {
                        notification = isDisposed ? null : (latest ?? end);
                        latest = null;
                        if (notification == null) {
                            isDelivering = false;
                            return;
                        }
                    }

                    notification.Accept(observer);
                    // The loop recurses only after OnNext to pick up values that arrived
                    // meanwhile. After OnError or OnCompleted, isDelivering stays true, so no new
                    // loop starts.
                    if (notification.Kind == NotificationKind.OnNext) {
                        next();
                    }
                });
            });

            return new CompositeDisposable(
                subscription,
                Disposable.Create(() => {
                    using (gate.EnterScope()) {
                        // Makes any scheduled loop stop instead of delivering after
                        // unsubscription.
                        isDisposed = true;
                    }
                })
            );
        });

    /// <summary>
    /// Ends the initialization phase for ObserveUpdatesOn. The first Dispose sets IsFinished and
    /// signals Finished once, and later calls do nothing.
    /// </summary>
    public sealed class InitializationToken : IDisposable {
        public bool IsFinished { get; private set; }

        internal IObservable<Unit> Finished => _finished.AsObservable();

        public void Dispose() {
            if (IsFinished) {
                return;
            }

            IsFinished = true;
            _finished.OnNext(Unit.Default);
            _finished.OnCompleted();
            _finished.Dispose();
        }

        [SuppressMessage("Maintainability", "CA1859")]
        private readonly Subject<Unit> _finished = new();
    }
}
