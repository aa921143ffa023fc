/*
 * Turns each event of an ApplicationSettingsView into an IObservable, so reactive code can filter,
 * combine and dispose event handling like any other stream. Every property builds a new cold
 * observable each time it is read. Nothing is attached to the view until Subscribe is called; each
 * subscription then adds its own handler to the matching event and removes that same handler when
 * the subscription is disposed. Handlers pass the event arguments to OnNext on the thread that
 * raised the event and drop the sender, except IsGlassActiveChanged, which keeps it in a tuple. No
 * stream here ever completes or errors, so subscribers decide its lifetime by disposing.
 */
using System;
using System.IO;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Syncfusion.Windows.Shared;

namespace LorbeLix
{
    /// <summary>
    /// Holds only the view reference and keeps all behaviour in the property getters, so one
    /// instance can serve any number of independent subscriptions and has nothing of its own to
    /// dispose.
    /// </summary>
    class RxApplicationSettingsViewEvents
    {
        /// <summary>
        /// The view whose events are wrapped. Every Subscribe and every unsubscribe action reads
        /// it, so each live subscription keeps the view reachable, and the view's event lists in
        /// turn keep the observers reachable until disposal.
        /// </summary>
        private readonly ApplicationSettingsView _data;

        /// <summary>
        /// Takes the view as given and does not check it for null. A null view would show up only
        /// later, as a NullReferenceException at the first += when some stream is subscribed.
        /// </summary>
        public RxApplicationSettingsViewEvents(ApplicationSettingsView data)
        {
            _data = data;
        }

        /// <summary>
        /// DragEnter fires when a drag enters the view's bounds. OnNext runs synchronously inside
        /// the handler, so an observer can set e.Effects or e.Handled and WPF sees the change
        /// before the event returns. An observer moved to another scheduler with ObserveOn would
        /// write those values too late to matter.
        /// </summary>
        public IObservable<DragEventArgs> DragEnter =>
            Observable.Create<DragEventArgs>(obs =>
            {
                // A local function is used instead of an inline lambda so that the same delegate
                // instance is both added and later removed. A fresh lambda in the dispose action
                // would be a different delegate, and the -= would leave this handler attached.
                // Each Subscribe runs this body again and gets its own Handler bound to its own
                // observer.
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                // Attaching happens at Subscribe time, not when the property is read. Two
                // subscriptions to this stream add two handlers, so each event then produces one
                // OnNext per subscription.
                _data.DragEnter += Handler;
                // The returned disposable removes only this subscription's handler. Rx runs the
                // action at most once, so disposing again has no further effect. Without disposal
                // the handler stays on the view for as long as the view's event list holds it.
                return Disposable.Create(() => _data.DragEnter -= Handler);
            });

