/*
 * Turns every event of one AboutView instance into an Rx observable sequence, one read-only
 * property per event. Reading a property does nothing to the view; each getter returns a new
 * Observable.Create sequence, and only Subscribe attaches a handler, which forwards each event
 * argument to that subscriber through OnNext. Disposing the subscription detaches that same
 * handler. No sequence ever calls OnCompleted or OnError, so disposal is the only way a
 * subscription ends and releases the view's hold on the observer. The view passed to the
 * constructor is the only state the properties share.
 */
using System;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Shared;

namespace LorbeLix;

/// <summary>
/// Keeps no per-subscription state of its own; each subscription lives in its own closure. One
/// instance can therefore serve any number of subscribers at once, and reading a property twice
/// yields two independent sequences that each attach their own handler.
/// </summary>
internal class RxAboutViewEvents
{
    /// <summary>
    /// The view whose events are bridged. It is fixed for the life of the instance and is read
    /// inside every Create lambda at Subscribe time, not when a property is read.
    /// </summary>
    private readonly AboutView _data;
    /// <summary>
    /// There is no null check. A null view is accepted here and only fails with a
    /// NullReferenceException when some sequence is first subscribed.
    /// </summary>
    public RxAboutViewEvents(AboutView data)
    {
        _data = data;
    }
    /// <summary>
    /// Inside the lambda, the name DragEnter binds to the local function declared below, not to
    /// this property, so += attaches a plain event handler. Each Subscribe call creates a new
    /// delegate that captures that call's obs, so the matching -= in the same closure removes
    /// exactly this subscriber's handler and leaves other subscribers attached.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> DragEnter => Observable.Create<DragEventArgs>(obs =>
    {
                // Attaching happens per Subscribe, so two subscribers add two handlers and each
                // raised event reaches both, in the order they were attached.
                _data.DragEnter += DragEnter;
        // The action given to Disposable.Create runs only once, so disposing the same subscription
        // repeatedly does not try to remove the handler again.
        return Disposable.Create(() => _data.DragEnter -= DragEnter);
        // It is declared after its use, which is legal because a local function is in scope across
        // its whole block. The sender is dropped, and only the argument object is pushed,
        // synchronously on the thread that raises the event.
        void DragEnter(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// DragEventArgs is passed by reference, so subscribers see the very instance WPF is routing.
    /// Setting Effects or Handled inside OnNext affects the drag only while the callback stays
    /// synchronous; an ObserveOn or Delay would run it after the event has returned.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> DragLeave => Observable.Create<DragEventArgs>(obs =>
    {
                _data.DragLeave += DragLeave;
        return Disposable.Create(() => _data.DragLeave -= DragLeave);
        void DragLeave(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised again and again while a drag moves over the view, giving one OnNext per raise.
    /// Operators such as Throttle or Sample reduce the load, but they also lose the chance to set
    /// Effects on the live argument.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> DragOver => Observable.Create<DragEventArgs>(obs =>
    {
                _data.DragOver += DragOver;
        return Disposable.Create(() => _data.DragOver -= DragOver);
        void DragOver(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// The dropped payload is read from the pushed argument's Data. The sequence does not complete
    /// after a drop, so a one-shot consumer needs Take(1) or explicit disposal.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> Drop => Observable.Create<DragEventArgs>(obs =>
    {
                _data.Drop += Drop;
        return Disposable.Create(() => _data.Drop -= Drop);
        void Drop(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// DependencyPropertyChangedEventArgs is a struct, so each OnNext carries a copy. OldValue and
    /// NewValue arrive boxed as object and must be cast, here to bool.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> FocusableChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.FocusableChanged += FocusableChanged;
        return Disposable.Create(() => _data.FocusableChanged -= FocusableChanged);
        void FocusableChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised on the drag source. A subscriber that sets UseDefaultCursors to false and Handled to
    /// true must do so inside OnNext, because WPF reads those values as soon as the handlers
    /// return.
    /// </summary>
    public IObservable<global::System.Windows.GiveFeedbackEventArgs> GiveFeedback => Observable.Create<GiveFeedbackEventArgs>(obs =>
    {
                _data.GiveFeedback += GiveFeedback;
        return Disposable.Create(() => _data.GiveFeedback -= GiveFeedback);
        void GiveFeedback(object sender, GiveFeedbackEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Delivered as a base RoutedEventArgs. Because the event bubbles, OriginalSource names the
    /// element that actually took focus, which may be a child of the view.
    /// </summary>
    public IObservable<global::System.Windows.RoutedEventArgs> GotFocus => Observable.Create<RoutedEventArgs>(obs =>
    {
                _data.GotFocus += GotFocus;
        return Disposable.Create(() => _data.GotFocus -= GotFocus);
        void GotFocus(object sender, RoutedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// System.Windows.Input has no using directive in this file, so its types are written with
    /// their full names here and below. OldFocus and NewFocus on the argument give both ends of the
    /// focus move.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyboardFocusChangedEventArgs> GotKeyboardFocus => Observable.Create<global::System.Windows.Input.KeyboardFocusChangedEventArgs>(obs =>
    {
                _data.GotKeyboardFocus += GotKeyboardFocus;
        return Disposable.Create(() => _data.GotKeyboardFocus -= GotKeyboardFocus);
        void GotKeyboardFocus(object sender, global::System.Windows.Input.KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Being routed, this also arrives when an element inside the view captures the mouse. It is
    /// paired with LostMouseCapture only by meaning; the two are separate sequences with separate
    /// subscriptions.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseEventArgs> GotMouseCapture => Observable.Create<global::System.Windows.Input.MouseEventArgs>(obs =>
    {
                _data.GotMouseCapture += GotMouseCapture;
        return Disposable.Create(() => _data.GotMouseCapture -= GotMouseCapture);
        void GotMouseCapture(object sender, global::System.Windows.Input.MouseEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Same bridge for stylus capture. The argument's StylusDevice tells which pen took the
    /// capture.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> GotStylusCapture => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.GotStylusCapture += GotStylusCapture;
        return Disposable.Create(() => _data.GotStylusCapture -= GotStylusCapture);
        void GotStylusCapture(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// TouchEventArgs.TouchDevice identifies the captured contact. With several fingers down,
    /// several of these can arrive before any LostTouchCapture.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> GotTouchCapture => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.GotTouchCapture += GotTouchCapture;
        return Disposable.Create(() => _data.GotTouchCapture -= GotTouchCapture);
        void GotTouchCapture(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// A plain CLR event rather than a routed one, so there is no Handled flag to set. It follows
    /// the effective value, which also changes when a parent becomes disabled.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsEnabledChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsEnabledChanged += IsEnabledChanged;
        return Disposable.Create(() => _data.IsEnabledChanged -= IsEnabledChanged);
        void IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Reports changes of hit-test visibility; NewValue false means the view no longer receives
    /// mouse input through hit testing.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsHitTestVisibleChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsHitTestVisibleChanged += IsHitTestVisibleChanged;
        return Disposable.Create(() => _data.IsHitTestVisibleChanged -= IsHitTestVisibleChanged);
        void IsHitTestVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tracks keyboard focus on the view itself only. Compare IsKeyboardFocusWithinChanged, which
    /// also counts descendants.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsKeyboardFocusedChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsKeyboardFocusedChanged += IsKeyboardFocusedChanged;
        return Disposable.Create(() => _data.IsKeyboardFocusedChanged -= IsKeyboardFocusedChanged);
        void IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// True while the view or any descendant holds keyboard focus. Moving focus between two
    /// children therefore fires nothing here, because the value stays true.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsKeyboardFocusWithinChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsKeyboardFocusWithinChanged += IsKeyboardFocusWithinChanged;
        return Disposable.Create(() => _data.IsKeyboardFocusWithinChanged -= IsKeyboardFocusWithinChanged);
        void IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tracks mouse capture held by the view itself; capture by a child shows up only in
    /// IsMouseCaptureWithinChanged.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsMouseCapturedChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsMouseCapturedChanged += IsMouseCapturedChanged;
        return Disposable.Create(() => _data.IsMouseCapturedChanged -= IsMouseCapturedChanged);
        void IsMouseCapturedChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Covers capture anywhere in the view's subtree, so it stays true while capture moves between
    /// descendants.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsMouseCaptureWithinChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsMouseCaptureWithinChanged += IsMouseCaptureWithinChanged;
        return Disposable.Create(() => _data.IsMouseCaptureWithinChanged -= IsMouseCaptureWithinChanged);
        void IsMouseCaptureWithinChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// True only while the pointer is over the view and not over a child element; entering a child
    /// flips it to false.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsMouseDirectlyOverChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsMouseDirectlyOverChanged += IsMouseDirectlyOverChanged;
        return Disposable.Create(() => _data.IsMouseDirectlyOverChanged -= IsMouseDirectlyOverChanged);
        void IsMouseDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Stylus counterpart of IsMouseCapturedChanged, limited to capture by the view itself.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsStylusCapturedChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsStylusCapturedChanged += IsStylusCapturedChanged;
        return Disposable.Create(() => _data.IsStylusCapturedChanged -= IsStylusCapturedChanged);
        void IsStylusCapturedChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Stylus counterpart of IsMouseCaptureWithinChanged, covering the whole subtree.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsStylusCaptureWithinChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsStylusCaptureWithinChanged += IsStylusCaptureWithinChanged;
        return Disposable.Create(() => _data.IsStylusCaptureWithinChanged -= IsStylusCaptureWithinChanged);
        void IsStylusCaptureWithinChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Stylus counterpart of IsMouseDirectlyOverChanged; children hide the view from this flag.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsStylusDirectlyOverChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsStylusDirectlyOverChanged += IsStylusDirectlyOverChanged;
        return Disposable.Create(() => _data.IsStylusDirectlyOverChanged -= IsStylusDirectlyOverChanged);
        void IsStylusDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// NewValue becomes true only once the view is in a displayed visual tree, which can be later
    /// than Loaded. Hiding an ancestor also turns it false.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> IsVisibleChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.IsVisibleChanged += IsVisibleChanged;
        return Disposable.Create(() => _data.IsVisibleChanged -= IsVisibleChanged);
        void IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// With Alt held, Key reports Key.System and the real key sits in SystemKey, so filters should
    /// check both. Setting Handled inside OnNext stops outer bubbling handlers from seeing the key.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyEventArgs> KeyDown => Observable.Create<global::System.Windows.Input.KeyEventArgs>(obs =>
    {
                _data.KeyDown += KeyDown;
        return Disposable.Create(() => _data.KeyDown -= KeyDown);
        void KeyDown(object sender, global::System.Windows.Input.KeyEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Paired with KeyDown only by the caller. A key pressed elsewhere and released over the view
    /// yields a KeyUp with no matching KeyDown here.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyEventArgs> KeyUp => Observable.Create<global::System.Windows.Input.KeyEventArgs>(obs =>
    {
                _data.KeyUp += KeyUp;
        return Disposable.Create(() => _data.KeyUp -= KeyUp);
        void KeyUp(object sender, global::System.Windows.Input.KeyEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Typed as EventArgs because the event uses a plain EventHandler. WPF raises it after any
    /// layout pass on the dispatcher, not just the view's, so expect many more items than the
    /// view's own size changes.
    /// </summary>
    public IObservable<EventArgs> LayoutUpdated => Observable.Create<EventArgs>(obs =>
    {
                _data.LayoutUpdated += LayoutUpdated;
        return Disposable.Create(() => _data.LayoutUpdated -= LayoutUpdated);
        void LayoutUpdated(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Logical-focus counterpart of GotFocus; it bubbles, so it also reports children losing focus.
    /// </summary>
    public IObservable<global::System.Windows.RoutedEventArgs> LostFocus => Observable.Create<RoutedEventArgs>(obs =>
    {
                _data.LostFocus += LostFocus;
        return Disposable.Create(() => _data.LostFocus -= LostFocus);
        void LostFocus(object sender, RoutedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// OldFocus is the element losing focus and NewFocus the one gaining it; NewFocus can be null
    /// when focus leaves the window.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyboardFocusChangedEventArgs> LostKeyboardFocus => Observable.Create<global::System.Windows.Input.KeyboardFocusChangedEventArgs>(obs =>
    {
                _data.LostKeyboardFocus += LostKeyboardFocus;
        return Disposable.Create(() => _data.LostKeyboardFocus -= LostKeyboardFocus);
        void LostKeyboardFocus(object sender, global::System.Windows.Input.KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Arrives when capture is released explicitly or taken away, for example by another element
    /// capturing.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseEventArgs> LostMouseCapture => Observable.Create<global::System.Windows.Input.MouseEventArgs>(obs =>
    {
                _data.LostMouseCapture += LostMouseCapture;
        return Disposable.Create(() => _data.LostMouseCapture -= LostMouseCapture);
        void LostMouseCapture(object sender, global::System.Windows.Input.MouseEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Stylus counterpart of LostMouseCapture.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> LostStylusCapture => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.LostStylusCapture += LostStylusCapture;
        return Disposable.Create(() => _data.LostStylusCapture -= LostStylusCapture);
        void LostStylusCapture(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// One item per released contact; TouchDevice tells which finger let go.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> LostTouchCapture => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.LostTouchCapture += LostTouchCapture;
        return Disposable.Create(() => _data.LostTouchCapture -= LostTouchCapture);
        void LostTouchCapture(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Only raised when manipulation is enabled on an element in the route. BoundaryFeedback gives
    /// the overshoot, and setting Handled suppresses the default window bounce.
    /// </summary>
    public IObservable<global::System.Windows.Input.ManipulationBoundaryFeedbackEventArgs> ManipulationBoundaryFeedback => Observable.Create<global::System.Windows.Input.ManipulationBoundaryFeedbackEventArgs>(obs =>
    {
                _data.ManipulationBoundaryFeedback += ManipulationBoundaryFeedback;
        return Disposable.Create(() => _data.ManipulationBoundaryFeedback -= ManipulationBoundaryFeedback);
        void ManipulationBoundaryFeedback(object sender, global::System.Windows.Input.ManipulationBoundaryFeedbackEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Final totals of the gesture are in TotalManipulation, and FinalVelocities gives the speed at
    /// release.
    /// </summary>
    public IObservable<global::System.Windows.Input.ManipulationCompletedEventArgs> ManipulationCompleted => Observable.Create<global::System.Windows.Input.ManipulationCompletedEventArgs>(obs =>
    {
                _data.ManipulationCompleted += ManipulationCompleted;
        return Disposable.Create(() => _data.ManipulationCompleted -= ManipulationCompleted);
        void ManipulationCompleted(object sender, global::System.Windows.Input.ManipulationCompletedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Runs many times per gesture. DeltaManipulation is the change since the previous item and
    /// CumulativeManipulation the total so far; calling Complete on the argument ends the gesture
    /// from inside OnNext.
    /// </summary>
    public IObservable<global::System.Windows.Input.ManipulationDeltaEventArgs> ManipulationDelta => Observable.Create<global::System.Windows.Input.ManipulationDeltaEventArgs>(obs =>
    {
                _data.ManipulationDelta += ManipulationDelta;
        return Disposable.Create(() => _data.ManipulationDelta -= ManipulationDelta);
        void ManipulationDelta(object sender, global::System.Windows.Input.ManipulationDeltaEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Deceleration settings must be assigned on the argument inside OnNext. Set later, they have
    /// no effect, because inertia starts as soon as the handlers return.
    /// </summary>
    public IObservable<global::System.Windows.Input.ManipulationInertiaStartingEventArgs> ManipulationInertiaStarting => Observable.Create<global::System.Windows.Input.ManipulationInertiaStartingEventArgs>(obs =>
    {
                _data.ManipulationInertiaStarting += ManipulationInertiaStarting;
        return Disposable.Create(() => _data.ManipulationInertiaStarting -= ManipulationInertiaStarting);
        void ManipulationInertiaStarting(object sender, global::System.Windows.Input.ManipulationInertiaStartingEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised once the first contact moves enough to count as a manipulation; Origin gives the
    /// starting point.
    /// </summary>
    public IObservable<global::System.Windows.Input.ManipulationStartedEventArgs> ManipulationStarted => Observable.Create<global::System.Windows.Input.ManipulationStartedEventArgs>(obs =>
    {
                _data.ManipulationStarted += ManipulationStarted;
        return Disposable.Create(() => _data.ManipulationStarted -= ManipulationStarted);
        void ManipulationStarted(object sender, global::System.Windows.Input.ManipulationStartedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Mode and ManipulationContainer are configured here and must be set synchronously, since
    /// these handlers run before any delta is computed.
    /// </summary>
    public IObservable<global::System.Windows.Input.ManipulationStartingEventArgs> ManipulationStarting => Observable.Create<global::System.Windows.Input.ManipulationStartingEventArgs>(obs =>
    {
                _data.ManipulationStarting += ManipulationStarting;
        return Disposable.Create(() => _data.ManipulationStarting -= ManipulationStarting);
        void ManipulationStarting(object sender, global::System.Windows.Input.ManipulationStartingEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Covers every mouse button; ChangedButton says which one. Subscribers that need only the left
    /// or right button can use the dedicated sequences and skip filtering.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseDown => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseDown += MouseDown;
        return Disposable.Create(() => _data.MouseDown -= MouseDown);
        void MouseDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// A direct event raised on the view itself, not bubbled up from children, so entering a child
    /// after entering the view produces nothing further here.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseEventArgs> MouseEnter => Observable.Create<global::System.Windows.Input.MouseEventArgs>(obs =>
    {
                _data.MouseEnter += MouseEnter;
        return Disposable.Create(() => _data.MouseEnter -= MouseEnter);
        void MouseEnter(object sender, global::System.Windows.Input.MouseEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Direct like MouseEnter. Moving onto a child does not count as leaving the view.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseEventArgs> MouseLeave => Observable.Create<global::System.Windows.Input.MouseEventArgs>(obs =>
    {
                _data.MouseLeave += MouseLeave;
        return Disposable.Create(() => _data.MouseLeave -= MouseLeave);
        void MouseLeave(object sender, global::System.Windows.Input.MouseEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// ClickCount counts rapid presses: 1 for a single press and 2 on the second press of a double
    /// click, so Where(e =&gt; e.ClickCount == 2) yields double clicks.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseLeftButtonDown => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseLeftButtonDown += MouseLeftButtonDown;
        return Disposable.Create(() => _data.MouseLeftButtonDown -= MouseLeftButtonDown);
        void MouseLeftButtonDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Left-button release; it can arrive without a matching press if the button went down outside
    /// the view and the mouse is not captured.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseLeftButtonUp => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseLeftButtonUp += MouseLeftButtonUp;
        return Disposable.Create(() => _data.MouseLeftButtonUp -= MouseLeftButtonUp);
        void MouseLeftButtonUp(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// One item for every pointer movement over the view. GetPosition on the argument converts the
    /// point to the coordinate space of any element passed in.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseEventArgs> MouseMove => Observable.Create<global::System.Windows.Input.MouseEventArgs>(obs =>
    {
                _data.MouseMove += MouseMove;
        return Disposable.Create(() => _data.MouseMove -= MouseMove);
        void MouseMove(object sender, global::System.Windows.Input.MouseEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Right-button counterpart of MouseLeftButtonDown, with the same ClickCount behaviour.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseRightButtonDown => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseRightButtonDown += MouseRightButtonDown;
        return Disposable.Create(() => _data.MouseRightButtonDown -= MouseRightButtonDown);
        void MouseRightButtonDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Right-button release. Whether a context menu then opens is decided through
    /// ContextMenuOpening, not here.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseRightButtonUp => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseRightButtonUp += MouseRightButtonUp;
        return Disposable.Create(() => _data.MouseRightButtonUp -= MouseRightButtonUp);
        void MouseRightButtonUp(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Generic release for any button; ChangedButton and ButtonState describe it.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseUp => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseUp += MouseUp;
        return Disposable.Create(() => _data.MouseUp -= MouseUp);
        void MouseUp(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Delta is positive when the wheel rolls away from the user and is usually a multiple of 120
    /// per notch, so Delta / 120 gives the notch count: 240 gives 2 and -120 gives -1.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseWheelEventArgs> MouseWheel => Observable.Create<global::System.Windows.Input.MouseWheelEventArgs>(obs =>
    {
                _data.MouseWheel += MouseWheel;
        return Disposable.Create(() => _data.MouseWheel -= MouseWheel);
        void MouseWheel(object sender, global::System.Windows.Input.MouseWheelEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Preview events tunnel from the root down to the target before the bubbling DragEnter.
    /// Subscribers here see the drag first, and setting Handled keeps DragEnter from ordinary
    /// handlers.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> PreviewDragEnter => Observable.Create<DragEventArgs>(obs =>
    {
                _data.PreviewDragEnter += PreviewDragEnter;
        return Disposable.Create(() => _data.PreviewDragEnter -= PreviewDragEnter);
        void PreviewDragEnter(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling counterpart of DragLeave; it shares its argument with the bubbling event, so
    /// changes made here carry over.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> PreviewDragLeave => Observable.Create<DragEventArgs>(obs =>
    {
                _data.PreviewDragLeave += PreviewDragLeave;
        return Disposable.Create(() => _data.PreviewDragLeave -= PreviewDragLeave);
        void PreviewDragLeave(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling DragOver. Setting Effects here fixes the result before any child decides, unless
    /// a later handler changes it.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> PreviewDragOver => Observable.Create<DragEventArgs>(obs =>
    {
                _data.PreviewDragOver += PreviewDragOver;
        return Disposable.Create(() => _data.PreviewDragOver -= PreviewDragOver);
        void PreviewDragOver(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling Drop. Marking it handled means controls inside the view never receive the drop
    /// through normal handlers.
    /// </summary>
    public IObservable<global::System.Windows.DragEventArgs> PreviewDrop => Observable.Create<DragEventArgs>(obs =>
    {
                _data.PreviewDrop += PreviewDrop;
        return Disposable.Create(() => _data.PreviewDrop -= PreviewDrop);
        void PreviewDrop(object sender, DragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling GiveFeedback; the same synchronous rule applies to UseDefaultCursors and Handled.
    /// </summary>
    public IObservable<global::System.Windows.GiveFeedbackEventArgs> PreviewGiveFeedback => Observable.Create<GiveFeedbackEventArgs>(obs =>
    {
                _data.PreviewGiveFeedback += PreviewGiveFeedback;
        return Disposable.Create(() => _data.PreviewGiveFeedback -= PreviewGiveFeedback);
        void PreviewGiveFeedback(object sender, GiveFeedbackEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Setting Handled inside OnNext cancels the focus move before it happens, so keyboard focus
    /// stays where it was.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyboardFocusChangedEventArgs> PreviewGotKeyboardFocus => Observable.Create<global::System.Windows.Input.KeyboardFocusChangedEventArgs>(obs =>
    {
                _data.PreviewGotKeyboardFocus += PreviewGotKeyboardFocus;
        return Disposable.Create(() => _data.PreviewGotKeyboardFocus -= PreviewGotKeyboardFocus);
        void PreviewGotKeyboardFocus(object sender, global::System.Windows.Input.KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnels before KeyDown, which makes it the place to intercept keys such as Tab or the arrows
    /// before child controls consume them.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyEventArgs> PreviewKeyDown => Observable.Create<global::System.Windows.Input.KeyEventArgs>(obs =>
    {
                _data.PreviewKeyDown += PreviewKeyDown;
        return Disposable.Create(() => _data.PreviewKeyDown -= PreviewKeyDown);
        void PreviewKeyDown(object sender, global::System.Windows.Input.KeyEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling KeyUp; handling it hides the release from KeyUp subscribers.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyEventArgs> PreviewKeyUp => Observable.Create<global::System.Windows.Input.KeyEventArgs>(obs =>
    {
                _data.PreviewKeyUp += PreviewKeyUp;
        return Disposable.Create(() => _data.PreviewKeyUp -= PreviewKeyUp);
        void PreviewKeyUp(object sender, global::System.Windows.Input.KeyEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Handled here keeps focus on the current element, for example to block leaving a field whose
    /// input is still invalid.
    /// </summary>
    public IObservable<global::System.Windows.Input.KeyboardFocusChangedEventArgs> PreviewLostKeyboardFocus => Observable.Create<global::System.Windows.Input.KeyboardFocusChangedEventArgs>(obs =>
    {
                _data.PreviewLostKeyboardFocus += PreviewLostKeyboardFocus;
        return Disposable.Create(() => _data.PreviewLostKeyboardFocus -= PreviewLostKeyboardFocus);
        void PreviewLostKeyboardFocus(object sender, global::System.Windows.Input.KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling MouseDown. It reaches subscribers even when a child would later mark the bubbling
    /// event handled.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseDown => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseDown += PreviewMouseDown;
        return Disposable.Create(() => _data.PreviewMouseDown -= PreviewMouseDown);
        void PreviewMouseDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling left press. Buttons and similar controls mark the bubbling version handled, so
    /// this is often the only press that reaches the view.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseLeftButtonDown => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseLeftButtonDown += PreviewMouseLeftButtonDown;
        return Disposable.Create(() => _data.PreviewMouseLeftButtonDown -= PreviewMouseLeftButtonDown);
        void PreviewMouseLeftButtonDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling left release, with the same reason to prefer it over the bubbling one.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseLeftButtonUp => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseLeftButtonUp += PreviewMouseLeftButtonUp;
        return Disposable.Create(() => _data.PreviewMouseLeftButtonUp -= PreviewMouseLeftButtonUp);
        void PreviewMouseLeftButtonUp(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling MouseMove; it fires as often as MouseMove, so keep the work inside OnNext light.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseEventArgs> PreviewMouseMove => Observable.Create<global::System.Windows.Input.MouseEventArgs>(obs =>
    {
                _data.PreviewMouseMove += PreviewMouseMove;
        return Disposable.Create(() => _data.PreviewMouseMove -= PreviewMouseMove);
        void PreviewMouseMove(object sender, global::System.Windows.Input.MouseEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling right press.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseRightButtonDown => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseRightButtonDown += PreviewMouseRightButtonDown;
        return Disposable.Create(() => _data.PreviewMouseRightButtonDown -= PreviewMouseRightButtonDown);
        void PreviewMouseRightButtonDown(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling right release.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseRightButtonUp => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseRightButtonUp += PreviewMouseRightButtonUp;
        return Disposable.Create(() => _data.PreviewMouseRightButtonUp -= PreviewMouseRightButtonUp);
        void PreviewMouseRightButtonUp(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling generic release for any button.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseUp => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseUp += PreviewMouseUp;
        return Disposable.Create(() => _data.PreviewMouseUp -= PreviewMouseUp);
        void PreviewMouseUp(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling wheel event. Handling it stops scroll viewers inside the view from scrolling.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseWheelEventArgs> PreviewMouseWheel => Observable.Create<global::System.Windows.Input.MouseWheelEventArgs>(obs =>
    {
                _data.PreviewMouseWheel += PreviewMouseWheel;
        return Disposable.Create(() => _data.PreviewMouseWheel -= PreviewMouseWheel);
        void PreviewMouseWheel(object sender, global::System.Windows.Input.MouseWheelEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised on the drag source. Setting Action to Cancel or Drop and marking it handled inside
    /// OnNext decides the drag, for example cancelling when EscapePressed is true.
    /// </summary>
    public IObservable<global::System.Windows.QueryContinueDragEventArgs> PreviewQueryContinueDrag => Observable.Create<QueryContinueDragEventArgs>(obs =>
    {
                _data.PreviewQueryContinueDrag += PreviewQueryContinueDrag;
        return Disposable.Create(() => _data.PreviewQueryContinueDrag -= PreviewQueryContinueDrag);
        void PreviewQueryContinueDrag(object sender, QueryContinueDragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling stylus button press; StylusButton names the barrel button involved.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusButtonEventArgs> PreviewStylusButtonDown => Observable.Create<global::System.Windows.Input.StylusButtonEventArgs>(obs =>
    {
                _data.PreviewStylusButtonDown += PreviewStylusButtonDown;
        return Disposable.Create(() => _data.PreviewStylusButtonDown -= PreviewStylusButtonDown);
        void PreviewStylusButtonDown(object sender, global::System.Windows.Input.StylusButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling stylus button release.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusButtonEventArgs> PreviewStylusButtonUp => Observable.Create<global::System.Windows.Input.StylusButtonEventArgs>(obs =>
    {
                _data.PreviewStylusButtonUp += PreviewStylusButtonUp;
        return Disposable.Create(() => _data.PreviewStylusButtonUp -= PreviewStylusButtonUp);
        void PreviewStylusButtonUp(object sender, global::System.Windows.Input.StylusButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling pen contact; TapCount plays the role that ClickCount plays for the mouse.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusDownEventArgs> PreviewStylusDown => Observable.Create<global::System.Windows.Input.StylusDownEventArgs>(obs =>
    {
                _data.PreviewStylusDown += PreviewStylusDown;
        return Disposable.Create(() => _data.PreviewStylusDown -= PreviewStylusDown);
        void PreviewStylusDown(object sender, global::System.Windows.Input.StylusDownEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling hover movement while the pen is above the surface without touching it.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> PreviewStylusInAirMove => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.PreviewStylusInAirMove += PreviewStylusInAirMove;
        return Disposable.Create(() => _data.PreviewStylusInAirMove -= PreviewStylusInAirMove);
        void PreviewStylusInAirMove(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling notice that a pen has come within detection range.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> PreviewStylusInRange => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.PreviewStylusInRange += PreviewStylusInRange;
        return Disposable.Create(() => _data.PreviewStylusInRange -= PreviewStylusInRange);
        void PreviewStylusInRange(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling pen movement while in contact.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> PreviewStylusMove => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.PreviewStylusMove += PreviewStylusMove;
        return Disposable.Create(() => _data.PreviewStylusMove -= PreviewStylusMove);
        void PreviewStylusMove(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling notice that the pen has left detection range.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> PreviewStylusOutOfRange => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.PreviewStylusOutOfRange += PreviewStylusOutOfRange;
        return Disposable.Create(() => _data.PreviewStylusOutOfRange -= PreviewStylusOutOfRange);
        void PreviewStylusOutOfRange(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// SystemGesture on the argument names the recognised gesture, such as a tap or a drag.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusSystemGestureEventArgs> PreviewStylusSystemGesture => Observable.Create<global::System.Windows.Input.StylusSystemGestureEventArgs>(obs =>
    {
                _data.PreviewStylusSystemGesture += PreviewStylusSystemGesture;
        return Disposable.Create(() => _data.PreviewStylusSystemGesture -= PreviewStylusSystemGesture);
        void PreviewStylusSystemGesture(object sender, global::System.Windows.Input.StylusSystemGestureEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling pen lift.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> PreviewStylusUp => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.PreviewStylusUp += PreviewStylusUp;
        return Disposable.Create(() => _data.PreviewStylusUp -= PreviewStylusUp);
        void PreviewStylusUp(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Text holds the composed text, which can be longer than one character under an input method
    /// editor. Handled here keeps it from TextInput and from text controls, a common way to filter
    /// typed characters.
    /// </summary>
    public IObservable<global::System.Windows.Input.TextCompositionEventArgs> PreviewTextInput => Observable.Create<global::System.Windows.Input.TextCompositionEventArgs>(obs =>
    {
                _data.PreviewTextInput += PreviewTextInput;
        return Disposable.Create(() => _data.PreviewTextInput -= PreviewTextInput);
        void PreviewTextInput(object sender, global::System.Windows.Input.TextCompositionEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling touch contact. Touch that stays unhandled is promoted to mouse events, so a
    /// subscriber that handles it also suppresses the promoted mouse input.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> PreviewTouchDown => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.PreviewTouchDown += PreviewTouchDown;
        return Disposable.Create(() => _data.PreviewTouchDown -= PreviewTouchDown);
        void PreviewTouchDown(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling touch movement, one item per contact update.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> PreviewTouchMove => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.PreviewTouchMove += PreviewTouchMove;
        return Disposable.Create(() => _data.PreviewTouchMove -= PreviewTouchMove);
        void PreviewTouchMove(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling touch lift.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> PreviewTouchUp => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.PreviewTouchUp += PreviewTouchUp;
        return Disposable.Create(() => _data.PreviewTouchUp -= PreviewTouchUp);
        void PreviewTouchUp(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling counterpart of PreviewQueryContinueDrag; KeyStates on the argument shows which
    /// buttons and modifier keys are still held.
    /// </summary>
    public IObservable<global::System.Windows.QueryContinueDragEventArgs> QueryContinueDrag => Observable.Create<QueryContinueDragEventArgs>(obs =>
    {
                _data.QueryContinueDrag += QueryContinueDrag;
        return Disposable.Create(() => _data.QueryContinueDrag -= QueryContinueDrag);
        void QueryContinueDrag(object sender, QueryContinueDragEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// A subscriber chooses the pointer by assigning Cursor and setting Handled inside OnNext.
    /// Without Handled, WPF keeps asking further along the route.
    /// </summary>
    public IObservable<global::System.Windows.Input.QueryCursorEventArgs> QueryCursor => Observable.Create<global::System.Windows.Input.QueryCursorEventArgs>(obs =>
    {
                _data.QueryCursor += QueryCursor;
        return Disposable.Create(() => _data.QueryCursor -= QueryCursor);
        void QueryCursor(object sender, global::System.Windows.Input.QueryCursorEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling stylus button press.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusButtonEventArgs> StylusButtonDown => Observable.Create<global::System.Windows.Input.StylusButtonEventArgs>(obs =>
    {
                _data.StylusButtonDown += StylusButtonDown;
        return Disposable.Create(() => _data.StylusButtonDown -= StylusButtonDown);
        void StylusButtonDown(object sender, global::System.Windows.Input.StylusButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling stylus button release.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusButtonEventArgs> StylusButtonUp => Observable.Create<global::System.Windows.Input.StylusButtonEventArgs>(obs =>
    {
                _data.StylusButtonUp += StylusButtonUp;
        return Disposable.Create(() => _data.StylusButtonUp -= StylusButtonUp);
        void StylusButtonUp(object sender, global::System.Windows.Input.StylusButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling pen contact; like MouseDown, children may handle it before it reaches the view.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusDownEventArgs> StylusDown => Observable.Create<global::System.Windows.Input.StylusDownEventArgs>(obs =>
    {
                _data.StylusDown += StylusDown;
        return Disposable.Create(() => _data.StylusDown -= StylusDown);
        void StylusDown(object sender, global::System.Windows.Input.StylusDownEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Stylus counterpart of MouseEnter, raised on the view only.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusEnter => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusEnter += StylusEnter;
        return Disposable.Create(() => _data.StylusEnter -= StylusEnter);
        void StylusEnter(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling hover movement of a pen above the surface.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusInAirMove => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusInAirMove += StylusInAirMove;
        return Disposable.Create(() => _data.StylusInAirMove -= StylusInAirMove);
        void StylusInAirMove(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling notice of a pen entering detection range.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusInRange => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusInRange += StylusInRange;
        return Disposable.Create(() => _data.StylusInRange -= StylusInRange);
        void StylusInRange(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Stylus counterpart of MouseLeave.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusLeave => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusLeave += StylusLeave;
        return Disposable.Create(() => _data.StylusLeave -= StylusLeave);
        void StylusLeave(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling pen movement while in contact.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusMove => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusMove += StylusMove;
        return Disposable.Create(() => _data.StylusMove -= StylusMove);
        void StylusMove(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling notice of a pen leaving detection range.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusOutOfRange => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusOutOfRange += StylusOutOfRange;
        return Disposable.Create(() => _data.StylusOutOfRange -= StylusOutOfRange);
        void StylusOutOfRange(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling system gesture; the same SystemGesture value as the preview version.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusSystemGestureEventArgs> StylusSystemGesture => Observable.Create<global::System.Windows.Input.StylusSystemGestureEventArgs>(obs =>
    {
                _data.StylusSystemGesture += StylusSystemGesture;
        return Disposable.Create(() => _data.StylusSystemGesture -= StylusSystemGesture);
        void StylusSystemGesture(object sender, global::System.Windows.Input.StylusSystemGestureEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling pen lift.
    /// </summary>
    public IObservable<global::System.Windows.Input.StylusEventArgs> StylusUp => Observable.Create<global::System.Windows.Input.StylusEventArgs>(obs =>
    {
                _data.StylusUp += StylusUp;
        return Disposable.Create(() => _data.StylusUp -= StylusUp);
        void StylusUp(object sender, global::System.Windows.Input.StylusEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling counterpart of PreviewTextInput. Text boxes usually mark it handled, so the view
    /// may see nothing for text typed into them.
    /// </summary>
    public IObservable<global::System.Windows.Input.TextCompositionEventArgs> TextInput => Observable.Create<global::System.Windows.Input.TextCompositionEventArgs>(obs =>
    {
                _data.TextInput += TextInput;
        return Disposable.Create(() => _data.TextInput -= TextInput);
        void TextInput(object sender, global::System.Windows.Input.TextCompositionEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling touch contact, subject to the same promotion to mouse input when left unhandled.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> TouchDown => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.TouchDown += TouchDown;
        return Disposable.Create(() => _data.TouchDown -= TouchDown);
        void TouchDown(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised on the view itself when a contact moves onto it.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> TouchEnter => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.TouchEnter += TouchEnter;
        return Disposable.Create(() => _data.TouchEnter -= TouchEnter);
        void TouchEnter(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised when a contact moves off the view or is lifted while over it.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> TouchLeave => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.TouchLeave += TouchLeave;
        return Disposable.Create(() => _data.TouchLeave -= TouchLeave);
        void TouchLeave(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling touch movement; with several fingers down, items interleave across devices.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> TouchMove => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.TouchMove += TouchMove;
        return Disposable.Create(() => _data.TouchMove -= TouchMove);
        void TouchMove(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Bubbling touch lift.
    /// </summary>
    public IObservable<global::System.Windows.Input.TouchEventArgs> TouchUp => Observable.Create<global::System.Windows.Input.TouchEventArgs>(obs =>
    {
                _data.TouchUp += TouchUp;
        return Disposable.Create(() => _data.TouchUp -= TouchUp);
        void TouchUp(object sender, global::System.Windows.Input.TouchEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Arrives as the view's context menu closes; the argument is the same type used for opening.
    /// </summary>
    public IObservable<global::System.Windows.Controls.ContextMenuEventArgs> ContextMenuClosing => Observable.Create<global::System.Windows.Controls.ContextMenuEventArgs>(obs =>
    {
                _data.ContextMenuClosing += ContextMenuClosing;
        return Disposable.Create(() => _data.ContextMenuClosing -= ContextMenuClosing);
        void ContextMenuClosing(object sender, global::System.Windows.Controls.ContextMenuEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Setting Handled inside OnNext stops the menu from opening. CursorLeft and CursorTop give the
    /// pointer position for the request.
    /// </summary>
    public IObservable<global::System.Windows.Controls.ContextMenuEventArgs> ContextMenuOpening => Observable.Create<global::System.Windows.Controls.ContextMenuEventArgs>(obs =>
    {
                _data.ContextMenuOpening += ContextMenuOpening;
        return Disposable.Create(() => _data.ContextMenuOpening -= ContextMenuOpening);
        void ContextMenuOpening(object sender, global::System.Windows.Controls.ContextMenuEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// A plain CLR event. Because DataContext is inherited, a change on a parent fires here too
    /// unless the view sets its own value.
    /// </summary>
    public IObservable<global::System.Windows.DependencyPropertyChangedEventArgs> DataContextChanged => Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
    {
                _data.DataContextChanged += DataContextChanged;
        return Disposable.Create(() => _data.DataContextChanged -= DataContextChanged);
        void DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Create does not replay past events, so if the view is already initialized when Subscribe
    /// runs, this sequence emits nothing.
    /// </summary>
    public IObservable<EventArgs> Initialized => Observable.Create<EventArgs>(obs =>
    {
                _data.Initialized += Initialized;
        return Disposable.Create(() => _data.Initialized -= Initialized);
        void Initialized(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Can be raised more than once, for example when the view is removed from a tree and added
    /// again, so one-time setup should use Take(1).
    /// </summary>
    public IObservable<global::System.Windows.RoutedEventArgs> Loaded => Observable.Create<RoutedEventArgs>(obs =>
    {
                _data.Loaded += Loaded;
        return Disposable.Create(() => _data.Loaded -= Loaded);
        void Loaded(object sender, RoutedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// TargetObject and TargetRect describe what a child asked to show. Setting Handled stops outer
    /// scroll viewers from scrolling to it.
    /// </summary>
    public IObservable<global::System.Windows.RequestBringIntoViewEventArgs> RequestBringIntoView => Observable.Create<RequestBringIntoViewEventArgs>(obs =>
    {
                _data.RequestBringIntoView += RequestBringIntoView;
        return Disposable.Create(() => _data.RequestBringIntoView -= RequestBringIntoView);
        void RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// PreviousSize and NewSize come with WidthChanged and HeightChanged flags; going from 400×300
    /// to 400×350 gives HeightChanged true and WidthChanged false.
    /// </summary>
    public IObservable<global::System.Windows.SizeChangedEventArgs> SizeChanged => Observable.Create<SizeChangedEventArgs>(obs =>
    {
                _data.SizeChanged += SizeChanged;
        return Disposable.Create(() => _data.SizeChanged -= SizeChanged);
        void SizeChanged(object sender, SizeChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Only raised for bindings that set NotifyOnSourceUpdated; without that flag this sequence
    /// stays silent even while bindings write values back.
    /// </summary>
    public IObservable<global::System.Windows.Data.DataTransferEventArgs> SourceUpdated => Observable.Create<global::System.Windows.Data.DataTransferEventArgs>(obs =>
    {
                _data.SourceUpdated += SourceUpdated;
        return Disposable.Create(() => _data.SourceUpdated -= SourceUpdated);
        void SourceUpdated(object sender, global::System.Windows.Data.DataTransferEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Only raised for bindings that set NotifyOnTargetUpdated, after a binding pushes a new value
    /// into its target property.
    /// </summary>
    public IObservable<global::System.Windows.Data.DataTransferEventArgs> TargetUpdated => Observable.Create<global::System.Windows.Data.DataTransferEventArgs>(obs =>
    {
                _data.TargetUpdated += TargetUpdated;
        return Disposable.Create(() => _data.TargetUpdated -= TargetUpdated);
        void TargetUpdated(object sender, global::System.Windows.Data.DataTransferEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Arrives when a tooltip inside the view's route closes.
    /// </summary>
    public IObservable<global::System.Windows.Controls.ToolTipEventArgs> ToolTipClosing => Observable.Create<global::System.Windows.Controls.ToolTipEventArgs>(obs =>
    {
                _data.ToolTipClosing += ToolTipClosing;
        return Disposable.Create(() => _data.ToolTipClosing -= ToolTipClosing);
        void ToolTipClosing(object sender, global::System.Windows.Controls.ToolTipEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Setting Handled inside OnNext stops the tooltip from showing; a subscriber can also set its
    /// content here just before it appears.
    /// </summary>
    public IObservable<global::System.Windows.Controls.ToolTipEventArgs> ToolTipOpening => Observable.Create<global::System.Windows.Controls.ToolTipEventArgs>(obs =>
    {
                _data.ToolTipOpening += ToolTipOpening;
        return Disposable.Create(() => _data.ToolTipOpening -= ToolTipOpening);
        void ToolTipOpening(object sender, global::System.Windows.Controls.ToolTipEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Usable as a stop signal for other sequences, for example stream.TakeUntil(Unloaded), since
    /// no sequence in this class completes on its own.
    /// </summary>
    public IObservable<global::System.Windows.RoutedEventArgs> Unloaded => Observable.Create<RoutedEventArgs>(obs =>
    {
                _data.Unloaded += Unloaded;
        return Disposable.Create(() => _data.Unloaded -= Unloaded);
        void Unloaded(object sender, RoutedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// ChangedButton says which button was double-clicked, so right-button double clicks arrive
    /// here too and need filtering if unwanted.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> MouseDoubleClick => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.MouseDoubleClick += MouseDoubleClick;
        return Disposable.Create(() => _data.MouseDoubleClick -= MouseDoubleClick);
        void MouseDoubleClick(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Tunnelling double click; handling it keeps the bubbling MouseDoubleClick from ordinary
    /// subscribers.
    /// </summary>
    public IObservable<global::System.Windows.Input.MouseButtonEventArgs> PreviewMouseDoubleClick => Observable.Create<global::System.Windows.Input.MouseButtonEventArgs>(obs =>
    {
                _data.PreviewMouseDoubleClick += PreviewMouseDoubleClick;
        return Disposable.Create(() => _data.PreviewMouseDoubleClick -= PreviewMouseDoubleClick);
        void PreviewMouseDoubleClick(object sender, global::System.Windows.Input.MouseButtonEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Typed as EventArgs because the window event uses a plain EventHandler; the view's IsActive
    /// gives the state.
    /// </summary>
    public IObservable<EventArgs> Activated => Observable.Create<EventArgs>(obs =>
    {
                _data.Activated += Activated;
        return Disposable.Create(() => _data.Activated -= Activated);
        void Activated(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised after the window has closed, and a closed window cannot be shown again. Subscriptions
    /// still attached keep their observers reachable from the view until they are disposed.
    /// </summary>
    public IObservable<EventArgs> Closed => Observable.Create<EventArgs>(obs =>
    {
                _data.Closed += Closed;
        return Disposable.Create(() => _data.Closed -= Closed);
        void Closed(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Setting Cancel to true inside OnNext keeps the window open. This must happen synchronously,
    /// because the window checks Cancel as soon as all handlers return.
    /// </summary>
    public IObservable<global::System.ComponentModel.CancelEventArgs> Closing => Observable.Create<global::System.ComponentModel.CancelEventArgs>(obs =>
    {
                _data.Closing += Closing;
        return Disposable.Create(() => _data.Closing -= Closing);
        void Closing(object sender, global::System.ComponentModel.CancelEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised after the window's content is first rendered. Because Create does not replay,
    /// subscribe before the window is shown.
    /// </summary>
    public IObservable<EventArgs> ContentRendered => Observable.Create<EventArgs>(obs =>
    {
                _data.ContentRendered += ContentRendered;
        return Disposable.Create(() => _data.ContentRendered -= ContentRendered);
        void ContentRendered(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Counterpart of Activated; it carries no data, so read the view's state if details are
    /// needed.
    /// </summary>
    public IObservable<EventArgs> Deactivated => Observable.Create<EventArgs>(obs =>
    {
                _data.Deactivated += Deactivated;
        return Disposable.Create(() => _data.Deactivated -= Deactivated);
        void Deactivated(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// OldDpi and NewDpi are DpiScale values; a PixelsPerDip of 1.5 means 144 DPI, because 96 × 1.5
    /// = 144.
    /// </summary>
    public IObservable<global::System.Windows.DpiChangedEventArgs> DpiChanged => Observable.Create<DpiChangedEventArgs>(obs =>
    {
                _data.DpiChanged += DpiChanged;
        return Disposable.Create(() => _data.DpiChanged -= DpiChanged);
        void DpiChanged(object sender, DpiChangedEventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Carries no coordinates, so read Left and Top on the view when each item arrives.
    /// </summary>
    public IObservable<EventArgs> LocationChanged => Observable.Create<EventArgs>(obs =>
    {
                _data.LocationChanged += LocationChanged;
        return Disposable.Create(() => _data.LocationChanged -= LocationChanged);
        void LocationChanged(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Raised once the underlying window handle exists. As with Initialized, subscribing afterwards
    /// yields nothing.
    /// </summary>
    public IObservable<EventArgs> SourceInitialized => Observable.Create<EventArgs>(obs =>
    {
                _data.SourceInitialized += SourceInitialized;
        return Disposable.Create(() => _data.SourceInitialized -= SourceInitialized);
        void SourceInitialized(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// Carries no state value; read WindowState on the view for the new state.
    /// </summary>
    public IObservable<EventArgs> StateChanged => Observable.Create<EventArgs>(obs =>
    {
                _data.StateChanged += StateChanged;
        return Disposable.Create(() => _data.StateChanged -= StateChanged);
        void StateChanged(object sender, EventArgs e) => obs.OnNext(e);
    });
    /// <summary>
    /// The only sequence that keeps its sender. The event's delegate takes a DependencyObject
    /// rather than object, so each item is a named tuple that consumers can destructure as (sender,
    /// e).
    /// </summary>
    public IObservable<(global::System.Windows.DependencyObject sender, global::System.Windows.DependencyPropertyChangedEventArgs e)> IsGlassActiveChanged => Observable.Create<(global::System.Windows.DependencyObject sender, global::System.Windows.DependencyPropertyChangedEventArgs e)>(obs =>
    {
                _data.IsGlassActiveChanged += IsGlassActiveChanged;
        return Disposable.Create(() => _data.IsGlassActiveChanged -= IsGlassActiveChanged);
        // Matches that delegate's (DependencyObject, DependencyPropertyChangedEventArgs) shape and
        // builds a new tuple from the struct argument on every call.
        void IsGlassActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => obs.OnNext((d, e));
    });
    /// <summary>
    /// Carries ReSizeGripMouseEventArgs from the imported Syncfusion.Windows.Shared namespace. The
    /// bridge only forwards it, so its contents are whatever the raising code fills in.
    /// </summary>
    public IObservable<global::Syncfusion.Windows.Shared.ReSizeGripMouseEventArgs> ReSizeGripMouseEvent => Observable.Create<ReSizeGripMouseEventArgs>(obs =>
    {
                _data.ReSizeGripMouseEvent += ReSizeGripMouseEvent;
        return Disposable.Create(() => _data.ReSizeGripMouseEvent -= ReSizeGripMouseEvent);
        void ReSizeGripMouseEvent(object sender, ReSizeGripMouseEventArgs e) => obs.OnNext(e);
    });
}
