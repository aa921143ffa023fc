/*
 * Wraps each event of one CreateMeasurementView as an Rx observable, so callers can filter, merge
 * and time UI input with query operators instead of attaching handlers by hand. Every property
 * follows the same pattern: the getter builds a cold observable, and nothing touches the view
 * until someone subscribes. Subscribing attaches a fresh handler that forwards each event's
 * arguments to that one observer, and disposing the subscription detaches exactly that handler.
 * The sequences carry values only: no code here calls OnCompleted or OnError, so a subscription
 * ends only when its owner disposes it. The sender is dropped everywhere except
 * IsGlassActiveChanged, which keeps it in a tuple.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;

namespace LorbeLix.MeasurementViews;

/// <summary>
/// Holds no subscription state of its own; every attached handler lives in the view's event lists,
/// so a subscription that is never disposed stays attached for as long as the view lives. Because
/// OnNext runs synchronously inside the event raise, anything a subscriber writes to the event
/// arguments (Handled, Cancel, Effects and similar) is seen by the view before the raise returns,
/// and an exception thrown by a subscriber travels back into the code that raised the event.
/// </summary>
internal class RxCreateMeasurementViewEvents
{
    /// <summary>
    /// The single source of every event; set once in the constructor, so all observables from one
    /// instance report the same view.
    /// </summary>
    private readonly CreateMeasurementView _data;
    /// <summary>
    /// Stores the view without a null check, so passing null succeeds here and only fails with a
    /// NullReferenceException when a property's observable is first subscribed, not when the
    /// property is read.
    /// </summary>
    public RxCreateMeasurementViewEvents(CreateMeasurementView data)
        => _data = data;
    /// <summary>
    /// Each read of this getter returns a new observable object; reading it twice and subscribing
    /// to both attaches two separate handlers, so one drag entering yields one value on each.
    /// </summary>
    public IObservable<DragEventArgs> DragEnter
    {
        // No handler is attached at this point; the returned observable is inert until Subscribe
        // is called, which keeps merely building a query from having side effects on the view.
        get
        {
            // The lambda runs once per subscription, on the thread that calls Subscribe, and it is
            // the place where the event is hooked; eh is that subscriber's own observer.
            return Observable.Create<DragEventArgs>(eh =>
            {
                // A new closure per subscription is what makes unsubscribing precise: with two
                // subscribers, h differs for each, so removing one delegate cannot detach the
                // other.
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                // Attaching happens before Subscribe returns, so any DragEnter raised after that
                // call reaches the observer; events raised earlier are not replayed.
                _data.DragEnter += h;
                // The returned disposable removes the same delegate instance that was added;
                // Disposable.Create runs its action once, so disposing a subscription twice does
                // not try to remove the handler a second time.
                return Disposable.Create(() => _data.DragEnter -= h);
            });
        }
    }
    /// <summary>
    /// Pairs with DragEnter; a consumer tracking a hover highlight typically merges the two and
    /// maps enter to true and leave to false.
    /// </summary>
    public IObservable<DragEventArgs> DragLeave
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                // Only the event arguments are forwarded, so a subscriber that needs to know which
                // element raised the event must read e.Source or e.OriginalSource rather than a
                // sender.
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.DragLeave += h;
                return Disposable.Create(() => _data.DragLeave -= h);
            });
        }
    }
    /// <summary>
    /// Fires repeatedly while a drag stays over the view; setting e.Effects inside the subscriber
    /// decides which drop effect the drag source is told about, and that only works because
    /// delivery is synchronous.
    /// </summary>
    public IObservable<DragEventArgs> DragOver
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                // If a subscriber moves delivery to another thread with ObserveOn, writes to
                // e.Effects or e.Handled happen after the raise has returned and no longer
                // influence the drag.
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.DragOver += h;
                return Disposable.Create(() => _data.DragOver -= h);
            });
        }
    }
    /// <summary>
    /// Raised once when the user releases over the view; e.Data holds the dragged payload, read it
    /// inside OnNext while the drag data is still available.
    /// </summary>
    public IObservable<DragEventArgs> Drop
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.Drop += h;
                return Disposable.Create(() => _data.Drop -= h);
            });
        }
    }
    /// <summary>
    /// Not a routed event, so the arguments carry OldValue and NewValue of Focusable but no Handled
    /// flag to set.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> FocusableChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                // The handler type matches the DependencyPropertyChangedEventHandler delegate the
                // property-changed events use, which is why these properties differ from the
                // routed ones only in delegate and argument type.
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.FocusableChanged += h;
                return Disposable.Create(() => _data.FocusableChanged -= h);
            });
        }
    }
    /// <summary>
    /// Raised on the drag source while dragging; a subscriber that sets a custom cursor also sets
    /// e.UseDefaultCursors to false and e.Handled to true, all before OnNext returns.
    /// </summary>
    public IObservable<GiveFeedbackEventArgs> GiveFeedback
    {
        get
        {
            return Observable.Create<GiveFeedbackEventArgs>(eh =>
            {
                GiveFeedbackEventHandler h = (sender, e) => eh.OnNext(e);
                _data.GiveFeedback += h;
                return Disposable.Create(() => _data.GiveFeedback -= h);
            });
        }
    }
    /// <summary>
    /// Logical focus change, distinct from GotKeyboardFocus below; both can fire for one focus
    /// move.
    /// </summary>
    public IObservable<RoutedEventArgs> GotFocus
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(eh =>
            {
                RoutedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.GotFocus += h;
                return Disposable.Create(() => _data.GotFocus -= h);
            });
        }
    }
    /// <summary>
    /// KeyboardFocusChangedEventArgs exposes OldFocus and NewFocus, which is enough to tell whether
    /// focus moved within the view or arrived from outside.
    /// </summary>
    public IObservable<KeyboardFocusChangedEventArgs> GotKeyboardFocus
    {
        get
        {
            return Observable.Create<KeyboardFocusChangedEventArgs>(eh =>
            {
                KeyboardFocusChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.GotKeyboardFocus += h;
                return Disposable.Create(() => _data.GotKeyboardFocus -= h);
            });
        }
    }
    /// <summary>
    /// Reports the view acquiring mouse capture; the matching loss arrives through
    /// LostMouseCapture, so a capture-state stream is usually the merge of the two.
    /// </summary>
    public IObservable<MouseEventArgs> GotMouseCapture
    {
        get
        {
            return Observable.Create<MouseEventArgs>(eh =>
            {
                MouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.GotMouseCapture += h;
                return Disposable.Create(() => _data.GotMouseCapture -= h);
            });
        }
    }
    /// <summary>
    /// Stylus counterpart of mouse capture, with StylusEventArgs identifying the stylus device.
    /// </summary>
    public IObservable<StylusEventArgs> GotStylusCapture
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.GotStylusCapture += h;
                return Disposable.Create(() => _data.GotStylusCapture -= h);
            });
        }
    }
    /// <summary>
    /// Touch events use the generic EventHandler of TouchEventArgs rather than a dedicated delegate
    /// type, which is why the handler here is declared that way; the forwarding is otherwise
    /// identical.
    /// </summary>
    public IObservable<TouchEventArgs> GotTouchCapture
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.GotTouchCapture += h;
                return Disposable.Create(() => _data.GotTouchCapture -= h);
            });
        }
    }
    /// <summary>
    /// NewValue is the boxed new IsEnabled value; cast it to bool before use, since the observable
    /// element type is the general property-changed arguments.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsEnabledChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsEnabledChanged += h;
                return Disposable.Create(() => _data.IsEnabledChanged -= h);
            });
        }
    }
    /// <summary>
    /// Same shape as IsEnabledChanged; only the watched property differs.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsHitTestVisibleChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsHitTestVisibleChanged += h;
                return Disposable.Create(() => _data.IsHitTestVisibleChanged -= h);
            });
        }
    }
    /// <summary>
    /// Unlike GotKeyboardFocus this reports the property flip itself, so it fires once per change
    /// of IsKeyboardFocused with old and new values.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsKeyboardFocusedChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsKeyboardFocusedChanged += h;
                return Disposable.Create(() => _data.IsKeyboardFocusedChanged -= h);
            });
        }
    }
    /// <summary>
    /// Changes when focus enters or leaves the view's subtree as a whole; moves between children
    /// inside the view do not produce a value.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsKeyboardFocusWithinChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsKeyboardFocusWithinChanged += h;
                return Disposable.Create(() => _data.IsKeyboardFocusWithinChanged -= h);
            });
        }
    }
    /// <summary>
    /// Property-change form of the capture events; one capture change can therefore yield a value
    /// here and one on GotMouseCapture or LostMouseCapture.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsMouseCapturedChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsMouseCapturedChanged += h;
                return Disposable.Create(() => _data.IsMouseCapturedChanged -= h);
            });
        }
    }
    /// <summary>
    /// Tracks capture held by the view or any descendant, so it stays quiet while capture moves
    /// between children.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsMouseCaptureWithinChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsMouseCaptureWithinChanged += h;
                return Disposable.Create(() => _data.IsMouseCaptureWithinChanged -= h);
            });
        }
    }
    /// <summary>
    /// Reports pointer hover on the view itself only, not on its children, unlike MouseEnter and
    /// MouseLeave.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsMouseDirectlyOverChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsMouseDirectlyOverChanged += h;
                return Disposable.Create(() => _data.IsMouseDirectlyOverChanged -= h);
            });
        }
    }
    /// <summary>
    /// Stylus analogue of IsMouseCapturedChanged, with the same old and new boxed bool values.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsStylusCapturedChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsStylusCapturedChanged += h;
                return Disposable.Create(() => _data.IsStylusCapturedChanged -= h);
            });
        }
    }
    /// <summary>
    /// Covers stylus capture anywhere in the subtree, mirroring IsMouseCaptureWithinChanged.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsStylusCaptureWithinChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsStylusCaptureWithinChanged += h;
                return Disposable.Create(() => _data.IsStylusCaptureWithinChanged -= h);
            });
        }
    }
    /// <summary>
    /// Stylus analogue of IsMouseDirectlyOverChanged.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsStylusDirectlyOverChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsStylusDirectlyOverChanged += h;
                return Disposable.Create(() => _data.IsStylusDirectlyOverChanged -= h);
            });
        }
    }
    /// <summary>
    /// Useful for starting work when the view becomes shown and stopping it when hidden; NewValue
    /// true marks the transition to visible.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> IsVisibleChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.IsVisibleChanged += h;
                return Disposable.Create(() => _data.IsVisibleChanged -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling key press; if an inner control already marked it handled, a handler attached with
    /// += does not receive it, so this stream can miss keys that PreviewKeyDown sees.
    /// </summary>
    public IObservable<KeyEventArgs> KeyDown
    {
        get
        {
            return Observable.Create<KeyEventArgs>(eh =>
            {
                // Setting e.Handled in the subscriber stops further bubbling to ancestors, again
                // only while delivery stays synchronous.
                KeyEventHandler h = (sender, e) => eh.OnNext(e);
                _data.KeyDown += h;
                return Disposable.Create(() => _data.KeyDown -= h);
            });
        }
    }
    /// <summary>
    /// Key release counterpart; combined with KeyDown it lets a subscriber track held keys, keyed
    /// by e.Key.
    /// </summary>
    public IObservable<KeyEventArgs> KeyUp
    {
        get
        {
            return Observable.Create<KeyEventArgs>(eh =>
            {
                KeyEventHandler h = (sender, e) => eh.OnNext(e);
                _data.KeyUp += h;
                return Disposable.Create(() => _data.KeyUp -= h);
            });
        }
    }
    /// <summary>
    /// Plain EventHandler with EventArgs, raised after layout passes, which can be frequent;
    /// subscribers commonly throttle or sample this stream before doing work.
    /// </summary>
    public IObservable<EventArgs> LayoutUpdated
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                // The handler signature is the non-generic EventHandler, so the element type is
                // the base EventArgs with no payload to read.
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.LayoutUpdated += h;
                return Disposable.Create(() => _data.LayoutUpdated -= h);
            });
        }
    }
    /// <summary>
    /// Logical focus loss, paired with GotFocus above.
    /// </summary>
    public IObservable<RoutedEventArgs> LostFocus
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(eh =>
            {
                RoutedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.LostFocus += h;
                return Disposable.Create(() => _data.LostFocus -= h);
            });
        }
    }
    /// <summary>
    /// NewFocus tells where keyboard focus went; it may be null when focus leaves the application's
    /// elements.
    /// </summary>
    public IObservable<KeyboardFocusChangedEventArgs> LostKeyboardFocus
    {
        get
        {
            return Observable.Create<KeyboardFocusChangedEventArgs>(eh =>
            {
                KeyboardFocusChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.LostKeyboardFocus += h;
                return Disposable.Create(() => _data.LostKeyboardFocus -= h);
            });
        }
    }
    /// <summary>
    /// Raised when capture is released or taken away, which is the point where a drag gesture built
    /// from mouse events should end.
    /// </summary>
    public IObservable<MouseEventArgs> LostMouseCapture
    {
        get
        {
            return Observable.Create<MouseEventArgs>(eh =>
            {
                MouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.LostMouseCapture += h;
                return Disposable.Create(() => _data.LostMouseCapture -= h);
            });
        }
    }
    /// <summary>
    /// Ends a stylus capture started by GotStylusCapture.
    /// </summary>
    public IObservable<StylusEventArgs> LostStylusCapture
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.LostStylusCapture += h;
                return Disposable.Create(() => _data.LostStylusCapture -= h);
            });
        }
    }
    /// <summary>
    /// Ends a touch capture started by GotTouchCapture.
    /// </summary>
    public IObservable<TouchEventArgs> LostTouchCapture
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.LostTouchCapture += h;
                return Disposable.Create(() => _data.LostTouchCapture -= h);
            });
        }
    }
    /// <summary>
    /// Raised when a manipulation reaches a boundary; its arguments are the generic-handler kind
    /// like the touch events.
    /// </summary>
    public IObservable<ManipulationBoundaryFeedbackEventArgs> ManipulationBoundaryFeedback
    {
        get
        {
            return Observable.Create<ManipulationBoundaryFeedbackEventArgs>(eh =>
            {
                EventHandler<ManipulationBoundaryFeedbackEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.ManipulationBoundaryFeedback += h;
                return Disposable.Create(() => _data.ManipulationBoundaryFeedback -= h);
            });
        }
    }
    /// <summary>
    /// Last event of a manipulation sequence; subscribers often use it to end a window opened at
    /// ManipulationStarted.
    /// </summary>
    public IObservable<ManipulationCompletedEventArgs> ManipulationCompleted
    {
        get
        {
            return Observable.Create<ManipulationCompletedEventArgs>(eh =>
            {
                EventHandler<ManipulationCompletedEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.ManipulationCompleted += h;
                return Disposable.Create(() => _data.ManipulationCompleted -= h);
            });
        }
    }
    /// <summary>
    /// Fires repeatedly with incremental translation, scale and rotation; this is usually the
    /// busiest of the manipulation streams.
    /// </summary>
    public IObservable<ManipulationDeltaEventArgs> ManipulationDelta
    {
        get
        {
            return Observable.Create<ManipulationDeltaEventArgs>(eh =>
            {
                EventHandler<ManipulationDeltaEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.ManipulationDelta += h;
                return Disposable.Create(() => _data.ManipulationDelta -= h);
            });
        }
    }
    /// <summary>
    /// Raised when the user lifts off with velocity; setting deceleration values on the arguments
    /// must happen synchronously inside OnNext.
    /// </summary>
    public IObservable<ManipulationInertiaStartingEventArgs> ManipulationInertiaStarting
    {
        get
        {
            return Observable.Create<ManipulationInertiaStartingEventArgs>(eh =>
            {
                EventHandler<ManipulationInertiaStartingEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.ManipulationInertiaStarting += h;
                return Disposable.Create(() => _data.ManipulationInertiaStarting -= h);
            });
        }
    }
    /// <summary>
    /// Raised once the manipulation has begun, after ManipulationStarting.
    /// </summary>
    public IObservable<ManipulationStartedEventArgs> ManipulationStarted
    {
        get
        {
            return Observable.Create<ManipulationStartedEventArgs>(eh =>
            {
                EventHandler<ManipulationStartedEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.ManipulationStarted += h;
                return Disposable.Create(() => _data.ManipulationStarted -= h);
            });
        }
    }
    /// <summary>
    /// First in the manipulation order; the arguments let a subscriber choose the manipulation
    /// container and mode before the manipulation begins.
    /// </summary>
    public IObservable<ManipulationStartingEventArgs> ManipulationStarting
    {
        get
        {
            return Observable.Create<ManipulationStartingEventArgs>(eh =>
            {
                EventHandler<ManipulationStartingEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.ManipulationStarting += h;
                return Disposable.Create(() => _data.ManipulationStarting -= h);
            });
        }
    }
    /// <summary>
    /// Fires for any mouse button; e.ChangedButton identifies which, so a subscriber can filter
    /// here instead of using the left and right button streams.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseDown
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseDown += h;
                return Disposable.Create(() => _data.MouseDown -= h);
            });
        }
    }
    /// <summary>
    /// Raised when the pointer enters the view's bounds, including while it is over children.
    /// </summary>
    public IObservable<MouseEventArgs> MouseEnter
    {
        get
        {
            return Observable.Create<MouseEventArgs>(eh =>
            {
                MouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseEnter += h;
                return Disposable.Create(() => _data.MouseEnter -= h);
            });
        }
    }
    /// <summary>
    /// Counterpart of MouseEnter; together they bracket hover on the whole view.
    /// </summary>
    public IObservable<MouseEventArgs> MouseLeave
    {
        get
        {
            return Observable.Create<MouseEventArgs>(eh =>
            {
                MouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseLeave += h;
                return Disposable.Create(() => _data.MouseLeave -= h);
            });
        }
    }
    /// <summary>
    /// Left-button specific press; e.ClickCount distinguishes single from double presses when
    /// filtering.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseLeftButtonDown
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseLeftButtonDown += h;
                return Disposable.Create(() => _data.MouseLeftButtonDown -= h);
            });
        }
    }
    /// <summary>
    /// Left-button release; pairing it with MouseLeftButtonDown and MouseMove is the usual way to
    /// build a drag stream.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseLeftButtonUp
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseLeftButtonUp += h;
                return Disposable.Create(() => _data.MouseLeftButtonUp -= h);
            });
        }
    }
    /// <summary>
    /// High-frequency stream; call e.GetPosition inside OnNext, while the arguments still reflect
    /// the current mouse state.
    /// </summary>
    public IObservable<MouseEventArgs> MouseMove
    {
        get
        {
            return Observable.Create<MouseEventArgs>(eh =>
            {
                MouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseMove += h;
                return Disposable.Create(() => _data.MouseMove -= h);
            });
        }
    }
    /// <summary>
    /// Right-button press, separate from ContextMenuOpening, which is the stream to use for menu
    /// logic.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseRightButtonDown
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseRightButtonDown += h;
                return Disposable.Create(() => _data.MouseRightButtonDown -= h);
            });
        }
    }
    /// <summary>
    /// Right-button release.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseRightButtonUp
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseRightButtonUp += h;
                return Disposable.Create(() => _data.MouseRightButtonUp -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling release for any button, the counterpart of MouseDown.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseUp
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseUp += h;
                return Disposable.Create(() => _data.MouseUp -= h);
            });
        }
    }
    /// <summary>
    /// e.Delta is signed: positive for scrolling away from the user, negative toward; a common
    /// mouse notch reports 120 in magnitude, so dividing by 120 gives steps.
    /// </summary>
    public IObservable<MouseWheelEventArgs> MouseWheel
    {
        get
        {
            return Observable.Create<MouseWheelEventArgs>(eh =>
            {
                MouseWheelEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseWheel += h;
                return Disposable.Create(() => _data.MouseWheel -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form raised before DragEnter; marking it handled here keeps the bubbling
    /// DragEnter from reaching ordinary handlers.
    /// </summary>
    public IObservable<DragEventArgs> PreviewDragEnter
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewDragEnter += h;
                return Disposable.Create(() => _data.PreviewDragEnter -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form of DragLeave.
    /// </summary>
    public IObservable<DragEventArgs> PreviewDragLeave
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewDragLeave += h;
                return Disposable.Create(() => _data.PreviewDragLeave -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form of DragOver; setting e.Effects here is seen by every element below before
    /// the bubbling phase.
    /// </summary>
    public IObservable<DragEventArgs> PreviewDragOver
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewDragOver += h;
                return Disposable.Create(() => _data.PreviewDragOver -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form of Drop, letting a subscriber intercept a drop before child controls process
    /// it.
    /// </summary>
    public IObservable<DragEventArgs> PreviewDrop
    {
        get
        {
            return Observable.Create<DragEventArgs>(eh =>
            {
                DragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewDrop += h;
                return Disposable.Create(() => _data.PreviewDrop -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form of GiveFeedback.
    /// </summary>
    public IObservable<GiveFeedbackEventArgs> PreviewGiveFeedback
    {
        get
        {
            return Observable.Create<GiveFeedbackEventArgs>(eh =>
            {
                GiveFeedbackEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewGiveFeedback += h;
                return Disposable.Create(() => _data.PreviewGiveFeedback -= h);
            });
        }
    }
    /// <summary>
    /// Raised before keyboard focus moves; setting e.Handled here cancels the focus change, which
    /// only takes effect if done within OnNext.
    /// </summary>
    public IObservable<KeyboardFocusChangedEventArgs> PreviewGotKeyboardFocus
    {
        get
        {
            return Observable.Create<KeyboardFocusChangedEventArgs>(eh =>
            {
                KeyboardFocusChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewGotKeyboardFocus += h;
                return Disposable.Create(() => _data.PreviewGotKeyboardFocus -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling key press that arrives before any child control, so it sees keys such as arrows
    /// that a focused child would otherwise consume in KeyDown.
    /// </summary>
    public IObservable<KeyEventArgs> PreviewKeyDown
    {
        get
        {
            return Observable.Create<KeyEventArgs>(eh =>
            {
                KeyEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewKeyDown += h;
                return Disposable.Create(() => _data.PreviewKeyDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling key release.
    /// </summary>
    public IObservable<KeyEventArgs> PreviewKeyUp
    {
        get
        {
            return Observable.Create<KeyEventArgs>(eh =>
            {
                KeyEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewKeyUp += h;
                return Disposable.Create(() => _data.PreviewKeyUp -= h);
            });
        }
    }
    /// <summary>
    /// Raised before keyboard focus leaves; handling it keeps focus where it is, subject to the
    /// same synchronous-write rule.
    /// </summary>
    public IObservable<KeyboardFocusChangedEventArgs> PreviewLostKeyboardFocus
    {
        get
        {
            return Observable.Create<KeyboardFocusChangedEventArgs>(eh =>
            {
                KeyboardFocusChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewLostKeyboardFocus += h;
                return Disposable.Create(() => _data.PreviewLostKeyboardFocus -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling press for any button, seen before children handle MouseDown.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseDown
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseDown += h;
                return Disposable.Create(() => _data.PreviewMouseDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling left-button press; this is the one that still reaches a subscriber when a child
    /// such as a button handles the bubbling press.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonDown
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseLeftButtonDown += h;
                return Disposable.Create(() => _data.PreviewMouseLeftButtonDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling left-button release.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonUp
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseLeftButtonUp += h;
                return Disposable.Create(() => _data.PreviewMouseLeftButtonUp -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling move, raised before MouseMove for each pointer motion, so it is as frequent as
    /// that stream.
    /// </summary>
    public IObservable<MouseEventArgs> PreviewMouseMove
    {
        get
        {
            return Observable.Create<MouseEventArgs>(eh =>
            {
                MouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseMove += h;
                return Disposable.Create(() => _data.PreviewMouseMove -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling right-button press.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseRightButtonDown
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseRightButtonDown += h;
                return Disposable.Create(() => _data.PreviewMouseRightButtonDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling right-button release.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseRightButtonUp
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseRightButtonUp += h;
                return Disposable.Create(() => _data.PreviewMouseRightButtonUp -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling release for any button.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseUp
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseUp += h;
                return Disposable.Create(() => _data.PreviewMouseUp -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling wheel event; handling it here prevents scrollable children from scrolling.
    /// </summary>
    public IObservable<MouseWheelEventArgs> PreviewMouseWheel
    {
        get
        {
            return Observable.Create<MouseWheelEventArgs>(eh =>
            {
                MouseWheelEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseWheel += h;
                return Disposable.Create(() => _data.PreviewMouseWheel -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form of QueryContinueDrag.
    /// </summary>
    public IObservable<QueryContinueDragEventArgs> PreviewQueryContinueDrag
    {
        get
        {
            return Observable.Create<QueryContinueDragEventArgs>(eh =>
            {
                QueryContinueDragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewQueryContinueDrag += h;
                return Disposable.Create(() => _data.PreviewQueryContinueDrag -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling press of a stylus barrel button.
    /// </summary>
    public IObservable<StylusButtonEventArgs> PreviewStylusButtonDown
    {
        get
        {
            return Observable.Create<StylusButtonEventArgs>(eh =>
            {
                StylusButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusButtonDown += h;
                return Disposable.Create(() => _data.PreviewStylusButtonDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling release of a stylus barrel button.
    /// </summary>
    public IObservable<StylusButtonEventArgs> PreviewStylusButtonUp
    {
        get
        {
            return Observable.Create<StylusButtonEventArgs>(eh =>
            {
                StylusButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusButtonUp += h;
                return Disposable.Create(() => _data.PreviewStylusButtonUp -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling stylus contact with the surface.
    /// </summary>
    public IObservable<StylusDownEventArgs> PreviewStylusDown
    {
        get
        {
            return Observable.Create<StylusDownEventArgs>(eh =>
            {
                StylusDownEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusDown += h;
                return Disposable.Create(() => _data.PreviewStylusDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling movement of a stylus hovering without contact.
    /// </summary>
    public IObservable<StylusEventArgs> PreviewStylusInAirMove
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusInAirMove += h;
                return Disposable.Create(() => _data.PreviewStylusInAirMove -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling notice that a stylus has come into detection range.
    /// </summary>
    public IObservable<StylusEventArgs> PreviewStylusInRange
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusInRange += h;
                return Disposable.Create(() => _data.PreviewStylusInRange -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling stylus movement while in contact.
    /// </summary>
    public IObservable<StylusEventArgs> PreviewStylusMove
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusMove += h;
                return Disposable.Create(() => _data.PreviewStylusMove -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling notice that a stylus has left detection range.
    /// </summary>
    public IObservable<StylusEventArgs> PreviewStylusOutOfRange
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusOutOfRange += h;
                return Disposable.Create(() => _data.PreviewStylusOutOfRange -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling system gesture such as a tap or hold recognised from stylus input.
    /// </summary>
    public IObservable<StylusSystemGestureEventArgs> PreviewStylusSystemGesture
    {
        get
        {
            return Observable.Create<StylusSystemGestureEventArgs>(eh =>
            {
                StylusSystemGestureEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusSystemGesture += h;
                return Disposable.Create(() => _data.PreviewStylusSystemGesture -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling stylus lift-off.
    /// </summary>
    public IObservable<StylusEventArgs> PreviewStylusUp
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewStylusUp += h;
                return Disposable.Create(() => _data.PreviewStylusUp -= h);
            });
        }
    }
    /// <summary>
    /// Carries composed text in e.Text; handling it here stops the text from reaching a text box,
    /// which is the usual way to restrict typed characters.
    /// </summary>
    public IObservable<TextCompositionEventArgs> PreviewTextInput
    {
        get
        {
            return Observable.Create<TextCompositionEventArgs>(eh =>
            {
                TextCompositionEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewTextInput += h;
                return Disposable.Create(() => _data.PreviewTextInput -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling touch contact.
    /// </summary>
    public IObservable<TouchEventArgs> PreviewTouchDown
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.PreviewTouchDown += h;
                return Disposable.Create(() => _data.PreviewTouchDown -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling touch movement.
    /// </summary>
    public IObservable<TouchEventArgs> PreviewTouchMove
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.PreviewTouchMove += h;
                return Disposable.Create(() => _data.PreviewTouchMove -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling touch release.
    /// </summary>
    public IObservable<TouchEventArgs> PreviewTouchUp
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.PreviewTouchUp += h;
                return Disposable.Create(() => _data.PreviewTouchUp -= h);
            });
        }
    }
    /// <summary>
    /// Raised on the drag source; setting e.Action to continue, drop or cancel decides how the drag
    /// proceeds, so it must be set within OnNext.
    /// </summary>
    public IObservable<QueryContinueDragEventArgs> QueryContinueDrag
    {
        get
        {
            return Observable.Create<QueryContinueDragEventArgs>(eh =>
            {
                QueryContinueDragEventHandler h = (sender, e) => eh.OnNext(e);
                _data.QueryContinueDrag += h;
                return Disposable.Create(() => _data.QueryContinueDrag -= h);
            });
        }
    }
    /// <summary>
    /// Lets a subscriber pick the cursor; assign e.Cursor and set e.Handled, otherwise the default
    /// cursor logic overrides it.
    /// </summary>
    public IObservable<QueryCursorEventArgs> QueryCursor
    {
        get
        {
            return Observable.Create<QueryCursorEventArgs>(eh =>
            {
                QueryCursorEventHandler h = (sender, e) => eh.OnNext(e);
                _data.QueryCursor += h;
                return Disposable.Create(() => _data.QueryCursor -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling stylus barrel button press.
    /// </summary>
    public IObservable<StylusButtonEventArgs> StylusButtonDown
    {
        get
        {
            return Observable.Create<StylusButtonEventArgs>(eh =>
            {
                StylusButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusButtonDown += h;
                return Disposable.Create(() => _data.StylusButtonDown -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling stylus barrel button release.
    /// </summary>
    public IObservable<StylusButtonEventArgs> StylusButtonUp
    {
        get
        {
            return Observable.Create<StylusButtonEventArgs>(eh =>
            {
                StylusButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusButtonUp += h;
                return Disposable.Create(() => _data.StylusButtonUp -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling stylus contact; StylusDownEventArgs adds the tap count to the base stylus
    /// arguments.
    /// </summary>
    public IObservable<StylusDownEventArgs> StylusDown
    {
        get
        {
            return Observable.Create<StylusDownEventArgs>(eh =>
            {
                StylusDownEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusDown += h;
                return Disposable.Create(() => _data.StylusDown -= h);
            });
        }
    }
    /// <summary>
    /// Stylus enters the view's bounds.
    /// </summary>
    public IObservable<StylusEventArgs> StylusEnter
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusEnter += h;
                return Disposable.Create(() => _data.StylusEnter -= h);
            });
        }
    }
    /// <summary>
    /// Stylus hovering movement without contact.
    /// </summary>
    public IObservable<StylusEventArgs> StylusInAirMove
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusInAirMove += h;
                return Disposable.Create(() => _data.StylusInAirMove -= h);
            });
        }
    }
    /// <summary>
    /// Stylus comes into detection range over the view.
    /// </summary>
    public IObservable<StylusEventArgs> StylusInRange
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusInRange += h;
                return Disposable.Create(() => _data.StylusInRange -= h);
            });
        }
    }
    /// <summary>
    /// Stylus leaves the view's bounds.
    /// </summary>
    public IObservable<StylusEventArgs> StylusLeave
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusLeave += h;
                return Disposable.Create(() => _data.StylusLeave -= h);
            });
        }
    }
    /// <summary>
    /// Stylus movement while in contact, raised for each sampled movement.
    /// </summary>
    public IObservable<StylusEventArgs> StylusMove
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusMove += h;
                return Disposable.Create(() => _data.StylusMove -= h);
            });
        }
    }
    /// <summary>
    /// Stylus leaves detection range.
    /// </summary>
    public IObservable<StylusEventArgs> StylusOutOfRange
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusOutOfRange += h;
                return Disposable.Create(() => _data.StylusOutOfRange -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling system gesture; e.SystemGesture identifies which gesture was recognised.
    /// </summary>
    public IObservable<StylusSystemGestureEventArgs> StylusSystemGesture
    {
        get
        {
            return Observable.Create<StylusSystemGestureEventArgs>(eh =>
            {
                StylusSystemGestureEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusSystemGesture += h;
                return Disposable.Create(() => _data.StylusSystemGesture -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling stylus lift-off.
    /// </summary>
    public IObservable<StylusEventArgs> StylusUp
    {
        get
        {
            return Observable.Create<StylusEventArgs>(eh =>
            {
                StylusEventHandler h = (sender, e) => eh.OnNext(e);
                _data.StylusUp += h;
                return Disposable.Create(() => _data.StylusUp -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling text input; anything already handled in PreviewTextInput or by a focused text box
    /// does not reach this stream.
    /// </summary>
    public IObservable<TextCompositionEventArgs> TextInput
    {
        get
        {
            return Observable.Create<TextCompositionEventArgs>(eh =>
            {
                TextCompositionEventHandler h = (sender, e) => eh.OnNext(e);
                _data.TextInput += h;
                return Disposable.Create(() => _data.TextInput -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling touch contact.
    /// </summary>
    public IObservable<TouchEventArgs> TouchDown
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.TouchDown += h;
                return Disposable.Create(() => _data.TouchDown -= h);
            });
        }
    }
    /// <summary>
    /// Touch point enters the view's bounds.
    /// </summary>
    public IObservable<TouchEventArgs> TouchEnter
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.TouchEnter += h;
                return Disposable.Create(() => _data.TouchEnter -= h);
            });
        }
    }
    /// <summary>
    /// Touch point leaves the view's bounds.
    /// </summary>
    public IObservable<TouchEventArgs> TouchLeave
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.TouchLeave += h;
                return Disposable.Create(() => _data.TouchLeave -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling touch movement, the touch analogue of MouseMove in frequency.
    /// </summary>
    public IObservable<TouchEventArgs> TouchMove
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.TouchMove += h;
                return Disposable.Create(() => _data.TouchMove -= h);
            });
        }
    }
    /// <summary>
    /// Bubbling touch release.
    /// </summary>
    public IObservable<TouchEventArgs> TouchUp
    {
        get
        {
            return Observable.Create<TouchEventArgs>(eh =>
            {
                EventHandler<TouchEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.TouchUp += h;
                return Disposable.Create(() => _data.TouchUp -= h);
            });
        }
    }
    /// <summary>
    /// Raised as the view's context menu closes.
    /// </summary>
    public IObservable<ContextMenuEventArgs> ContextMenuClosing
    {
        get
        {
            return Observable.Create<ContextMenuEventArgs>(eh =>
            {
                ContextMenuEventHandler h = (sender, e) => eh.OnNext(e);
                _data.ContextMenuClosing += h;
                return Disposable.Create(() => _data.ContextMenuClosing -= h);
            });
        }
    }
    /// <summary>
    /// Setting e.Handled here suppresses the menu; a subscriber can use this to show its own menu
    /// or none at all.
    /// </summary>
    public IObservable<ContextMenuEventArgs> ContextMenuOpening
    {
        get
        {
            return Observable.Create<ContextMenuEventArgs>(eh =>
            {
                ContextMenuEventHandler h = (sender, e) => eh.OnNext(e);
                _data.ContextMenuOpening += h;
                return Disposable.Create(() => _data.ContextMenuOpening -= h);
            });
        }
    }
    /// <summary>
    /// OldValue and NewValue are the previous and new data contexts; either may be null, for
    /// example when the view first receives one.
    /// </summary>
    public IObservable<DependencyPropertyChangedEventArgs> DataContextChanged
    {
        get
        {
            return Observable.Create<DependencyPropertyChangedEventArgs>(eh =>
            {
                DependencyPropertyChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.DataContextChanged += h;
                return Disposable.Create(() => _data.DataContextChanged -= h);
            });
        }
    }
    /// <summary>
    /// Plain EventHandler; a subscription made after the view has been initialised never sees a
    /// value, since nothing here replays past events.
    /// </summary>
    public IObservable<EventArgs> Initialized
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.Initialized += h;
                return Disposable.Create(() => _data.Initialized -= h);
            });
        }
    }
    /// <summary>
    /// Routed event, not part of the window's own activation events; the same late-subscription
    /// rule as Initialized applies.
    /// </summary>
    public IObservable<RoutedEventArgs> Loaded
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(eh =>
            {
                RoutedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.Loaded += h;
                return Disposable.Create(() => _data.Loaded -= h);
            });
        }
    }
    /// <summary>
    /// Raised when a descendant asks to be scrolled into view; handling it stops scroll containers
    /// from acting on the request.
    /// </summary>
    public IObservable<RequestBringIntoViewEventArgs> RequestBringIntoView
    {
        get
        {
            return Observable.Create<RequestBringIntoViewEventArgs>(eh =>
            {
                RequestBringIntoViewEventHandler h = (sender, e) => eh.OnNext(e);
                _data.RequestBringIntoView += h;
                return Disposable.Create(() => _data.RequestBringIntoView -= h);
            });
        }
    }
    /// <summary>
    /// e.PreviousSize and e.NewSize give both sizes, and WidthChanged and HeightChanged say which
    /// dimension moved, so a subscriber can ignore height-only changes.
    /// </summary>
    public IObservable<SizeChangedEventArgs> SizeChanged
    {
        get
        {
            return Observable.Create<SizeChangedEventArgs>(eh =>
            {
                SizeChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.SizeChanged += h;
                return Disposable.Create(() => _data.SizeChanged -= h);
            });
        }
    }
    /// <summary>
    /// Raised only for bindings that have NotifyOnSourceUpdated set; other bindings writing back to
    /// their source produce nothing here.
    /// </summary>
    public IObservable<DataTransferEventArgs> SourceUpdated
    {
        get
        {
            return Observable.Create<DataTransferEventArgs>(eh =>
            {
                EventHandler<DataTransferEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.SourceUpdated += h;
                return Disposable.Create(() => _data.SourceUpdated -= h);
            });
        }
    }
    /// <summary>
    /// Raised only for bindings that have NotifyOnTargetUpdated set, when a binding pushes a value
    /// into the view.
    /// </summary>
    public IObservable<DataTransferEventArgs> TargetUpdated
    {
        get
        {
            return Observable.Create<DataTransferEventArgs>(eh =>
            {
                EventHandler<DataTransferEventArgs> h = (sender, e) => eh.OnNext(e);
                _data.TargetUpdated += h;
                return Disposable.Create(() => _data.TargetUpdated -= h);
            });
        }
    }
    /// <summary>
    /// Raised as a tooltip on the view closes.
    /// </summary>
    public IObservable<ToolTipEventArgs> ToolTipClosing
    {
        get
        {
            return Observable.Create<ToolTipEventArgs>(eh =>
            {
                ToolTipEventHandler h = (sender, e) => eh.OnNext(e);
                _data.ToolTipClosing += h;
                return Disposable.Create(() => _data.ToolTipClosing -= h);
            });
        }
    }
    /// <summary>
    /// Handling it prevents the tooltip from opening, which lets a subscriber decide per case
    /// whether to show it.
    /// </summary>
    public IObservable<ToolTipEventArgs> ToolTipOpening
    {
        get
        {
            return Observable.Create<ToolTipEventArgs>(eh =>
            {
                ToolTipEventHandler h = (sender, e) => eh.OnNext(e);
                _data.ToolTipOpening += h;
                return Disposable.Create(() => _data.ToolTipOpening -= h);
            });
        }
    }
    /// <summary>
    /// Routed counterpart of Loaded; a natural trigger for disposing subscriptions made from this
    /// class.
    /// </summary>
    public IObservable<RoutedEventArgs> Unloaded
    {
        get
        {
            return Observable.Create<RoutedEventArgs>(eh =>
            {
                RoutedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.Unloaded += h;
                return Disposable.Create(() => _data.Unloaded -= h);
            });
        }
    }
    /// <summary>
    /// Control-level double click; unlike filtering MouseLeftButtonDown on e.ClickCount equal to 2,
    /// this fires for any button.
    /// </summary>
    public IObservable<MouseButtonEventArgs> MouseDoubleClick
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.MouseDoubleClick += h;
                return Disposable.Create(() => _data.MouseDoubleClick -= h);
            });
        }
    }
    /// <summary>
    /// Tunnelling form of MouseDoubleClick.
    /// </summary>
    public IObservable<MouseButtonEventArgs> PreviewMouseDoubleClick
    {
        get
        {
            return Observable.Create<MouseButtonEventArgs>(eh =>
            {
                MouseButtonEventHandler h = (sender, e) => eh.OnNext(e);
                _data.PreviewMouseDoubleClick += h;
                return Disposable.Create(() => _data.PreviewMouseDoubleClick -= h);
            });
        }
    }
    /// <summary>
    /// Raised when the window becomes the foreground window, paired with Deactivated.
    /// </summary>
    public IObservable<EventArgs> Activated
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.Activated += h;
                return Disposable.Create(() => _data.Activated -= h);
            });
        }
    }
    /// <summary>
    /// Raised after the window has closed; the observable still does not complete, so subscribers
    /// waiting for completion must end their own subscription, for example with TakeUntil on this
    /// stream.
    /// </summary>
    public IObservable<EventArgs> Closed
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.Closed += h;
                return Disposable.Create(() => _data.Closed -= h);
            });
        }
    }
    /// <summary>
    /// Setting e.Cancel to true keeps the window open; because the raise waits for OnNext to
    /// return, the write counts only if the subscriber handles it synchronously rather than after
    /// ObserveOn or a delay.
    /// </summary>
    public IObservable<CancelEventArgs> Closing
    {
        get
        {
            return Observable.Create<CancelEventArgs>(eh =>
            {
                CancelEventHandler h = (sender, e) => eh.OnNext(e);
                _data.Closing += h;
                return Disposable.Create(() => _data.Closing -= h);
            });
        }
    }
    /// <summary>
    /// Raised after the window's content has first been rendered.
    /// </summary>
    public IObservable<EventArgs> ContentRendered
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.ContentRendered += h;
                return Disposable.Create(() => _data.ContentRendered -= h);
            });
        }
    }
    /// <summary>
    /// Raised when the window stops being the foreground window.
    /// </summary>
    public IObservable<EventArgs> Deactivated
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.Deactivated += h;
                return Disposable.Create(() => _data.Deactivated -= h);
            });
        }
    }
    /// <summary>
    /// Carries old and new DPI values, which a subscriber needs to rescale pixel-based measurements
    /// when the window moves between displays.
    /// </summary>
    public IObservable<DpiChangedEventArgs> DpiChanged
    {
        get
        {
            return Observable.Create<DpiChangedEventArgs>(eh =>
            {
                DpiChangedEventHandler h = (sender, e) => eh.OnNext(e);
                _data.DpiChanged += h;
                return Disposable.Create(() => _data.DpiChanged -= h);
            });
        }
    }
    /// <summary>
    /// Plain EventHandler; read the window's Left and Top inside OnNext to get the new position,
    /// since the arguments carry none.
    /// </summary>
    public IObservable<EventArgs> LocationChanged
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.LocationChanged += h;
                return Disposable.Create(() => _data.LocationChanged -= h);
            });
        }
    }
    /// <summary>
    /// Raised when the window's native handle exists, the earliest point at which handle-based
    /// setup is possible.
    /// </summary>
    public IObservable<EventArgs> SourceInitialized
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.SourceInitialized += h;
                return Disposable.Create(() => _data.SourceInitialized -= h);
            });
        }
    }
    /// <summary>
    /// The arguments are empty; read the window's WindowState inside OnNext to learn the new state.
    /// </summary>
    public IObservable<EventArgs> StateChanged
    {
        get
        {
            return Observable.Create<EventArgs>(eh =>
            {
                EventHandler h = (sender, e) => eh.OnNext(e);
                _data.StateChanged += h;
                return Disposable.Create(() => _data.StateChanged -= h);
            });
        }
    }
    /// <summary>
    /// The event uses PropertyChangedCallback, whose first argument is a DependencyObject rather
    /// than an object sender, so the element is kept alongside the change arguments in a named
    /// tuple.
    /// </summary>
    public IObservable<(DependencyObject Sender, DependencyPropertyChangedEventArgs EventArgs)> IsGlassActiveChanged
    {
        get
        {
            // The tuple built here is unnamed, but tuple element names are not part of the type's
            // identity, so it converts to the named tuple type of the property without a cast.
            return Observable.Create<(DependencyObject, DependencyPropertyChangedEventArgs)>(eh =>
            {
                // Packs both callback arguments into one value per change, so OnNext still takes a
                // single element.
                PropertyChangedCallback h = (d, e) => eh.OnNext((d, e));
                _data.IsGlassActiveChanged += h;
                return Disposable.Create(() => _data.IsGlassActiveChanged -= h);
            });
        }
    }
    /// <summary>
    /// Forwards the window's resize-grip mouse events with their specific argument type.
    /// </summary>
    public IObservable<ReSizeGripMouseEventArgs> ReSizeGripMouseEvent
    {
        get
        {
            return Observable.Create<ReSizeGripMouseEventArgs>(eh =>
            {
                // The delegate type is nested in ChromelessWindow, so it must be qualified by that
                // class name, unlike the handler types of the other events.
                ChromelessWindow.ReSizeGripMouseEventHandler h = (sender, e) => eh.OnNext(e);
                _data.ReSizeGripMouseEvent += h;
                return Disposable.Create(() => _data.ReSizeGripMouseEvent -= h);
            });
        }
    }
}
