/*
 * Turns each event raised by one MeasurementView into an Rx IObservable, so callers can filter,
 * combine and dispose view events with Rx operators instead of attaching handlers by hand. Every
 * property follows the same pattern: on Subscribe, Observable.Create builds a fresh handler that
 * forwards only the event args to the observer, attaches it to the matching event, and returns a
 * disposable that detaches that same handler. Nothing is attached until someone subscribes, and
 * nothing is shared: each subscription owns its own handler. The streams never call OnCompleted or
 * OnError, so disposing the subscription is the only way a handler is removed.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace LorbeLix.MeasurementViews
{
    /// <summary>
    /// Wraps a single view instance; the getters build the observable shapes but add no handlers.
    /// Adding a new wrapped event means copying the four-line pattern and using the delegate type
    /// the event is declared with, or the += will not compile.
    /// </summary>
    class RxMeasurementViewEvents
    {
        /// <summary>
        /// The one view whose events are wrapped. It is never reassigned, so every observable from
        /// one wrapper attaches to the same element. A live subscription leaves a handler, and
        /// through it the observer chain, referenced from this view until it is disposed.
        /// </summary>
        readonly MeasurementView _data;

        /// <summary>
        /// Stores the view without checking it. A null view is accepted here, and the
        /// NullReferenceException only appears when a property's observable is first subscribed and
        /// tries to attach its handler.
        /// </summary>
        public RxMeasurementViewEvents(MeasurementView data)
        {
            _data = data;
        }

        /// <summary>
        /// DragEnter is the first of the wrapped events, and its body is the pattern every later
        /// property repeats. The getter returns a new observable on each read, but that costs
        /// nothing until Subscribe. Example: subscribing twice attaches two handlers and each
        /// drag-enter reaches both observers; disposing one leaves exactly one handler in place.
        /// </summary>
        public IObservable<DragEventArgs> DragEnter => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            // The handler is kept in a local so the exact same delegate instance can be removed
            // later; removing a fresh lambda would match nothing and leave this one attached. The
            // sender is dropped, so observers get only the DragEventArgs and not which element
            // raised it.
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            // Attaching happens inside the subscribe function, so events raised before Subscribe
            // are never seen; there is no buffering or replay. OnNext runs synchronously inside
            // the event raise, so an observer can set e.Effects or e.Handled and the drag logic
            // sees the change.
            _data.DragEnter += handler;
            // Disposing the subscription runs this detach; Rx Disposable.Create runs its action
            // only once, so repeated Dispose calls do not try to remove the handler again.
            return Disposable.Create(() => _data.DragEnter -= handler);
        });

        /// <summary>
        /// Emits when a drag leaves the view; pair it with DragEnter to track whether a drag is
        /// currently over the view, since the two events arrive on separate streams.
        /// </summary>
        public IObservable<DragEventArgs> DragLeave => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.DragLeave += handler;
            return Disposable.Create(() => _data.DragLeave -= handler);
        });

        /// <summary>
        /// Emits repeatedly while a drag moves over the view, so observers that do heavy work here
        /// run many times per drag; e.Effects set by an observer is what the drag operation reports
        /// back to the source.
        /// </summary>
        public IObservable<DragEventArgs> DragOver => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.DragOver += handler;
            return Disposable.Create(() => _data.DragOver -= handler);
        });

        /// <summary>
        /// Emits when data is dropped on the view; e.Data holds the dropped payload, and reading it
        /// must happen inside OnNext, because the args belong to this one raise.
        /// </summary>
        public IObservable<DragEventArgs> Drop => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.Drop += handler;
            return Disposable.Create(() => _data.Drop -= handler);
        });

        /// <summary>
        /// FocusableChanged, like the other DependencyPropertyChanged streams here, wraps a plain
        /// CLR event with no routing or Handled flag; OldValue and NewValue arrive boxed as object,
        /// so observers cast them to bool.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> FocusableChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.FocusableChanged += handler;
            return Disposable.Create(() => _data.FocusableChanged -= handler);
        });

        /// <summary>
        /// GiveFeedback is raised on the drag source, not the target, so this stream only emits
        /// while the view itself is the source of a drag; setting e.UseDefaultCursors to false lets
        /// a subscriber supply its own cursor.
        /// </summary>
        public IObservable<GiveFeedbackEventArgs> GiveFeedback => Observable.Create((IObserver<GiveFeedbackEventArgs> obs) =>
        {
            GiveFeedbackEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.GiveFeedback += handler;
            return Disposable.Create(() => _data.GiveFeedback -= handler);
        });

        /// <summary>
        /// GotFocus reports logical focus as a bubbling routed event, so it also emits when a child
        /// of the view gains focus; e.OriginalSource tells which element it was.
        /// </summary>
        public IObservable<RoutedEventArgs> GotFocus => Observable.Create((IObserver<RoutedEventArgs> obs) =>
        {
            RoutedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.GotFocus += handler;
            return Disposable.Create(() => _data.GotFocus -= handler);
        });

        /// <summary>
        /// Keyboard focus differs from logical focus; the args carry OldFocus and NewFocus, either
        /// of which can be null when focus comes from or goes to nothing.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> GotKeyboardFocus => Observable.Create((IObserver<KeyboardFocusChangedEventArgs> obs) =>
        {
            KeyboardFocusChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.GotKeyboardFocus += handler;
            return Disposable.Create(() => _data.GotKeyboardFocus -= handler);
        });

        /// <summary>
        /// Emits when the view takes mouse capture; paired with LostMouseCapture it shows the span
        /// during which mouse input is routed to this view regardless of pointer position.
        /// </summary>
        public IObservable<MouseEventArgs> GotMouseCapture => Observable.Create((IObserver<MouseEventArgs> obs) =>
        {
            MouseEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.GotMouseCapture += handler;
            return Disposable.Create(() => _data.GotMouseCapture -= handler);
        });

        /// <summary>
        /// Stylus counterpart of GotMouseCapture; the args carry the StylusDevice that now reports
        /// to the view.
        /// </summary>
        public IObservable<StylusEventArgs> GotStylusCapture => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.GotStylusCapture += handler;
            return Disposable.Create(() => _data.GotStylusCapture -= handler);
        });

        /// <summary>
        /// Touch events use the generic EventHandler&lt;TouchEventArgs&gt; delegate rather than a
        /// dedicated delegate type, so the local handler is typed that way to match the event's
        /// declaration.
        /// </summary>
        public IObservable<TouchEventArgs> GotTouchCapture => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.GotTouchCapture += handler;
            return Disposable.Create(() => _data.GotTouchCapture -= handler);
        });

        /// <summary>
        /// IsEnabledChanged fires whenever the effective IsEnabled value changes, including when it
        /// flips because a parent is disabled, not only when this view's own property is set.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsEnabledChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsEnabledChanged += handler;
            return Disposable.Create(() => _data.IsEnabledChanged -= handler);
        });

        /// <summary>
        /// Emits when IsHitTestVisible toggles; while it is false the view receives no mouse hit
        /// testing, so mouse-based streams here go quiet.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsHitTestVisibleChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsHitTestVisibleChanged += handler;
            return Disposable.Create(() => _data.IsHitTestVisibleChanged -= handler);
        });

        /// <summary>
        /// Tracks only whether the view itself holds keyboard focus; for focus anywhere inside the
        /// view use IsKeyboardFocusWithinChanged below.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsKeyboardFocusedChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsKeyboardFocusedChanged += handler;
            return Disposable.Create(() => _data.IsKeyboardFocusedChanged -= handler);
        });

        /// <summary>
        /// Emits when keyboard focus enters or leaves the view's subtree as a whole; moves between
        /// two children of the view produce no value because the flag stays true.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsKeyboardFocusWithinChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsKeyboardFocusWithinChanged += handler;
            return Disposable.Create(() => _data.IsKeyboardFocusWithinChanged -= handler);
        });

        /// <summary>
        /// Boolean-change form of the capture events: NewValue is true when the view itself gains
        /// mouse capture and false when it loses it.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsMouseCapturedChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsMouseCapturedChanged += handler;
            return Disposable.Create(() => _data.IsMouseCapturedChanged -= handler);
        });

        /// <summary>
        /// True while the view or any element inside it holds mouse capture; moves of capture
        /// between its own children produce no value.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsMouseCaptureWithinChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsMouseCaptureWithinChanged += handler;
            return Disposable.Create(() => _data.IsMouseCaptureWithinChanged -= handler);
        });

        /// <summary>
        /// Emits when the mouse becomes or stops being directly over the view itself, as opposed to
        /// over one of its children.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsMouseDirectlyOverChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsMouseDirectlyOverChanged += handler;
            return Disposable.Create(() => _data.IsMouseDirectlyOverChanged -= handler);
        });

        /// <summary>
        /// Stylus analogue of IsMouseCapturedChanged, reporting the boxed bool for the view's own
        /// stylus capture.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsStylusCapturedChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsStylusCapturedChanged += handler;
            return Disposable.Create(() => _data.IsStylusCapturedChanged -= handler);
        });

        /// <summary>
        /// True while stylus capture is held by the view or an element inside it; capture moving
        /// between its children produces no value.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsStylusCaptureWithinChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsStylusCaptureWithinChanged += handler;
            return Disposable.Create(() => _data.IsStylusCaptureWithinChanged -= handler);
        });

        /// <summary>
        /// Emits when the stylus begins or stops being directly over the view itself rather than
        /// over a child.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsStylusDirectlyOverChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsStylusDirectlyOverChanged += handler;
            return Disposable.Create(() => _data.IsStylusDirectlyOverChanged -= handler);
        });

        /// <summary>
        /// IsVisible depends on the view's own Visibility and on whether it sits in a shown visual
        /// tree, so this also emits when an ancestor is hidden or the view is attached or detached.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsVisibleChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.IsVisibleChanged += handler;
            return Disposable.Create(() => _data.IsVisibleChanged -= handler);
        });

        /// <summary>
        /// Emits after PreviewKeyDown has tunnelled without being handled; e.Key is Key.System when
        /// Alt is involved, in which case e.SystemKey holds the real key.
        /// </summary>
        public IObservable<KeyEventArgs> KeyDown => Observable.Create((IObserver<KeyEventArgs> obs) =>
        {
            KeyEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.KeyDown += handler;
            return Disposable.Create(() => _data.KeyDown -= handler);
        });

        /// <summary>
        /// Key release; if the key went down while focus was elsewhere, observers can see a KeyUp
        /// with no matching KeyDown on this stream.
        /// </summary>
        public IObservable<KeyEventArgs> KeyUp => Observable.Create((IObserver<KeyEventArgs> obs) =>
        {
            KeyEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.KeyUp += handler;
            return Disposable.Create(() => _data.KeyUp -= handler);
        });

        /// <summary>
        /// LayoutUpdated uses the non-generic EventHandler, so the stream type is plain EventArgs
        /// with no data; it fires after layout passes anywhere in the tree, so it can be frequent
        /// and says nothing about this view specifically.
        /// </summary>
        public IObservable<EventArgs> LayoutUpdated => Observable.Create((IObserver<EventArgs> obs) =>
        {
            EventHandler handler = (sender, e) => obs.OnNext(e);
            _data.LayoutUpdated += handler;
            return Disposable.Create(() => _data.LayoutUpdated -= handler);
        });

        /// <summary>
        /// Logical-focus loss, bubbling from children like GotFocus; check e.OriginalSource to tell
        /// the view's own loss from a child's.
        /// </summary>
        public IObservable<RoutedEventArgs> LostFocus => Observable.Create((IObserver<RoutedEventArgs> obs) =>
        {
            RoutedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.LostFocus += handler;
            return Disposable.Create(() => _data.LostFocus -= handler);
        });

        /// <summary>
        /// Keyboard focus leaving; e.NewFocus names where focus went and can be null.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> LostKeyboardFocus => Observable.Create((IObserver<KeyboardFocusChangedEventArgs> obs) =>
        {
            KeyboardFocusChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.LostKeyboardFocus += handler;
            return Disposable.Create(() => _data.LostKeyboardFocus -= handler);
        });

        /// <summary>
        /// Emits when the view loses mouse capture, including loss forced by the system, so
        /// drag-style gestures built on capture should end here.
        /// </summary>
        public IObservable<MouseEventArgs> LostMouseCapture => Observable.Create((IObserver<MouseEventArgs> obs) =>
        {
            MouseEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.LostMouseCapture += handler;
            return Disposable.Create(() => _data.LostMouseCapture -= handler);
        });

        /// <summary>
        /// Stylus capture lost by the view; pairs with GotStylusCapture.
        /// </summary>
        public IObservable<StylusEventArgs> LostStylusCapture => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.LostStylusCapture += handler;
            return Disposable.Create(() => _data.LostStylusCapture -= handler);
        });

        /// <summary>
        /// Touch capture lost by the view; e.TouchDevice identifies which touch contact released
        /// it.
        /// </summary>
        public IObservable<TouchEventArgs> LostTouchCapture => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.LostTouchCapture += handler;
            return Disposable.Create(() => _data.LostTouchCapture -= handler);
        });

        /// <summary>
        /// Raised when a manipulation pushes the view past a boundary; e.BoundaryFeedback holds the
        /// overshoot, which observers can use to shift the view back.
        /// </summary>
        public IObservable<ManipulationBoundaryFeedbackEventArgs> ManipulationBoundaryFeedback => Observable.Create((IObserver<ManipulationBoundaryFeedbackEventArgs> obs) =>
        {
            EventHandler<ManipulationBoundaryFeedbackEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.ManipulationBoundaryFeedback += handler;
            return Disposable.Create(() => _data.ManipulationBoundaryFeedback -= handler);
        });

        /// <summary>
        /// Final event of a manipulation; e.TotalManipulation holds the accumulated translation,
        /// scale and rotation, and e.IsInertial tells whether inertia produced the end.
        /// </summary>
        public IObservable<ManipulationCompletedEventArgs> ManipulationCompleted => Observable.Create((IObserver<ManipulationCompletedEventArgs> obs) =>
        {
            EventHandler<ManipulationCompletedEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.ManipulationCompleted += handler;
            return Disposable.Create(() => _data.ManipulationCompleted -= handler);
        });

        /// <summary>
        /// Emits for each incremental change during a manipulation; e.DeltaManipulation is the
        /// change since the previous value and e.CumulativeManipulation the total so far.
        /// </summary>
        public IObservable<ManipulationDeltaEventArgs> ManipulationDelta => Observable.Create((IObserver<ManipulationDeltaEventArgs> obs) =>
        {
            EventHandler<ManipulationDeltaEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.ManipulationDelta += handler;
            return Disposable.Create(() => _data.ManipulationDelta -= handler);
        });

        /// <summary>
        /// Raised when fingers lift with velocity; an observer can set deceleration behaviours on
        /// the args here, and inertia continues with later ManipulationDelta values.
        /// </summary>
        public IObservable<ManipulationInertiaStartingEventArgs> ManipulationInertiaStarting => Observable.Create((IObserver<ManipulationInertiaStartingEventArgs> obs) =>
        {
            EventHandler<ManipulationInertiaStartingEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.ManipulationInertiaStarting += handler;
            return Disposable.Create(() => _data.ManipulationInertiaStarting -= handler);
        });

        /// <summary>
        /// Raised once a manipulation has begun; e.ManipulationOrigin holds the starting point.
        /// </summary>
        public IObservable<ManipulationStartedEventArgs> ManipulationStarted => Observable.Create((IObserver<ManipulationStartedEventArgs> obs) =>
        {
            EventHandler<ManipulationStartedEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.ManipulationStarted += handler;
            return Disposable.Create(() => _data.ManipulationStarted -= handler);
        });

        /// <summary>
        /// First manipulation event and the point where observers may set e.ManipulationContainer
        /// or e.Mode; none of the Manipulation streams emit unless the view's IsManipulationEnabled
        /// is true.
        /// </summary>
        public IObservable<ManipulationStartingEventArgs> ManipulationStarting => Observable.Create((IObserver<ManipulationStartingEventArgs> obs) =>
        {
            EventHandler<ManipulationStartingEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.ManipulationStarting += handler;
            return Disposable.Create(() => _data.ManipulationStarting -= handler);
        });

        /// <summary>
        /// Bubbling mouse press for any button; e.ChangedButton says which, and e.ClickCount counts
        /// rapid presses, e.g. 2 on the second click of a double-click.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseDown => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseDown += handler;
            return Disposable.Create(() => _data.MouseDown -= handler);
        });

        /// <summary>
        /// Emits when the pointer enters the view's bounds; it is not re-raised as the pointer
        /// crosses the view's children.
        /// </summary>
        public IObservable<MouseEventArgs> MouseEnter => Observable.Create((IObserver<MouseEventArgs> obs) =>
        {
            MouseEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseEnter += handler;
            return Disposable.Create(() => _data.MouseEnter -= handler);
        });

        /// <summary>
        /// Emits when the pointer leaves the view's bounds; combine with MouseEnter for hover
        /// state.
        /// </summary>
        public IObservable<MouseEventArgs> MouseLeave => Observable.Create((IObserver<MouseEventArgs> obs) =>
        {
            MouseEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseLeave += handler;
            return Disposable.Create(() => _data.MouseLeave -= handler);
        });

        /// <summary>
        /// Left-button-only press; a subscriber that marks e.Handled stops the event reaching
        /// handlers attached later in the route.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseLeftButtonDown => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseLeftButtonDown += handler;
            return Disposable.Create(() => _data.MouseLeftButtonDown -= handler);
        });

        /// <summary>
        /// Left-button release; while another element holds capture the release goes there, so this
        /// stream may never see the up for a down it saw.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseLeftButtonUp => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseLeftButtonUp += handler;
            return Disposable.Create(() => _data.MouseLeftButtonUp -= handler);
        });

        /// <summary>
        /// High-frequency stream; use e.GetPosition(element) for coordinates relative to a chosen
        /// element, since the raw args carry no single fixed position.
        /// </summary>
        public IObservable<MouseEventArgs> MouseMove => Observable.Create((IObserver<MouseEventArgs> obs) =>
        {
            MouseEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseMove += handler;
            return Disposable.Create(() => _data.MouseMove -= handler);
        });

        /// <summary>
        /// Right-button press only; the general MouseDown stream also emits for the same press.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseRightButtonDown => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseRightButtonDown += handler;
            return Disposable.Create(() => _data.MouseRightButtonDown -= handler);
        });

        /// <summary>
        /// Right-button release; by default a right-button release over the view is also what leads
        /// to a context menu opening.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseRightButtonUp => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseRightButtonUp += handler;
            return Disposable.Create(() => _data.MouseRightButtonUp -= handler);
        });

        /// <summary>
        /// Bubbling release for any button; e.ChangedButton identifies which button came up.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseUp => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseUp += handler;
            return Disposable.Create(() => _data.MouseUp -= handler);
        });

        /// <summary>
        /// Wheel turn; e.Delta is signed, positive for away from the user, and one notch usually
        /// reports 120.
        /// </summary>
        public IObservable<MouseWheelEventArgs> MouseWheel => Observable.Create((IObserver<MouseWheelEventArgs> obs) =>
        {
            MouseWheelEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseWheel += handler;
            return Disposable.Create(() => _data.MouseWheel -= handler);
        });

        /// <summary>
        /// Preview events tunnel from the root toward the target before their bubbling pair;
        /// marking this one Handled stops the matching DragEnter from reaching normal handlers.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDragEnter => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewDragEnter += handler;
            return Disposable.Create(() => _data.PreviewDragEnter -= handler);
        });

        /// <summary>
        /// Tunnelling form of DragLeave, raised before it.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDragLeave => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewDragLeave += handler;
            return Disposable.Create(() => _data.PreviewDragLeave -= handler);
        });

        /// <summary>
        /// Tunnelling form of DragOver; an observer can set e.Effects here before any bubbling
        /// DragOver handler runs.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDragOver => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewDragOver += handler;
            return Disposable.Create(() => _data.PreviewDragOver -= handler);
        });

        /// <summary>
        /// Tunnelling form of Drop; handling it here stops the Drop stream above from emitting for
        /// that drop.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDrop => Observable.Create((IObserver<DragEventArgs> obs) =>
        {
            DragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewDrop += handler;
            return Disposable.Create(() => _data.PreviewDrop -= handler);
        });

        /// <summary>
        /// Tunnelling form of GiveFeedback, raised on the drag source before the bubbling event.
        /// </summary>
        public IObservable<GiveFeedbackEventArgs> PreviewGiveFeedback => Observable.Create((IObserver<GiveFeedbackEventArgs> obs) =>
        {
            GiveFeedbackEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewGiveFeedback += handler;
            return Disposable.Create(() => _data.PreviewGiveFeedback -= handler);
        });

        /// <summary>
        /// Raised before keyboard focus moves; setting e.Handled here cancels the focus change, so
        /// GotKeyboardFocus does not follow.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> PreviewGotKeyboardFocus => Observable.Create((IObserver<KeyboardFocusChangedEventArgs> obs) =>
        {
            KeyboardFocusChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewGotKeyboardFocus += handler;
            return Disposable.Create(() => _data.PreviewGotKeyboardFocus -= handler);
        });

        /// <summary>
        /// Tunnelling key press, seen before any child handles it; handling it suppresses KeyDown
        /// and can also prevent resulting TextInput.
        /// </summary>
        public IObservable<KeyEventArgs> PreviewKeyDown => Observable.Create((IObserver<KeyEventArgs> obs) =>
        {
            KeyEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewKeyDown += handler;
            return Disposable.Create(() => _data.PreviewKeyDown -= handler);
        });

        /// <summary>
        /// Tunnelling key release, raised before KeyUp.
        /// </summary>
        public IObservable<KeyEventArgs> PreviewKeyUp => Observable.Create((IObserver<KeyEventArgs> obs) =>
        {
            KeyEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewKeyUp += handler;
            return Disposable.Create(() => _data.PreviewKeyUp -= handler);
        });

        /// <summary>
        /// Raised before keyboard focus leaves the view; handling it keeps focus where it is.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> PreviewLostKeyboardFocus => Observable.Create((IObserver<KeyboardFocusChangedEventArgs> obs) =>
        {
            KeyboardFocusChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewLostKeyboardFocus += handler;
            return Disposable.Create(() => _data.PreviewLostKeyboardFocus -= handler);
        });

        /// <summary>
        /// Tunnelling press for any button, raised before MouseDown and before any child sees the
        /// press.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseDown => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseDown += handler;
            return Disposable.Create(() => _data.PreviewMouseDown -= handler);
        });

        /// <summary>
        /// Tunnelling left-button press; handling it also suppresses the later bubbling left-button
        /// and MouseDown events.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonDown => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseLeftButtonDown += handler;
            return Disposable.Create(() => _data.PreviewMouseLeftButtonDown -= handler);
        });

        /// <summary>
        /// Tunnelling left-button release, raised before MouseLeftButtonUp.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonUp => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseLeftButtonUp += handler;
            return Disposable.Create(() => _data.PreviewMouseLeftButtonUp -= handler);
        });

        /// <summary>
        /// Tunnelling move, raised on every move like MouseMove, so observers here also run at
        /// pointer rate.
        /// </summary>
        public IObservable<MouseEventArgs> PreviewMouseMove => Observable.Create((IObserver<MouseEventArgs> obs) =>
        {
            MouseEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseMove += handler;
            return Disposable.Create(() => _data.PreviewMouseMove -= handler);
        });

        /// <summary>
        /// Tunnelling right-button press, raised before MouseRightButtonDown.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseRightButtonDown => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseRightButtonDown += handler;
            return Disposable.Create(() => _data.PreviewMouseRightButtonDown -= handler);
        });

        /// <summary>
        /// Tunnelling right-button release, raised before MouseRightButtonUp.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseRightButtonUp => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseRightButtonUp += handler;
            return Disposable.Create(() => _data.PreviewMouseRightButtonUp -= handler);
        });

        /// <summary>
        /// Tunnelling release for any button, raised before MouseUp.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseUp => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseUp += handler;
            return Disposable.Create(() => _data.PreviewMouseUp -= handler);
        });

        /// <summary>
        /// Tunnelling wheel turn; handling it stops the bubbling MouseWheel, which keeps inner
        /// scrolling elements from reacting.
        /// </summary>
        public IObservable<MouseWheelEventArgs> PreviewMouseWheel => Observable.Create((IObserver<MouseWheelEventArgs> obs) =>
        {
            MouseWheelEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseWheel += handler;
            return Disposable.Create(() => _data.PreviewMouseWheel -= handler);
        });

        /// <summary>
        /// Tunnelling form of QueryContinueDrag, raised on the drag source before the bubbling
        /// event.
        /// </summary>
        public IObservable<QueryContinueDragEventArgs> PreviewQueryContinueDrag => Observable.Create((IObserver<QueryContinueDragEventArgs> obs) =>
        {
            QueryContinueDragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewQueryContinueDrag += handler;
            return Disposable.Create(() => _data.PreviewQueryContinueDrag -= handler);
        });

        /// <summary>
        /// Tunnelling stylus-button press; e.StylusButton identifies the barrel button.
        /// </summary>
        public IObservable<StylusButtonEventArgs> PreviewStylusButtonDown => Observable.Create((IObserver<StylusButtonEventArgs> obs) =>
        {
            StylusButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusButtonDown += handler;
            return Disposable.Create(() => _data.PreviewStylusButtonDown -= handler);
        });

        /// <summary>
        /// Tunnelling stylus-button release.
        /// </summary>
        public IObservable<StylusButtonEventArgs> PreviewStylusButtonUp => Observable.Create((IObserver<StylusButtonEventArgs> obs) =>
        {
            StylusButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusButtonUp += handler;
            return Disposable.Create(() => _data.PreviewStylusButtonUp -= handler);
        });

        /// <summary>
        /// Tunnelling pen-down; StylusDownEventArgs adds e.TapCount for repeated taps.
        /// </summary>
        public IObservable<StylusDownEventArgs> PreviewStylusDown => Observable.Create((IObserver<StylusDownEventArgs> obs) =>
        {
            StylusDownEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusDown += handler;
            return Disposable.Create(() => _data.PreviewStylusDown -= handler);
        });

        /// <summary>
        /// Tunnelling move of a pen hovering over the digitizer without touching it.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusInAirMove => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusInAirMove += handler;
            return Disposable.Create(() => _data.PreviewStylusInAirMove -= handler);
        });

        /// <summary>
        /// Tunnelling notice that the pen came within detection range of the digitizer.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusInRange => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusInRange += handler;
            return Disposable.Create(() => _data.PreviewStylusInRange -= handler);
        });

        /// <summary>
        /// Tunnelling move while the pen is down on the surface.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusMove => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusMove += handler;
            return Disposable.Create(() => _data.PreviewStylusMove -= handler);
        });

        /// <summary>
        /// Tunnelling notice that the pen left detection range.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusOutOfRange => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusOutOfRange += handler;
            return Disposable.Create(() => _data.PreviewStylusOutOfRange -= handler);
        });

        /// <summary>
        /// Tunnelling system gesture; e.SystemGesture names the gesture recognised, such as a tap
        /// or drag.
        /// </summary>
        public IObservable<StylusSystemGestureEventArgs> PreviewStylusSystemGesture => Observable.Create((IObserver<StylusSystemGestureEventArgs> obs) =>
        {
            StylusSystemGestureEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusSystemGesture += handler;
            return Disposable.Create(() => _data.PreviewStylusSystemGesture -= handler);
        });

        /// <summary>
        /// Tunnelling pen-up, raised before StylusUp.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusUp => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewStylusUp += handler;
            return Disposable.Create(() => _data.PreviewStylusUp -= handler);
        });

        /// <summary>
        /// Tunnelling text input; e.Text holds the composed characters, and it is raised before
        /// inner text controls can consume the input.
        /// </summary>
        public IObservable<TextCompositionEventArgs> PreviewTextInput => Observable.Create((IObserver<TextCompositionEventArgs> obs) =>
        {
            TextCompositionEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewTextInput += handler;
            return Disposable.Create(() => _data.PreviewTextInput -= handler);
        });

        /// <summary>
        /// Tunnelling touch contact; several fingers produce separate values, each with its own
        /// e.TouchDevice.
        /// </summary>
        public IObservable<TouchEventArgs> PreviewTouchDown => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.PreviewTouchDown += handler;
            return Disposable.Create(() => _data.PreviewTouchDown -= handler);
        });

        /// <summary>
        /// Tunnelling touch movement, per contact.
        /// </summary>
        public IObservable<TouchEventArgs> PreviewTouchMove => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.PreviewTouchMove += handler;
            return Disposable.Create(() => _data.PreviewTouchMove -= handler);
        });

        /// <summary>
        /// Tunnelling touch release, per contact.
        /// </summary>
        public IObservable<TouchEventArgs> PreviewTouchUp => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.PreviewTouchUp += handler;
            return Disposable.Create(() => _data.PreviewTouchUp -= handler);
        });

        /// <summary>
        /// Raised repeatedly on the drag source during a drag; setting e.Action, for example to
        /// DragAction.Cancel, lets a subscriber end the drag.
        /// </summary>
        public IObservable<QueryContinueDragEventArgs> QueryContinueDrag => Observable.Create((IObserver<QueryContinueDragEventArgs> obs) =>
        {
            QueryContinueDragEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.QueryContinueDrag += handler;
            return Disposable.Create(() => _data.QueryContinueDrag -= handler);
        });

        /// <summary>
        /// Raised when the cursor is queried over the view; a subscriber sets e.Cursor and marks
        /// e.Handled for that cursor to take effect.
        /// </summary>
        public IObservable<QueryCursorEventArgs> QueryCursor => Observable.Create((IObserver<QueryCursorEventArgs> obs) =>
        {
            QueryCursorEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.QueryCursor += handler;
            return Disposable.Create(() => _data.QueryCursor -= handler);
        });

        /// <summary>
        /// Bubbling stylus-button press, after the Preview form.
        /// </summary>
        public IObservable<StylusButtonEventArgs> StylusButtonDown => Observable.Create((IObserver<StylusButtonEventArgs> obs) =>
        {
            StylusButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusButtonDown += handler;
            return Disposable.Create(() => _data.StylusButtonDown -= handler);
        });

        /// <summary>
        /// Bubbling stylus-button release.
        /// </summary>
        public IObservable<StylusButtonEventArgs> StylusButtonUp => Observable.Create((IObserver<StylusButtonEventArgs> obs) =>
        {
            StylusButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusButtonUp += handler;
            return Disposable.Create(() => _data.StylusButtonUp -= handler);
        });

        /// <summary>
        /// Bubbling pen-down with e.TapCount.
        /// </summary>
        public IObservable<StylusDownEventArgs> StylusDown => Observable.Create((IObserver<StylusDownEventArgs> obs) =>
        {
            StylusDownEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusDown += handler;
            return Disposable.Create(() => _data.StylusDown -= handler);
        });

        /// <summary>
        /// Pen entered the view's bounds; not re-raised when crossing children.
        /// </summary>
        public IObservable<StylusEventArgs> StylusEnter => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusEnter += handler;
            return Disposable.Create(() => _data.StylusEnter -= handler);
        });

        /// <summary>
        /// Bubbling hover move of an in-air pen.
        /// </summary>
        public IObservable<StylusEventArgs> StylusInAirMove => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusInAirMove += handler;
            return Disposable.Create(() => _data.StylusInAirMove -= handler);
        });

        /// <summary>
        /// Bubbling in-range notice for the pen.
        /// </summary>
        public IObservable<StylusEventArgs> StylusInRange => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusInRange += handler;
            return Disposable.Create(() => _data.StylusInRange -= handler);
        });

        /// <summary>
        /// Pen left the view's bounds.
        /// </summary>
        public IObservable<StylusEventArgs> StylusLeave => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusLeave += handler;
            return Disposable.Create(() => _data.StylusLeave -= handler);
        });

        /// <summary>
        /// Bubbling move while the pen is down.
        /// </summary>
        public IObservable<StylusEventArgs> StylusMove => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusMove += handler;
            return Disposable.Create(() => _data.StylusMove -= handler);
        });

        /// <summary>
        /// Bubbling out-of-range notice for the pen.
        /// </summary>
        public IObservable<StylusEventArgs> StylusOutOfRange => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusOutOfRange += handler;
            return Disposable.Create(() => _data.StylusOutOfRange -= handler);
        });

        /// <summary>
        /// Bubbling system gesture recognised from stylus or touch input.
        /// </summary>
        public IObservable<StylusSystemGestureEventArgs> StylusSystemGesture => Observable.Create((IObserver<StylusSystemGestureEventArgs> obs) =>
        {
            StylusSystemGestureEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusSystemGesture += handler;
            return Disposable.Create(() => _data.StylusSystemGesture -= handler);
        });

        /// <summary>
        /// Bubbling pen-up.
        /// </summary>
        public IObservable<StylusEventArgs> StylusUp => Observable.Create((IObserver<StylusEventArgs> obs) =>
        {
            StylusEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.StylusUp += handler;
            return Disposable.Create(() => _data.StylusUp -= handler);
        });

        /// <summary>
        /// Bubbling text input, raised after PreviewTextInput; if an inner element handles the
        /// input first, this stream stays silent for it.
        /// </summary>
        public IObservable<TextCompositionEventArgs> TextInput => Observable.Create((IObserver<TextCompositionEventArgs> obs) =>
        {
            TextCompositionEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.TextInput += handler;
            return Disposable.Create(() => _data.TextInput -= handler);
        });

        /// <summary>
        /// Bubbling touch contact; call e.GetTouchPoint(element) for the position relative to a
        /// chosen element.
        /// </summary>
        public IObservable<TouchEventArgs> TouchDown => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.TouchDown += handler;
            return Disposable.Create(() => _data.TouchDown -= handler);
        });

        /// <summary>
        /// A touch contact entered the view's bounds.
        /// </summary>
        public IObservable<TouchEventArgs> TouchEnter => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.TouchEnter += handler;
            return Disposable.Create(() => _data.TouchEnter -= handler);
        });

        /// <summary>
        /// A touch contact left the view's bounds.
        /// </summary>
        public IObservable<TouchEventArgs> TouchLeave => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.TouchLeave += handler;
            return Disposable.Create(() => _data.TouchLeave -= handler);
        });

        /// <summary>
        /// Bubbling touch movement, per contact.
        /// </summary>
        public IObservable<TouchEventArgs> TouchMove => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.TouchMove += handler;
            return Disposable.Create(() => _data.TouchMove -= handler);
        });

        /// <summary>
        /// Bubbling touch release, per contact.
        /// </summary>
        public IObservable<TouchEventArgs> TouchUp => Observable.Create((IObserver<TouchEventArgs> obs) =>
        {
            EventHandler<TouchEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.TouchUp += handler;
            return Disposable.Create(() => _data.TouchUp -= handler);
        });

        /// <summary>
        /// Raised as the view's context menu closes; e.CursorLeft and e.CursorTop give where it was
        /// requested.
        /// </summary>
        public IObservable<ContextMenuEventArgs> ContextMenuClosing => Observable.Create((IObserver<ContextMenuEventArgs> obs) =>
        {
            ContextMenuEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.ContextMenuClosing += handler;
            return Disposable.Create(() => _data.ContextMenuClosing -= handler);
        });

        /// <summary>
        /// Raised before the context menu opens; marking e.Handled in a subscriber cancels the
        /// opening.
        /// </summary>
        public IObservable<ContextMenuEventArgs> ContextMenuOpening => Observable.Create((IObserver<ContextMenuEventArgs> obs) =>
        {
            ContextMenuEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.ContextMenuOpening += handler;
            return Disposable.Create(() => _data.ContextMenuOpening -= handler);
        });

        /// <summary>
        /// Emits when the effective DataContext changes, including when it is inherited from a
        /// parent; OldValue and NewValue are the previous and new context objects, either possibly
        /// null.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> DataContextChanged => Observable.Create((IObserver<DependencyPropertyChangedEventArgs> obs) =>
        {
            DependencyPropertyChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.DataContextChanged += handler;
            return Disposable.Create(() => _data.DataContextChanged -= handler);
        });

        /// <summary>
        /// Uses plain EventHandler, so the stream carries EventArgs only; since nothing is
        /// replayed, subscribing after the view is initialised yields no value.
        /// </summary>
        public IObservable<EventArgs> Initialized => Observable.Create((IObserver<EventArgs> obs) =>
        {
            EventHandler handler = (sender, e) => obs.OnNext(e);
            _data.Initialized += handler;
            return Disposable.Create(() => _data.Initialized -= handler);
        });

        /// <summary>
        /// Loaded can fire more than once if the view is removed and re-added, so a Take(1) is
        /// needed for once-only work; Take also disposes the subscription and detaches the handler.
        /// </summary>
        public IObservable<RoutedEventArgs> Loaded => Observable.Create((IObserver<RoutedEventArgs> obs) =>
        {
            RoutedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.Loaded += handler;
            return Disposable.Create(() => _data.Loaded -= handler);
        });

        /// <summary>
        /// Raised when something asks to scroll the view into sight; e.TargetRect gives the region,
        /// and handling it stops enclosing scroll viewers from acting.
        /// </summary>
        public IObservable<RequestBringIntoViewEventArgs> RequestBringIntoView => Observable.Create((IObserver<RequestBringIntoViewEventArgs> obs) =>
        {
            RequestBringIntoViewEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.RequestBringIntoView += handler;
            return Disposable.Create(() => _data.RequestBringIntoView -= handler);
        });

        /// <summary>
        /// Emits after layout changes the rendered size; e.PreviousSize and e.NewSize let observers
        /// compute the change, e.g. width 200 to 250 gives a 50 delta.
        /// </summary>
        public IObservable<SizeChangedEventArgs> SizeChanged => Observable.Create((IObserver<SizeChangedEventArgs> obs) =>
        {
            SizeChangedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.SizeChanged += handler;
            return Disposable.Create(() => _data.SizeChanged -= handler);
        });

        /// <summary>
        /// Raised only for bindings on the view that set NotifyOnSourceUpdated, after a value is
        /// pushed back to the source; generic EventHandler&lt;DataTransferEventArgs&gt; matches its
        /// declaration.
        /// </summary>
        public IObservable<DataTransferEventArgs> SourceUpdated => Observable.Create((IObserver<DataTransferEventArgs> obs) =>
        {
            EventHandler<DataTransferEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.SourceUpdated += handler;
            return Disposable.Create(() => _data.SourceUpdated -= handler);
        });

        /// <summary>
        /// Raised only for bindings with NotifyOnTargetUpdated, after a source value lands on the
        /// view; e.Property names the bound property.
        /// </summary>
        public IObservable<DataTransferEventArgs> TargetUpdated => Observable.Create((IObserver<DataTransferEventArgs> obs) =>
        {
            EventHandler<DataTransferEventArgs> handler = (sender, e) => obs.OnNext(e);
            _data.TargetUpdated += handler;
            return Disposable.Create(() => _data.TargetUpdated -= handler);
        });

        /// <summary>
        /// Raised as the view's tooltip closes.
        /// </summary>
        public IObservable<ToolTipEventArgs> ToolTipClosing => Observable.Create((IObserver<ToolTipEventArgs> obs) =>
        {
            ToolTipEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.ToolTipClosing += handler;
            return Disposable.Create(() => _data.ToolTipClosing -= handler);
        });

        /// <summary>
        /// Raised before the tooltip shows; handling it in a subscriber suppresses the tooltip for
        /// that hover.
        /// </summary>
        public IObservable<ToolTipEventArgs> ToolTipOpening => Observable.Create((IObserver<ToolTipEventArgs> obs) =>
        {
            ToolTipEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.ToolTipOpening += handler;
            return Disposable.Create(() => _data.ToolTipOpening -= handler);
        });

        /// <summary>
        /// Raised when the view leaves the loaded tree; like Loaded it can fire repeatedly, and it
        /// is a natural point to dispose subscriptions to other streams.
        /// </summary>
        public IObservable<RoutedEventArgs> Unloaded => Observable.Create((IObserver<RoutedEventArgs> obs) =>
        {
            RoutedEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.Unloaded += handler;
            return Disposable.Create(() => _data.Unloaded -= handler);
        });

        /// <summary>
        /// Raised on the second press of a double-click, with e.ClickCount of 2; the same press
        /// also reaches MouseDown and MouseLeftButtonDown.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseDoubleClick => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.MouseDoubleClick += handler;
            return Disposable.Create(() => _data.MouseDoubleClick -= handler);
        });

        /// <summary>
        /// Tunnelling double-click, raised before MouseDoubleClick; being the last property, it
        /// follows the same attach-on-Subscribe and detach-on-Dispose pattern as all the others.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseDoubleClick => Observable.Create((IObserver<MouseButtonEventArgs> obs) =>
        {
            MouseButtonEventHandler handler = (sender, e) => obs.OnNext(e);
            _data.PreviewMouseDoubleClick += handler;
            return Disposable.Create(() => _data.PreviewMouseDoubleClick -= handler);
        });
    }
}