        /// <summary>
        /// DragLeave is raised when a drag moves out of the view or is cancelled over it. Pairing
        /// it with DragEnter to track hover state needs both streams subscribed before the drag
        /// begins, because none of these streams replay past events.
        /// </summary>
        public IObservable<DragEventArgs> DragLeave =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.DragLeave += Handler;
                return Disposable.Create(() => _data.DragLeave -= Handler);
            });

        /// <summary>
        /// DragOver repeats while the pointer moves over the view during a drag, so it can emit
        /// many times per second. An observer that sets e.Effects here does so again on every move.
        /// </summary>
        public IObservable<DragEventArgs> DragOver =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.DragOver += Handler;
                return Disposable.Create(() => _data.DragOver -= Handler);
            });

        /// <summary>
        /// Drop delivers the dropped content in e.Data. This is the bubbling form: if a child or a
        /// PreviewDrop observer marks the event handled, handlers added with +=, this stream's
        /// included, are not invoked.
        /// </summary>
        public IObservable<DragEventArgs> Drop =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.Drop += Handler;
                return Disposable.Create(() => _data.Drop -= Handler);
            });

        /// <summary>
        /// Emits when Focusable changes value. DependencyPropertyChangedEventArgs is a struct, so
        /// each observer gets its own copy, with OldValue and NewValue boxed as object. Going from
        /// focusable to not focusable gives OldValue true and NewValue false once unboxed to bool.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> FocusableChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.FocusableChanged += Handler;
                return Disposable.Create(() => _data.FocusableChanged -= Handler);
            });

        /// <summary>
        /// GiveFeedback is raised on the drag source, repeatedly, during a drag that starts from
        /// this view. To show a custom cursor, an observer must set e.UseDefaultCursors to false
        /// and e.Handled to true synchronously.
        /// </summary>
        public IObservable<GiveFeedbackEventArgs> GiveFeedback =>
            Observable.Create<GiveFeedbackEventArgs>(obs =>
            {
                void Handler(object sender, GiveFeedbackEventArgs e) => obs.OnNext(e);
                _data.GiveFeedback += Handler;
                return Disposable.Create(() => _data.GiveFeedback -= Handler);
            });

        /// <summary>
        /// GotFocus concerns logical focus and bubbles, so it also fires when any descendant gains
        /// logical focus. e.OriginalSource says which element that was, since the handler drops the
        /// sender.
        /// </summary>
        public IObservable<RoutedEventArgs> GotFocus =>
            Observable.Create<RoutedEventArgs>(obs =>
            {
                void Handler(object sender, RoutedEventArgs e) => obs.OnNext(e);
                _data.GotFocus += Handler;
                return Disposable.Create(() => _data.GotFocus -= Handler);
            });

        /// <summary>
        /// Keyboard focus is separate from logical focus. e.OldFocus and e.NewFocus name the
        /// elements involved, and this bubbling event arrives only after PreviewGotKeyboardFocus
        /// has had its chance to cancel the change.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> GotKeyboardFocus =>
            Observable.Create<KeyboardFocusChangedEventArgs>(obs =>
            {
                void Handler(object sender, KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
                _data.GotKeyboardFocus += Handler;
                return Disposable.Create(() => _data.GotKeyboardFocus -= Handler);
            });

        /// <summary>
        /// Fires when the view, or a descendant as the event bubbles, captures the mouse, for
        /// example while a pressed button holds capture. Together with LostMouseCapture it marks
        /// the span during which capture is held.
        /// </summary>
        public IObservable<MouseEventArgs> GotMouseCapture =>
            Observable.Create<MouseEventArgs>(obs =>
            {
                void Handler(object sender, MouseEventArgs e) => obs.OnNext(e);
                _data.GotMouseCapture += Handler;
                return Disposable.Create(() => _data.GotMouseCapture -= Handler);
            });

        /// <summary>
        /// Stylus counterpart of GotMouseCapture. e.StylusDevice identifies which pen took capture.
        /// </summary>
        public IObservable<StylusEventArgs> GotStylusCapture =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.GotStylusCapture += Handler;
                return Disposable.Create(() => _data.GotStylusCapture -= Handler);
            });

        /// <summary>
        /// Touch capture is held per touch device, so with several fingers down this stream can
        /// emit once per finger. e.TouchDevice tells them apart.
        /// </summary>
        public IObservable<TouchEventArgs> GotTouchCapture =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.GotTouchCapture += Handler;
                return Disposable.Create(() => _data.GotTouchCapture -= Handler);
            });

        /// <summary>
        /// Emits when the effective IsEnabled value changes. Because that value also follows the
        /// parent, this stream also fires when a containing element is disabled, not only when
        /// IsEnabled is set on the view itself.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsEnabledChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsEnabledChanged += Handler;
                return Disposable.Create(() => _data.IsEnabledChanged -= Handler);
            });

        /// <summary>
        /// Like IsEnabledChanged, this is a plain CLR event rather than a routed one. There is no
        /// Handled flag, and every subscriber receives each change.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsHitTestVisibleChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsHitTestVisibleChanged += Handler;
                return Disposable.Create(() => _data.IsHitTestVisibleChanged -= Handler);
            });

        /// <summary>
        /// Tracks only whether the view itself has keyboard focus. When focus moves into a child,
        /// this turns false; IsKeyboardFocusWithinChanged covers focus anywhere inside the view.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsKeyboardFocusedChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsKeyboardFocusedChanged += Handler;
                return Disposable.Create(() => _data.IsKeyboardFocusedChanged -= Handler);
            });

        /// <summary>
        /// Fires when keyboard focus enters or leaves the view's subtree as a whole. Moving focus
        /// between two children inside it produces no emission, because the value stays true.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsKeyboardFocusWithinChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsKeyboardFocusWithinChanged += Handler;
                return Disposable.Create(() => _data.IsKeyboardFocusWithinChanged -= Handler);
            });

        /// <summary>
        /// True only while the view itself holds mouse capture. Capture taken by a descendant is
        /// reported through IsMouseCaptureWithinChanged.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsMouseCapturedChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsMouseCapturedChanged += Handler;
                return Disposable.Create(() => _data.IsMouseCapturedChanged -= Handler);
            });

        /// <summary>
        /// Changes once when capture moves into the subtree and once when it leaves. Inner elements
        /// passing capture among themselves do not cause emissions.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsMouseCaptureWithinChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsMouseCaptureWithinChanged += Handler;
                return Disposable.Create(() => _data.IsMouseCaptureWithinChanged -= Handler);
            });

        /// <summary>
        /// Directly over means the view is the topmost element hit by the pointer. Moving onto any
        /// child turns this false even though the pointer is still inside the view, unlike
        /// MouseEnter and MouseLeave.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsMouseDirectlyOverChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsMouseDirectlyOverChanged += Handler;
                return Disposable.Create(() => _data.IsMouseDirectlyOverChanged -= Handler);
            });

        /// <summary>
        /// Stylus version of IsMouseCapturedChanged, limited to capture held by the view itself.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsStylusCapturedChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsStylusCapturedChanged += Handler;
                return Disposable.Create(() => _data.IsStylusCapturedChanged -= Handler);
            });

        /// <summary>
        /// Stylus version of IsMouseCaptureWithinChanged. It emits only when capture enters or
        /// leaves the subtree as a whole.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsStylusCaptureWithinChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsStylusCaptureWithinChanged += Handler;
                return Disposable.Create(() => _data.IsStylusCaptureWithinChanged -= Handler);
            });

        /// <summary>
        /// Stylus version of IsMouseDirectlyOverChanged. It turns false when the pen is over a
        /// child rather than the view itself.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsStylusDirectlyOverChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsStylusDirectlyOverChanged += Handler;
                return Disposable.Create(() => _data.IsStylusDirectlyOverChanged -= Handler);
            });

        /// <summary>
        /// IsVisible depends on Visibility and also on whether the view is part of a displayed
        /// tree. This stream therefore also fires when an ancestor is hidden, not only when the
        /// view's own Visibility changes.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> IsVisibleChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.IsVisibleChanged += Handler;
                return Disposable.Create(() => _data.IsVisibleChanged -= Handler);
            });

        /// <summary>
        /// Bubbling key press. Keys that a focused child such as a TextBox consumes are marked
        /// handled and never reach this stream; PreviewKeyDown sees every key.
        /// </summary>
        public IObservable<KeyEventArgs> KeyDown =>
            Observable.Create<KeyEventArgs>(obs =>
            {
                void Handler(object sender, KeyEventArgs e) => obs.OnNext(e);
                _data.KeyDown += Handler;
                return Disposable.Create(() => _data.KeyDown -= Handler);
            });

        /// <summary>
        /// Same routing as KeyDown. When Alt is involved, e.Key reads Key.System and e.SystemKey
        /// holds the actual key.
        /// </summary>
        public IObservable<KeyEventArgs> KeyUp =>
            Observable.Create<KeyEventArgs>(obs =>
            {
                void Handler(object sender, KeyEventArgs e) => obs.OnNext(e);
                _data.KeyUp += Handler;
                return Disposable.Create(() => _data.KeyUp -= Handler);
            });

        /// <summary>
        /// LayoutUpdated is tied to the dispatcher's layout pass rather than to this element. It
        /// fires after layout changes anywhere, often, with no useful sender. An observer that
        /// changes layout triggers another pass and another emission.
        /// </summary>
        public IObservable<EventArgs> LayoutUpdated =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.LayoutUpdated += Handler;
                return Disposable.Create(() => _data.LayoutUpdated -= Handler);
            });

        /// <summary>
        /// Logical-focus counterpart of GotFocus, and it also bubbles from descendants. Moving
        /// focus between two children yields LostFocus from one and GotFocus from the other.
        /// </summary>
        public IObservable<RoutedEventArgs> LostFocus =>
            Observable.Create<RoutedEventArgs>(obs =>
            {
                void Handler(object sender, RoutedEventArgs e) => obs.OnNext(e);
                _data.LostFocus += Handler;
                return Disposable.Create(() => _data.LostFocus -= Handler);
            });

        /// <summary>
        /// e.NewFocus says where keyboard focus went. It can be an element outside the view, or
        /// null when focus leaves the application's elements.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> LostKeyboardFocus =>
            Observable.Create<KeyboardFocusChangedEventArgs>(obs =>
            {
                void Handler(object sender, KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
                _data.LostKeyboardFocus += Handler;
                return Disposable.Create(() => _data.LostKeyboardFocus -= Handler);
            });

        /// <summary>
        /// Emits when capture is released, including when the system takes it away. That makes it a
        /// more dependable end signal for a drag-style interaction than MouseUp alone.
        /// </summary>
        public IObservable<MouseEventArgs> LostMouseCapture =>
            Observable.Create<MouseEventArgs>(obs =>
            {
                void Handler(object sender, MouseEventArgs e) => obs.OnNext(e);
                _data.LostMouseCapture += Handler;
                return Disposable.Create(() => _data.LostMouseCapture -= Handler);
            });

        /// <summary>
        /// Stylus counterpart of LostMouseCapture, raised when the pen's capture ends for any
        /// reason.
        /// </summary>
        public IObservable<StylusEventArgs> LostStylusCapture =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.LostStylusCapture += Handler;
                return Disposable.Create(() => _data.LostStylusCapture -= Handler);
            });

        /// <summary>
        /// Emits once for each touch device that releases capture. Counting GotTouchCapture
        /// emissions against these shows how many fingers still hold capture.
        /// </summary>
        public IObservable<TouchEventArgs> LostTouchCapture =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.LostTouchCapture += Handler;
                return Disposable.Create(() => _data.LostTouchCapture -= Handler);
            });

        /// <summary>
        /// Manipulation events come only from elements with IsManipulationEnabled set. This one
        /// reports, in e.BoundaryFeedback, how far a manipulation went past its container's limit.
        /// Setting Handled suppresses the default window feedback.
        /// </summary>
        public IObservable<ManipulationBoundaryFeedbackEventArgs> ManipulationBoundaryFeedback =>
            Observable.Create<ManipulationBoundaryFeedbackEventArgs>(obs =>
            {
                void Handler(object sender, ManipulationBoundaryFeedbackEventArgs e) => obs.OnNext(e);
                _data.ManipulationBoundaryFeedback += Handler;
                return Disposable.Create(() => _data.ManipulationBoundaryFeedback -= Handler);
            });

        /// <summary>
        /// Last event of a manipulation. Totals are in e.TotalManipulation and final velocities in
        /// e.FinalVelocities; when inertia ran, this arrives only after inertia ends.
        /// </summary>
        public IObservable<ManipulationCompletedEventArgs> ManipulationCompleted =>
            Observable.Create<ManipulationCompletedEventArgs>(obs =>
            {
                void Handler(object sender, ManipulationCompletedEventArgs e) => obs.OnNext(e);
                _data.ManipulationCompleted += Handler;
                return Disposable.Create(() => _data.ManipulationCompleted -= Handler);
            });

        /// <summary>
        /// High-frequency stream. e.DeltaManipulation holds the change since the previous delta and
        /// e.CumulativeManipulation the running total. Calling e.Complete() from the observer ends
        /// the manipulation.
        /// </summary>
        public IObservable<ManipulationDeltaEventArgs> ManipulationDelta =>
            Observable.Create<ManipulationDeltaEventArgs>(obs =>
            {
                void Handler(object sender, ManipulationDeltaEventArgs e) => obs.OnNext(e);
                _data.ManipulationDelta += Handler;
                return Disposable.Create(() => _data.ManipulationDelta -= Handler);
            });

        /// <summary>
        /// The point at which inertia is configured, for example through
        /// e.TranslationBehavior.DesiredDeceleration. The assignment must happen synchronously in
        /// OnNext to take effect.
        /// </summary>
        public IObservable<ManipulationInertiaStartingEventArgs> ManipulationInertiaStarting =>
            Observable.Create<ManipulationInertiaStartingEventArgs>(obs =>
            {
                void Handler(object sender, ManipulationInertiaStartingEventArgs e) => obs.OnNext(e);
                _data.ManipulationInertiaStarting += Handler;
                return Disposable.Create(() => _data.ManipulationInertiaStarting -= Handler);
            });

        /// <summary>
        /// Follows ManipulationStarting once the manipulation actually begins, with the start point
        /// in e.ManipulationOrigin.
        /// </summary>
        public IObservable<ManipulationStartedEventArgs> ManipulationStarted =>
            Observable.Create<ManipulationStartedEventArgs>(obs =>
            {
                void Handler(object sender, ManipulationStartedEventArgs e) => obs.OnNext(e);
                _data.ManipulationStarted += Handler;
                return Disposable.Create(() => _data.ManipulationStarted -= Handler);
            });

        /// <summary>
        /// First event of a manipulation. Observers set e.ManipulationContainer and e.Mode here,
        /// which fix the coordinate space and the allowed kinds of change for the rest of it.
        /// </summary>
        public IObservable<ManipulationStartingEventArgs> ManipulationStarting =>
            Observable.Create<ManipulationStartingEventArgs>(obs =>
            {
                void Handler(object sender, ManipulationStartingEventArgs e) => obs.OnNext(e);
                _data.ManipulationStarting += Handler;
                return Disposable.Create(() => _data.ManipulationStarting -= Handler);
            });

        /// <summary>
        /// Covers any mouse button and bubbles. e.ChangedButton tells which button was pressed, and
        /// e.ClickCount counts presses in quick succession, for example 2 on the second press of a
        /// double click.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseDown =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseDown += Handler;
                return Disposable.Create(() => _data.MouseDown -= Handler);
            });

        /// <summary>
        /// Raised on the view itself when the pointer crosses its edge. Moving among its children
        /// does not raise it again.
        /// </summary>
        public IObservable<MouseEventArgs> MouseEnter =>
            Observable.Create<MouseEventArgs>(obs =>
            {
                void Handler(object sender, MouseEventArgs e) => obs.OnNext(e);
                _data.MouseEnter += Handler;
                return Disposable.Create(() => _data.MouseEnter -= Handler);
            });

        /// <summary>
        /// Counterpart of MouseEnter, raised when the pointer leaves the view's bounds. Together
        /// the two give hover state for the whole view.
        /// </summary>
        public IObservable<MouseEventArgs> MouseLeave =>
            Observable.Create<MouseEventArgs>(obs =>
            {
                void Handler(object sender, MouseEventArgs e) => obs.OnNext(e);
                _data.MouseLeave += Handler;
                return Disposable.Create(() => _data.MouseLeave -= Handler);
            });

        /// <summary>
        /// Left-button form of MouseDown, raised as the press is routed. A child that handles the
        /// press, such as a Button, keeps this stream silent for that click.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseLeftButtonDown =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseLeftButtonDown += Handler;
                return Disposable.Create(() => _data.MouseLeftButtonDown -= Handler);
            });

        /// <summary>
        /// Left-button release. It follows the same rule as MouseLeftButtonDown when a child
        /// handles the click.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseLeftButtonUp =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseLeftButtonUp += Handler;
                return Disposable.Create(() => _data.MouseLeftButtonUp -= Handler);
            });

        /// <summary>
        /// Emits for every pointer move over the view, and anywhere while the view holds capture.
        /// e.GetPosition(element) gives coordinates; Sample or Throttle keep heavy per-move work in
        /// check.
        /// </summary>
        public IObservable<MouseEventArgs> MouseMove =>
            Observable.Create<MouseEventArgs>(obs =>
            {
                void Handler(object sender, MouseEventArgs e) => obs.OnNext(e);
                _data.MouseMove += Handler;
                return Disposable.Create(() => _data.MouseMove -= Handler);
            });

        /// <summary>
        /// Right-button press. The ContextMenuOpening stream reacts to the release rather than to
        /// this press.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseRightButtonDown =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseRightButtonDown += Handler;
                return Disposable.Create(() => _data.MouseRightButtonDown -= Handler);
            });

        /// <summary>
        /// An unhandled right-button release goes on to raise ContextMenuOpening, so an observer
        /// that sets e.Handled here keeps the context menu from opening.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseRightButtonUp =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseRightButtonUp += Handler;
                return Disposable.Create(() => _data.MouseRightButtonUp -= Handler);
            });

        /// <summary>
        /// Release of any button, bubbling. A press and its release can arrive on different
        /// elements when the pointer moves in between without capture.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseUp =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseUp += Handler;
                return Disposable.Create(() => _data.MouseUp -= Handler);
            });

        /// <summary>
        /// e.Delta is signed, positive when the wheel rotates away from the user, commonly 120 per
        /// notch, so two notches toward the user read -240. A ScrollViewer inside the view marks
        /// wheel input handled, and then it does not reach this stream.
        /// </summary>
        public IObservable<MouseWheelEventArgs> MouseWheel =>
            Observable.Create<MouseWheelEventArgs>(obs =>
            {
                void Handler(object sender, MouseWheelEventArgs e) => obs.OnNext(e);
                _data.MouseWheel += Handler;
                return Disposable.Create(() => _data.MouseWheel -= Handler);
            });

        /// <summary>
        /// Preview events tunnel from the root down to the source before their bubbling partners
        /// run, so this stream sees drags that children later handle. Setting e.Handled here stops
        /// the rest of the tunnel and the bubbling DragEnter for handlers added with +=.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDragEnter =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.PreviewDragEnter += Handler;
                return Disposable.Create(() => _data.PreviewDragEnter -= Handler);
            });

        /// <summary>
        /// Tunnelling form of DragLeave. It runs before children see that the drag has left them.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDragLeave =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.PreviewDragLeave += Handler;
                return Disposable.Create(() => _data.PreviewDragLeave -= Handler);
            });

        /// <summary>
        /// Tunnelling form of DragOver. It repeats on every move, and an observer can set e.Effects
        /// before any child decides.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDragOver =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.PreviewDragOver += Handler;
                return Disposable.Create(() => _data.PreviewDragOver -= Handler);
            });

        /// <summary>
        /// Runs before any child's Drop handler, so an observer can take a drop that a child such
        /// as a TextBox would otherwise accept. Setting Handled prevents the child's default
        /// handling.
        /// </summary>
        public IObservable<DragEventArgs> PreviewDrop =>
            Observable.Create<DragEventArgs>(obs =>
            {
                void Handler(object sender, DragEventArgs e) => obs.OnNext(e);
                _data.PreviewDrop += Handler;
                return Disposable.Create(() => _data.PreviewDrop -= Handler);
            });

        /// <summary>
        /// Tunnelling form of GiveFeedback, raised on the drag source before the bubbling event.
        /// </summary>
        public IObservable<GiveFeedbackEventArgs> PreviewGiveFeedback =>
            Observable.Create<GiveFeedbackEventArgs>(obs =>
            {
                void Handler(object sender, GiveFeedbackEventArgs e) => obs.OnNext(e);
                _data.PreviewGiveFeedback += Handler;
                return Disposable.Create(() => _data.PreviewGiveFeedback -= Handler);
            });

        /// <summary>
        /// Setting e.Handled here cancels the focus change, so the element named in e.NewFocus does
        /// not receive keyboard focus.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> PreviewGotKeyboardFocus =>
            Observable.Create<KeyboardFocusChangedEventArgs>(obs =>
            {
                void Handler(object sender, KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
                _data.PreviewGotKeyboardFocus += Handler;
                return Disposable.Create(() => _data.PreviewGotKeyboardFocus -= Handler);
            });

        /// <summary>
        /// Sees keys before a focused TextBox consumes them, which makes it the place for shortcuts
        /// across the whole view. e.IsRepeat is true for auto-repeat, so holding a key emits over
        /// and over.
        /// </summary>
        public IObservable<KeyEventArgs> PreviewKeyDown =>
            Observable.Create<KeyEventArgs>(obs =>
            {
                void Handler(object sender, KeyEventArgs e) => obs.OnNext(e);
                _data.PreviewKeyDown += Handler;
                return Disposable.Create(() => _data.PreviewKeyDown -= Handler);
            });

        /// <summary>
        /// Tunnelling key release. Keys handled here never reach the bubbling KeyUp stream.
        /// </summary>
        public IObservable<KeyEventArgs> PreviewKeyUp =>
            Observable.Create<KeyEventArgs>(obs =>
            {
                void Handler(object sender, KeyEventArgs e) => obs.OnNext(e);
                _data.PreviewKeyUp += Handler;
                return Disposable.Create(() => _data.PreviewKeyUp -= Handler);
            });

        /// <summary>
        /// Setting Handled here keeps keyboard focus where it is, so an element can hold focus
        /// until some condition is met.
        /// </summary>
        public IObservable<KeyboardFocusChangedEventArgs> PreviewLostKeyboardFocus =>
            Observable.Create<KeyboardFocusChangedEventArgs>(obs =>
            {
                void Handler(object sender, KeyboardFocusChangedEventArgs e) => obs.OnNext(e);
                _data.PreviewLostKeyboardFocus += Handler;
                return Disposable.Create(() => _data.PreviewLostKeyboardFocus -= Handler);
            });

        /// <summary>
        /// Tunnelling press of any button. It reaches the view even when a child later handles the
        /// bubbling MouseDown.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseDown =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseDown += Handler;
                return Disposable.Create(() => _data.PreviewMouseDown -= Handler);
            });

        /// <summary>
        /// Reaches the view even when the click lands on a Button, because the button marks only
        /// the bubbling event handled, after this tunnel has run.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonDown =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseLeftButtonDown += Handler;
                return Disposable.Create(() => _data.PreviewMouseLeftButtonDown -= Handler);
            });

        /// <summary>
        /// Tunnelling left-button release, seen before any child handles it.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseLeftButtonUp =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseLeftButtonUp += Handler;
                return Disposable.Create(() => _data.PreviewMouseLeftButtonUp -= Handler);
            });

        /// <summary>
        /// Tunnelling pointer move. Like MouseMove it fires at pointer rate, so expensive observers
        /// usually sample it.
        /// </summary>
        public IObservable<MouseEventArgs> PreviewMouseMove =>
            Observable.Create<MouseEventArgs>(obs =>
            {
                void Handler(object sender, MouseEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseMove += Handler;
                return Disposable.Create(() => _data.PreviewMouseMove -= Handler);
            });

        /// <summary>
        /// Tunnelling right-button press.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseRightButtonDown =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseRightButtonDown += Handler;
                return Disposable.Create(() => _data.PreviewMouseRightButtonDown -= Handler);
            });

        /// <summary>
        /// Tunnelling right-button release. Handled here also keeps the bubbling release from
        /// starting the context menu.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseRightButtonUp =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseRightButtonUp += Handler;
                return Disposable.Create(() => _data.PreviewMouseRightButtonUp -= Handler);
            });

        /// <summary>
        /// Tunnelling release of any button.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseUp =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseUp += Handler;
                return Disposable.Create(() => _data.PreviewMouseUp -= Handler);
            });

        /// <summary>
        /// Lets the view see wheel input before an inner ScrollViewer scrolls. Handled true here
        /// stops that scrolling.
        /// </summary>
        public IObservable<MouseWheelEventArgs> PreviewMouseWheel =>
            Observable.Create<MouseWheelEventArgs>(obs =>
            {
                void Handler(object sender, MouseWheelEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseWheel += Handler;
                return Disposable.Create(() => _data.PreviewMouseWheel -= Handler);
            });

        /// <summary>
        /// Raised on the drag source when keyboard or mouse-button state changes during a drag.
        /// Setting e.Action to DragAction.Cancel or DragAction.Drop decides how the drag continues.
        /// </summary>
        public IObservable<QueryContinueDragEventArgs> PreviewQueryContinueDrag =>
            Observable.Create<QueryContinueDragEventArgs>(obs =>
            {
                void Handler(object sender, QueryContinueDragEventArgs e) => obs.OnNext(e);
                _data.PreviewQueryContinueDrag += Handler;
                return Disposable.Create(() => _data.PreviewQueryContinueDrag -= Handler);
            });

        /// <summary>
        /// Pen buttons other than the tip, such as a barrel button. The button involved is in
        /// e.StylusButton.
        /// </summary>
        public IObservable<StylusButtonEventArgs> PreviewStylusButtonDown =>
            Observable.Create<StylusButtonEventArgs>(obs =>
            {
                void Handler(object sender, StylusButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusButtonDown += Handler;
                return Disposable.Create(() => _data.PreviewStylusButtonDown -= Handler);
            });

        /// <summary>
        /// Release of a pen barrel button, the counterpart of PreviewStylusButtonDown.
        /// </summary>
        public IObservable<StylusButtonEventArgs> PreviewStylusButtonUp =>
            Observable.Create<StylusButtonEventArgs>(obs =>
            {
                void Handler(object sender, StylusButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusButtonUp += Handler;
                return Disposable.Create(() => _data.PreviewStylusButtonUp -= Handler);
            });

        /// <summary>
        /// Pen tip touching down. e.TapCount counts taps in quick succession, for example 2 for a
        /// double tap.
        /// </summary>
        public IObservable<StylusDownEventArgs> PreviewStylusDown =>
            Observable.Create<StylusDownEventArgs>(obs =>
            {
                void Handler(object sender, StylusDownEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusDown += Handler;
                return Disposable.Create(() => _data.PreviewStylusDown -= Handler);
            });

        /// <summary>
        /// Pen moving while hovering above the surface without touching it.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusInAirMove =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusInAirMove += Handler;
                return Disposable.Create(() => _data.PreviewStylusInAirMove -= Handler);
            });

        /// <summary>
        /// Pen coming within detection range of the digitizer over the view.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusInRange =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusInRange += Handler;
                return Disposable.Create(() => _data.PreviewStylusInRange -= Handler);
            });

        /// <summary>
        /// Pen moving while touching the surface, at input rate.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusMove =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusMove += Handler;
                return Disposable.Create(() => _data.PreviewStylusMove -= Handler);
            });

        /// <summary>
        /// Pen leaving detection range. It pairs with PreviewStylusInRange.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusOutOfRange =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusOutOfRange += Handler;
                return Disposable.Create(() => _data.PreviewStylusOutOfRange -= Handler);
            });

        /// <summary>
        /// e.SystemGesture names the gesture the platform recognised, such as Tap or HoldEnter.
        /// </summary>
        public IObservable<StylusSystemGestureEventArgs> PreviewStylusSystemGesture =>
            Observable.Create<StylusSystemGestureEventArgs>(obs =>
            {
                void Handler(object sender, StylusSystemGestureEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusSystemGesture += Handler;
                return Disposable.Create(() => _data.PreviewStylusSystemGesture -= Handler);
            });

        /// <summary>
        /// Pen tip lifting from the surface.
        /// </summary>
        public IObservable<StylusEventArgs> PreviewStylusUp =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.PreviewStylusUp += Handler;
                return Disposable.Create(() => _data.PreviewStylusUp -= Handler);
            });

        /// <summary>
        /// Carries composed text in e.Text, whether a typed character or text from an input method,
        /// before a TextBox inserts it. Setting Handled blocks the insertion, so this is the usual
        /// hook for restricting input.
        /// </summary>
        public IObservable<TextCompositionEventArgs> PreviewTextInput =>
            Observable.Create<TextCompositionEventArgs>(obs =>
            {
                void Handler(object sender, TextCompositionEventArgs e) => obs.OnNext(e);
                _data.PreviewTextInput += Handler;
                return Disposable.Create(() => _data.PreviewTextInput -= Handler);
            });

        /// <summary>
        /// Tunnelling touch-down. Unhandled touch input is later promoted to mouse events, so one
        /// tap may also show up in PreviewMouseDown.
        /// </summary>
        public IObservable<TouchEventArgs> PreviewTouchDown =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.PreviewTouchDown += Handler;
                return Disposable.Create(() => _data.PreviewTouchDown -= Handler);
            });

        /// <summary>
        /// Tunnelling touch move, raised for each moving finger.
        /// </summary>
        public IObservable<TouchEventArgs> PreviewTouchMove =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.PreviewTouchMove += Handler;
                return Disposable.Create(() => _data.PreviewTouchMove -= Handler);
            });

        /// <summary>
        /// Tunnelling touch release for one device.
        /// </summary>
        public IObservable<TouchEventArgs> PreviewTouchUp =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.PreviewTouchUp += Handler;
                return Disposable.Create(() => _data.PreviewTouchUp -= Handler);
            });

        /// <summary>
        /// Bubbling form of PreviewQueryContinueDrag. e.EscapePressed and e.KeyStates let an
        /// observer cancel on Escape, or drop on button release, by setting e.Action.
        /// </summary>
        public IObservable<QueryContinueDragEventArgs> QueryContinueDrag =>
            Observable.Create<QueryContinueDragEventArgs>(obs =>
            {
                void Handler(object sender, QueryContinueDragEventArgs e) => obs.OnNext(e);
                _data.QueryContinueDrag += Handler;
                return Disposable.Create(() => _data.QueryContinueDrag -= Handler);
            });

        /// <summary>
        /// Raised whenever the cursor over the view has to be determined. Setting e.Cursor and
        /// e.Handled = true overrides the Cursor property; otherwise the normal lookup continues.
        /// </summary>
        public IObservable<QueryCursorEventArgs> QueryCursor =>
            Observable.Create<QueryCursorEventArgs>(obs =>
            {
                void Handler(object sender, QueryCursorEventArgs e) => obs.OnNext(e);
                _data.QueryCursor += Handler;
                return Disposable.Create(() => _data.QueryCursor -= Handler);
            });

        /// <summary>
        /// Stylus events come before their promoted mouse events. When they are left unhandled,
        /// matching mouse events follow, so one pen press can show up here and again in MouseDown.
        /// </summary>
        public IObservable<StylusButtonEventArgs> StylusButtonDown =>
            Observable.Create<StylusButtonEventArgs>(obs =>
            {
                void Handler(object sender, StylusButtonEventArgs e) => obs.OnNext(e);
                _data.StylusButtonDown += Handler;
                return Disposable.Create(() => _data.StylusButtonDown -= Handler);
            });

        /// <summary>
        /// Bubbling release of a pen barrel button.
        /// </summary>
        public IObservable<StylusButtonEventArgs> StylusButtonUp =>
            Observable.Create<StylusButtonEventArgs>(obs =>
            {
                void Handler(object sender, StylusButtonEventArgs e) => obs.OnNext(e);
                _data.StylusButtonUp += Handler;
                return Disposable.Create(() => _data.StylusButtonUp -= Handler);
            });

        /// <summary>
        /// Bubbling pen-down, with e.TapCount as in PreviewStylusDown.
        /// </summary>
        public IObservable<StylusDownEventArgs> StylusDown =>
            Observable.Create<StylusDownEventArgs>(obs =>
            {
                void Handler(object sender, StylusDownEventArgs e) => obs.OnNext(e);
                _data.StylusDown += Handler;
                return Disposable.Create(() => _data.StylusDown -= Handler);
            });

        /// <summary>
        /// Raised on the view when the pen crosses into its bounds. Moving among children does not
        /// raise it again.
        /// </summary>
        public IObservable<StylusEventArgs> StylusEnter =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusEnter += Handler;
                return Disposable.Create(() => _data.StylusEnter -= Handler);
            });

        /// <summary>
        /// Bubbling hover movement without contact.
        /// </summary>
        public IObservable<StylusEventArgs> StylusInAirMove =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusInAirMove += Handler;
                return Disposable.Create(() => _data.StylusInAirMove -= Handler);
            });

        /// <summary>
        /// Bubbling form of PreviewStylusInRange.
        /// </summary>
        public IObservable<StylusEventArgs> StylusInRange =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusInRange += Handler;
                return Disposable.Create(() => _data.StylusInRange -= Handler);
            });

        /// <summary>
        /// Pen leaving the view's bounds, the counterpart of StylusEnter.
        /// </summary>
        public IObservable<StylusEventArgs> StylusLeave =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusLeave += Handler;
                return Disposable.Create(() => _data.StylusLeave -= Handler);
            });

        /// <summary>
        /// Bubbling pen movement with contact.
        /// </summary>
        public IObservable<StylusEventArgs> StylusMove =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusMove += Handler;
                return Disposable.Create(() => _data.StylusMove -= Handler);
            });

        /// <summary>
        /// Bubbling form of PreviewStylusOutOfRange.
        /// </summary>
        public IObservable<StylusEventArgs> StylusOutOfRange =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusOutOfRange += Handler;
                return Disposable.Create(() => _data.StylusOutOfRange -= Handler);
            });

        /// <summary>
        /// Bubbling system gesture, reached only if no preview observer marked it handled.
        /// </summary>
        public IObservable<StylusSystemGestureEventArgs> StylusSystemGesture =>
            Observable.Create<StylusSystemGestureEventArgs>(obs =>
            {
                void Handler(object sender, StylusSystemGestureEventArgs e) => obs.OnNext(e);
                _data.StylusSystemGesture += Handler;
                return Disposable.Create(() => _data.StylusSystemGesture -= Handler);
            });

        /// <summary>
        /// Bubbling pen lift.
        /// </summary>
        public IObservable<StylusEventArgs> StylusUp =>
            Observable.Create<StylusEventArgs>(obs =>
            {
                void Handler(object sender, StylusEventArgs e) => obs.OnNext(e);
                _data.StylusUp += Handler;
                return Disposable.Create(() => _data.StylusUp -= Handler);
            });

        /// <summary>
        /// Bubbling text input. Text controls mark it handled, so it does not arrive from them; it
        /// does arrive for typing on elements that do not consume text.
        /// </summary>
        public IObservable<TextCompositionEventArgs> TextInput =>
            Observable.Create<TextCompositionEventArgs>(obs =>
            {
                void Handler(object sender, TextCompositionEventArgs e) => obs.OnNext(e);
                _data.TextInput += Handler;
                return Disposable.Create(() => _data.TextInput -= Handler);
            });

        /// <summary>
        /// Bubbling touch-down. e.GetTouchPoint(element) gives the contact position relative to
        /// that element.
        /// </summary>
        public IObservable<TouchEventArgs> TouchDown =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.TouchDown += Handler;
                return Disposable.Create(() => _data.TouchDown -= Handler);
            });

        /// <summary>
        /// Raised on the view when a touch contact moves into its bounds.
        /// </summary>
        public IObservable<TouchEventArgs> TouchEnter =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.TouchEnter += Handler;
                return Disposable.Create(() => _data.TouchEnter -= Handler);
            });

        /// <summary>
        /// Raised when a touch contact leaves the view's bounds.
        /// </summary>
        public IObservable<TouchEventArgs> TouchLeave =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.TouchLeave += Handler;
                return Disposable.Create(() => _data.TouchLeave -= Handler);
            });

        /// <summary>
        /// Bubbling touch move for each active contact.
        /// </summary>
        public IObservable<TouchEventArgs> TouchMove =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.TouchMove += Handler;
                return Disposable.Create(() => _data.TouchMove -= Handler);
            });

        /// <summary>
        /// Bubbling touch release. After it, e.TouchDevice no longer refers to an active contact
        /// over the view.
        /// </summary>
        public IObservable<TouchEventArgs> TouchUp =>
            Observable.Create<TouchEventArgs>(obs =>
            {
                void Handler(object sender, TouchEventArgs e) => obs.OnNext(e);
                _data.TouchUp += Handler;
                return Disposable.Create(() => _data.TouchUp -= Handler);
            });

        /// <summary>
        /// Raised after a context menu that was opened for the view closes.
        /// </summary>
        public IObservable<ContextMenuEventArgs> ContextMenuClosing =>
            Observable.Create<ContextMenuEventArgs>(obs =>
            {
                void Handler(object sender, ContextMenuEventArgs e) => obs.OnNext(e);
                _data.ContextMenuClosing += Handler;
                return Disposable.Create(() => _data.ContextMenuClosing -= Handler);
            });

        /// <summary>
        /// Setting e.Handled cancels showing the menu. e.CursorLeft and e.CursorTop are -1 when the
        /// menu is opened from the keyboard rather than the mouse.
        /// </summary>
        public IObservable<ContextMenuEventArgs> ContextMenuOpening =>
            Observable.Create<ContextMenuEventArgs>(obs =>
            {
                void Handler(object sender, ContextMenuEventArgs e) => obs.OnNext(e);
                _data.ContextMenuOpening += Handler;
                return Disposable.Create(() => _data.ContextMenuOpening -= Handler);
            });

        /// <summary>
        /// Fires when the local or inherited DataContext changes. NewValue is null when the context
        /// is cleared, and the first assignment shows OldValue as null.
        /// </summary>
        public IObservable<DependencyPropertyChangedEventArgs> DataContextChanged =>
            Observable.Create<DependencyPropertyChangedEventArgs>(obs =>
            {
                void Handler(object sender, DependencyPropertyChangedEventArgs e) => obs.OnNext(e);
                _data.DataContextChanged += Handler;
                return Disposable.Create(() => _data.DataContextChanged -= Handler);
            });

        /// <summary>
        /// Not routed, and raised once for the element. An observer subscribed after it has fired
        /// gets nothing, because these streams do not replay.
        /// </summary>
        public IObservable<EventArgs> Initialized =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.Initialized += Handler;
                return Disposable.Create(() => _data.Initialized -= Handler);
            });

        /// <summary>
        /// Loaded and Unloaded can each fire more than once for an element that is removed from a
        /// tree and added back. First() limits an observer to one emission when it should run only
        /// once.
        /// </summary>
        public IObservable<RoutedEventArgs> Loaded =>
            Observable.Create<RoutedEventArgs>(obs =>
            {
                void Handler(object sender, RoutedEventArgs e) => obs.OnNext(e);
                _data.Loaded += Handler;
                return Disposable.Create(() => _data.Loaded -= Handler);
            });

        /// <summary>
        /// Raised when a descendant asks to be scrolled into view, for example on focus.
        /// e.TargetObject and e.TargetRect describe the request, and Handled true stops ancestors
        /// such as a ScrollViewer from scrolling.
        /// </summary>
        public IObservable<RequestBringIntoViewEventArgs> RequestBringIntoView =>
            Observable.Create<RequestBringIntoViewEventArgs>(obs =>
            {
                void Handler(object sender, RequestBringIntoViewEventArgs e) => obs.OnNext(e);
                _data.RequestBringIntoView += Handler;
                return Disposable.Create(() => _data.RequestBringIntoView -= Handler);
            });

        /// <summary>
        /// e.PreviousSize and e.NewSize come with WidthChanged and HeightChanged flags. Growing
        /// only the width from 400 by 300 to 500 by 300 gives WidthChanged true and HeightChanged
        /// false.
        /// </summary>
        public IObservable<SizeChangedEventArgs> SizeChanged =>
            Observable.Create<SizeChangedEventArgs>(obs =>
            {
                void Handler(object sender, SizeChangedEventArgs e) => obs.OnNext(e);
                _data.SizeChanged += Handler;
                return Disposable.Create(() => _data.SizeChanged -= Handler);
            });

        /// <summary>
        /// Raised only for bindings that set NotifyOnSourceUpdated. The type name is fully
        /// qualified because System.Windows.Data is not among the usings.
        /// </summary>
        public IObservable<System.Windows.Data.DataTransferEventArgs> SourceUpdated =>
            Observable.Create<System.Windows.Data.DataTransferEventArgs>(obs =>
            {
                void Handler(object sender, System.Windows.Data.DataTransferEventArgs e) => obs.OnNext(e);
                _data.SourceUpdated += Handler;
                return Disposable.Create(() => _data.SourceUpdated -= Handler);
            });

        /// <summary>
        /// Counterpart of SourceUpdated, raised only for bindings that set NotifyOnTargetUpdated.
        /// </summary>
        public IObservable<System.Windows.Data.DataTransferEventArgs> TargetUpdated =>
            Observable.Create<System.Windows.Data.DataTransferEventArgs>(obs =>
            {
                void Handler(object sender, System.Windows.Data.DataTransferEventArgs e) => obs.OnNext(e);
                _data.TargetUpdated += Handler;
                return Disposable.Create(() => _data.TargetUpdated -= Handler);
            });

        /// <summary>
        /// Raised when a tooltip belonging to the view or a descendant closes.
        /// </summary>
        public IObservable<ToolTipEventArgs> ToolTipClosing =>
            Observable.Create<ToolTipEventArgs>(obs =>
            {
                void Handler(object sender, ToolTipEventArgs e) => obs.OnNext(e);
                _data.ToolTipClosing += Handler;
                return Disposable.Create(() => _data.ToolTipClosing -= Handler);
            });

        /// <summary>
        /// Setting Handled stops the tooltip from showing, so an observer can hide it depending on
        /// current state.
        /// </summary>
        public IObservable<ToolTipEventArgs> ToolTipOpening =>
            Observable.Create<ToolTipEventArgs>(obs =>
            {
                void Handler(object sender, ToolTipEventArgs e) => obs.OnNext(e);
                _data.ToolTipOpening += Handler;
                return Disposable.Create(() => _data.ToolTipOpening -= Handler);
            });

        /// <summary>
        /// Unloading completes none of these streams. Subscriptions stay attached to the view until
        /// they are disposed, even after it unloads.
        /// </summary>
        public IObservable<RoutedEventArgs> Unloaded =>
            Observable.Create<RoutedEventArgs>(obs =>
            {
                void Handler(object sender, RoutedEventArgs e) => obs.OnNext(e);
                _data.Unloaded += Handler;
                return Disposable.Create(() => _data.Unloaded -= Handler);
            });

        /// <summary>
        /// Raised on the second click of a double click, when ClickCount is 2. The MouseDown events
        /// for both clicks still fire as well.
        /// </summary>
        public IObservable<MouseButtonEventArgs> MouseDoubleClick =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.MouseDoubleClick += Handler;
                return Disposable.Create(() => _data.MouseDoubleClick -= Handler);
            });

        /// <summary>
        /// Tunnelling form of MouseDoubleClick, seen before any child reacts to the double click.
        /// </summary>
        public IObservable<MouseButtonEventArgs> PreviewMouseDoubleClick =>
            Observable.Create<MouseButtonEventArgs>(obs =>
            {
                void Handler(object sender, MouseButtonEventArgs e) => obs.OnNext(e);
                _data.PreviewMouseDoubleClick += Handler;
                return Disposable.Create(() => _data.PreviewMouseDoubleClick -= Handler);
            });

        /// <summary>
        /// Raised when the window becomes the active foreground window, including on first show.
        /// </summary>
        public IObservable<EventArgs> Activated =>        
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.Activated += Handler;
                return Disposable.Create(() => _data.Activated -= Handler);
            });

        /// <summary>
        /// No further window events follow Closed, yet this stream does not complete. Observers
        /// that need to end can dispose on this emission or use TakeUntil with this stream.
        /// </summary>
        public IObservable<EventArgs> Closed =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.Closed += Handler;
                return Disposable.Create(() => _data.Closed -= Handler);
            });

        /// <summary>
        /// Setting e.Cancel = true keeps the window open. It has to be set synchronously in OnNext,
        /// because the window reads Cancel as soon as the handlers return.
        /// </summary>
        public IObservable<CancelEventArgs> Closing =>
            Observable.Create<CancelEventArgs>(obs =>
            {
                void Handler(object sender, CancelEventArgs e) => obs.OnNext(e);
                _data.Closing += Handler;
                return Disposable.Create(() => _data.Closing -= Handler);
            });

        /// <summary>
        /// Raised once, after the window's content has first been rendered. Later renders do not
        /// raise it again.
        /// </summary>
        public IObservable<EventArgs> ContentRendered =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.ContentRendered += Handler;
                return Disposable.Create(() => _data.ContentRendered -= Handler);
            });

        /// <summary>
        /// Raised when another window takes activation. It pairs with Activated to track foreground
        /// state.
        /// </summary>
        public IObservable<EventArgs> Deactivated =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.Deactivated += Handler;
                return Disposable.Create(() => _data.Deactivated -= Handler);
            });

        /// <summary>
        /// e.OldDpi and e.NewDpi are DpiScale values. Moving from a 96 DPI screen to a 144 DPI
        /// screen changes DpiScaleX from 1.0 to 1.5.
        /// </summary>
        public IObservable<DpiChangedEventArgs> DpiChanged =>
            Observable.Create<DpiChangedEventArgs>(obs =>
            {
                void Handler(object sender, DpiChangedEventArgs e) => obs.OnNext(e);
                _data.DpiChanged += Handler;
                return Disposable.Create(() => _data.DpiChanged -= Handler);
            });

        /// <summary>
        /// Fires as the window's Left or Top changes, repeatedly while the user drags the window.
        /// EventArgs carries no position, so observers read Left and Top from the view.
        /// </summary>
        public IObservable<EventArgs> LocationChanged =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.LocationChanged += Handler;
                return Disposable.Create(() => _data.LocationChanged -= Handler);
            });

        /// <summary>
        /// Raised once, when the window's native handle first exists and before the window is
        /// shown. Observers subscribed later miss it.
        /// </summary>
        public IObservable<EventArgs> SourceInitialized =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.SourceInitialized += Handler;
                return Disposable.Create(() => _data.SourceInitialized -= Handler);
            });

        /// <summary>
        /// EventArgs carries no data, so observers read WindowState from the view after an
        /// emission, for example to see a change from Normal to Maximized.
        /// </summary>
        public IObservable<EventArgs> StateChanged =>
            Observable.Create<EventArgs>(obs =>
            {
                void Handler(object sender, EventArgs e) => obs.OnNext(e);
                _data.StateChanged += Handler;
                return Disposable.Create(() => _data.StateChanged -= Handler);
            });

        /// <summary>
        /// This event's handler takes a DependencyObject and the change arguments instead of object
        /// and EventArgs, so Handler needs a matching signature. The tuple keeps the sender, which
        /// every other stream in this class drops.
        /// </summary>
        public IObservable<(DependencyObject Sender, DependencyPropertyChangedEventArgs Args)> IsGlassActiveChanged =>
            Observable.Create<(DependencyObject Sender, DependencyPropertyChangedEventArgs Args)>(obs =>
            {
                // The named tuple fields let subscribers write x.Sender and x.Args instead of
                // Item1 and Item2.
                void Handler(DependencyObject d, DependencyPropertyChangedEventArgs e) => obs.OnNext((d, e));
                _data.IsGlassActiveChanged += Handler;
                return Disposable.Create(() => _data.IsGlassActiveChanged -= Handler);
            });

        /// <summary>
        /// Same pattern for an event whose argument type comes from the imported libraries. Its
        /// arguments pass through unchanged and the sender is dropped.
        /// </summary>
        public IObservable<ReSizeGripMouseEventArgs> ReSizeGripMouseEvent =>
            Observable.Create<ReSizeGripMouseEventArgs>(obs =>
            {
                void Handler(object sender, ReSizeGripMouseEventArgs e) => obs.OnNext(e);
                _data.ReSizeGripMouseEvent += Handler;
                return Disposable.Create(() => _data.ReSizeGripMouseEvent -= Handler);
            });


    }
}
