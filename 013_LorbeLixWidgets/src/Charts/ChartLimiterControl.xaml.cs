/*
 * Shows the limit controls for one numeric chart axis and keeps them in step with the axis through
 * reactive pipelines that are built on each activation and disposed through the activation's
 * CompositeDisposable. For each Axis and Type, the control watches the matching Min or Max edge of
 * the axis VisibleRange. It compares that edge on screen with Limit, and the sign of the result
 * sets CanPushToLimitA or CanPushToLimitB, which then show or hide the two push buttons.
 * Orientation and Type set the button layout, chevron icons, docking and tooltips. A push click
 * raises ZoomToLimitsCommand with a direction, and a release click sets Limit back to NaN and
 * switches the axis to auto range.
 */
using System;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using SciChart.Charting.Visuals.Axes;
using SciChart.Data.Model;
using LorbeLix.Foundation;
using LorbeLix.Widgets.Charting;

namespace Charts;

public partial class ChartLimiterControl : UserControl, IActivatableView
{
    /// <summary>
    /// NaN means no limit is set: it hides ReleaseLimit and makes the comparison emit 0. Because
    /// the property binds two-way by default, a release also writes NaN back to the bound source.
    /// </summary>
    public static readonly DependencyProperty LimitProperty =
        DependencyProperty.Register(nameof(Limit), typeof(double), typeof(ChartLimiterControl),
                                    new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    /// <summary>
    /// Chooses which edge of the visible range is watched: Max follows range.Max and Min follows
    /// range.Min.
    /// </summary>
    public static readonly DependencyProperty TypeProperty =
        DependencyProperty.Register(nameof(Type), typeof(LimiterType), typeof(ChartLimiterControl),
                                    new PropertyMetadata(LimiterType.Max));
    /// <summary>
    /// This flag and CanPushToLimitB are written by the comparison pipeline, and each one drives
    /// the visibility of its push button.
    /// </summary>
    public static readonly DependencyProperty CanPushToLimitAProperty =
        DependencyProperty.Register(nameof(CanPushToLimitA), typeof(bool), typeof(ChartLimiterControl),
                                    new PropertyMetadata(false));
    public static readonly DependencyProperty CanPushToLimitBProperty =
        DependencyProperty.Register(nameof(CanPushToLimitB), typeof(bool), typeof(ChartLimiterControl),
                                    new PropertyMetadata(false));
    public static readonly DependencyProperty AxisProperty =
        DependencyProperty.Register(nameof(Axis), typeof(NumericAxis), typeof(ChartLimiterControl),
                                    new PropertyMetadata(null));
    /// <summary>
    /// These are identity keys for TryFindResource in ArrangeButtons, so a resource is found only
    /// when it is registered under these exact instances.
    /// </summary>
    public static object ChevronUpIconKey { get; } = new object();
    public static object ChevronDownIconKey { get; } = new object();
    public static object ChevronRightIconKey { get; } = new object();
    public static object ChevronLeftIconKey { get; } = new object();
    /// <summary>
    /// Hidden keeps the layout space of a disabled push button, so the other button and the panel
    /// stay in place when one of them disappears.
    /// </summary>
    private static readonly Visibility _disabledPusherVisibility = Visibility.Hidden;

    public double Limit
    {
        get => (double)GetValue(LimitProperty);
        set => SetValue(LimitProperty, value);
    }

    public LimiterType Type
    {
        get => (LimiterType)GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }

    public bool CanPushToLimitA
    {
        get => (bool)GetValue(CanPushToLimitAProperty);
        set => SetValue(CanPushToLimitAProperty, value);
    }

    public bool CanPushToLimitB
    {
        get => (bool)GetValue(CanPushToLimitBProperty);
        set => SetValue(CanPushToLimitBProperty, value);
    }

    public NumericAxis? Axis
    {
        get => (NumericAxis?)GetValue(AxisProperty);
        set => SetValue(AxisProperty, value);
    }

    public ChartLimiterControl()
    {
        InitializeComponent();

        // Every subscription below is added to cleanup, so deactivation stops all of them and the
        // next activation builds them again.
        this.WhenActivated((CompositeDisposable cleanup) =>
        {
            // ReSharper disable InconsistentNaming

            // If the Axis is a category axis, hide the limiter.
            this.WhenAnyValue(x => x.Axis)
                .Select(axis => axis is ICategoryAxis
                                    ? Visibility.Collapsed
                                    : Visibility.Visible)
                .BindTo(this, x => x.Visibility)
                .DisposeWith(cleanup);

            // A null axis gives an empty stream, so no value is compared. Switch drops the
            // previous axis or edge stream when Axis or Type changes, and this stream is
            // subscribed only inside the comparison pipeline below.
            IObservable<double> currentLimit = this
                .WhenAnyValue(x => x.Axis, x => x.Type)
                .Select(tuple => tuple.Item1 is { } axis
                                     ? RestrictCurrentLimit(tuple.Item2, axis, AxisBase.VisibleRangeProperty)
                                     : Observable.Empty<double>())
                .Switch();

            // Arrange the buttons based on the axis orientation.
            this.WhenAnyValue(x => x.Axis!.Orientation, x => x.Type)
                .Subscribe(x => ArrangeButtons(x.Item1, x.Item2))
                .DisposeWith(cleanup);

            // The release button appears only while Limit is not NaN.
            this.WhenAnyValue(x => x.Limit)
                .Select(x => double.IsNaN(x) ? Visibility.Collapsed : Visibility.Visible)
                .BindTo(ReleaseLimit, x => x.Visibility)
                .DisposeWith(cleanup);

            // Update the visibility of the limit controls.
            IConnectableObservable<int> publishedCompare = this
                                                            .WhenAnyValue(x => x.Limit, x => x.Axis)
                                                            .Select(x =>
                                                                    {
                                                                        // When a limit is set, the pipeline emits
                                                                        // CompareValuesOnScreen for each new edge value.
                                                                        // With no limit it emits a single 0, which clears
                                                                        // both push flags.
                                                                        var (limit, axis) = x;
                                                                        if (!double.IsNaN(limit))
                                                                            return currentLimit.Select(cur => axis!.CompareValuesOnScreen(cur, limit));
                                                                        return Observable.Return(0);
                                                                    })
                                                            .Switch()
                                                            .Publish();

            // A positive comparison enables push A; a negative one enables push B; zero enables
            // neither.
            publishedCompare
                .Select(c => c > 0)
                .BindTo(this, x => x.CanPushToLimitA)
                .DisposeWith(cleanup);

            publishedCompare
                .Select(c => c < 0)
                .BindTo(this, x => x.CanPushToLimitB)
                .DisposeWith(cleanup);

            // Connect runs only after both BindTo subscribers are attached, so both receive the
            // first comparison through one shared upstream subscription.
            publishedCompare.Connect().DisposeWith(cleanup);

            // Hide the limit buttons when they can't be pushed.
            this.WhenAnyValue(x => x.CanPushToLimitA)
                .Select(can => can ? Visibility.Visible : _disabledPusherVisibility)
                .BindTo(PushToLimitA, x => x.Visibility)
                .DisposeWith(cleanup);

            this.WhenAnyValue(x => x.CanPushToLimitB)
                .Select(can => can ? Visibility.Visible : _disabledPusherVisibility)
                .BindTo(PushToLimitB, x => x.Visibility)
                .DisposeWith(cleanup);

            // Uses the same orientation-to-dock mapping as ArrangeButtons, and any orientation
            // other than Horizontal or Vertical throws.
            this.WhenAnyValue(x => x.Axis!.Orientation)
                .Select(o => o switch
                             {
                                 Orientation.Horizontal => Dock.Bottom,
                                 Orientation.Vertical   => Dock.Left,
                                 _                      => throw new InvalidOperationException("Invalid limiter orientation")
                             })
                .Subscribe(x => ButtonsPanel.SetValue(DockPanel.DockProperty, x))
                .DisposeWith(cleanup);

            // Set the tooltip for the controls.
            this.WhenAnyValue(x => x.Type, x => x.Axis!.Orientation,
                              (type, orientation) => $"Remove the {type} limit for {AxisName(orientation)}.")
                .BindTo(ReleaseLimit, x => x.ToolTip)
                .DisposeWith(cleanup);

            // The wording says "set" when Limit is NaN or infinite and "change" when it is finite.
            // For example, Type Max, a horizontal axis and Limit NaN give "Click here to set the
            // Max limit for the X-axis."
            this.WhenAnyValue(x => x.Type, x => x.Axis!.Orientation, x => x.Limit,
                              (type, orientation, limit)
                                  => $"Click here to {(double.IsFinite(limit) ? "change" : "set")} the {type} limit for the {AxisName(orientation)}.")
                .BindTo(Clicker, x => x.ToolTip)
                .DisposeWith(cleanup);

            // Both push buttons share one tooltip, because either click performs the same zoom.
            this.WhenAnyValue(x => x.Type, x => x.Axis!.Orientation,
                              (type, orientation) => $"Return the {type} limit for the {AxisName(orientation)}.")
                .Subscribe(tooltip =>
                           {
                               PushToLimitA.ToolTip = tooltip;
                               PushToLimitB.ToolTip = tooltip;
                           }).DisposeWith(cleanup);

            // Which button was clicked does not matter: ZoomToLimit picks the direction from
            // Orientation and Type alone.
            PushToLimitA.Events().Click.Merge(PushToLimitB.Events().Click).Subscribe(_ => ZoomToLimit()).DisposeWith(cleanup);
            ReleaseLimit.Events().Click.Subscribe(_ => ReleaseLimitRoutine()).DisposeWith(cleanup);

            // ReSharper restore InconsistentNaming
        });
    }

    /// <summary>
    /// Maps the axis orientation and the limiter type to a zoom direction. For example, Vertical
    /// with Min gives YMin. It then raises the routed command with this control as the target, and
    /// it returns silently when no axis is set.
    /// </summary>
    private void ZoomToLimit()
    {
        if (this.Axis is null)
            return;
        ZoomToExtentDirection dir = (this.Axis.Orientation, this.Type) switch
                                    {
                                        (Orientation.Horizontal, LimiterType.Max) => ZoomToExtentDirection.XMax,
                                        (Orientation.Horizontal, LimiterType.Min) => ZoomToExtentDirection.XMin,
                                        (Orientation.Vertical, LimiterType.Max)   => ZoomToExtentDirection.YMax,
                                        (Orientation.Vertical, LimiterType.Min)   => ZoomToExtentDirection.YMin,
                                        _ => throw new InvalidOperationException($"Invalid limiter type: {this.Axis.Orientation} {this.Type}"),
                                    };
        ChartCommands.ZoomToLimitsCommand.Execute(dir, this);
    }

    /// <summary>
    /// SetCurrentValue writes NaN without replacing a binding on Limit, so the bound source sees
    /// the release. AutoRange.Always then lets the axis range itself again, and this code expects
    /// Axis to be non-null here.
    /// </summary>
    private void ReleaseLimitRoutine()
    {
        this.SetCurrentValue(LimitProperty, double.NaN);
        this.Axis!.AutoRange = AutoRange.Always;
    }

    /// <summary>
    /// Vertical alignment is Bottom only for a vertical Min limiter, and horizontal alignment is
    /// Left only for a horizontal Min limiter. For example, Horizontal with Max gives Top, Right, a
    /// Bottom dock and left/right chevrons, while Vertical with Min gives Bottom, Right, a Left
    /// dock and up/down chevrons.
    /// </summary>
    private void ArrangeButtons(Orientation orientation, LimiterType type)
    {
        ButtonsPanel.Orientation = orientation;
        ButtonsPanel.VerticalAlignment = (orientation, type) switch
                                         {
                                             (Orientation.Vertical, LimiterType.Max)   => VerticalAlignment.Top,
                                             (Orientation.Vertical, LimiterType.Min)   => VerticalAlignment.Bottom,
                                             (Orientation.Horizontal, LimiterType.Max) => VerticalAlignment.Top,
                                             (Orientation.Horizontal, LimiterType.Min) => VerticalAlignment.Top,
                                             _                                         => VerticalAlignment.Top
                                         };
        ButtonsPanel.HorizontalAlignment = (orientation, type) switch
                                           {
                                               (Orientation.Vertical, LimiterType.Max)   => HorizontalAlignment.Right,
                                               (Orientation.Vertical, LimiterType.Min)   => HorizontalAlignment.Right,
                                               (Orientation.Horizontal, LimiterType.Max) => HorizontalAlignment.Right,
                                               (Orientation.Horizontal, LimiterType.Min) => HorizontalAlignment.Left,
                                               _                                         => HorizontalAlignment.Right
                                           };
        DockPanel.SetDock(ButtonsPanel, orientation switch
                                        {
                                            Orientation.Horizontal => Dock.Bottom,
                                            Orientation.Vertical   => Dock.Left,
                                            _                      => throw new InvalidOperationException("Invalid limiter orientation")
                                        });
        // TryFindResource returns null when a key is not found, so the button is then left without
        // content.
        PushToLimitA.Content = orientation switch
                               {
                                   Orientation.Horizontal => TryFindResource(ChevronLeftIconKey),
                                   Orientation.Vertical   => TryFindResource(ChevronUpIconKey),
                                   _                      => throw new InvalidOperationException("Invalid limiter orientation")
                               };
        PushToLimitB.Content = orientation switch
                               {
                                   Orientation.Horizontal => TryFindResource(ChevronRightIconKey),
                                   Orientation.Vertical   => TryFindResource(ChevronDownIconKey),
                                   _                      => throw new InvalidOperationException("Invalid limiter orientation")
                               };
        // This must follow the panel assignment above so that the editor sits on the same vertical
        // edge as the buttons.
        this._limitEditor.VerticalAlignment = ButtonsPanel.VerticalAlignment;
    }

    // ReSharper disable once UnusedMethodReturnValue.Local
    private (double Zoom1, double Zoom2) GetZoomToCoordinates()
    {
        // Only a visible range of type IRange<double> is handled. A null axis also fails this
        // pattern and throws.
        if (this.Axis?.VisibleRange is not IRange<double> range)
            throw new NotSupportedException("Only Axes with IRange<double> ranges are supported");
        // The span keeps the opposite edge and ends at Limit. For example, with a range of 0..100
        // and Limit 80, Max gives the span 0..80, and Min with Limit 20 gives 20..100, both
        // converted to pixel coordinates.
        var calculator = this.Axis.GetCurrentCoordinateCalculator();
        (double min, double max) = this.Type switch
                                   {
                                       LimiterType.Max => (range.Min, this.Limit),
                                       LimiterType.Min => (this.Limit, range.Max),
                                       _ => throw new NotSupportedException("Only LimiterType.Max or LimiterType.Min are supported"),
                                   };
        return (calculator.GetCoordinate(min), calculator.GetCoordinate(max));
    }

    /// <summary>
    /// Supplies the axis name used in every tooltip text.
    /// </summary>
    private static string AxisName(Orientation orientation) => orientation switch
                                                               {
                                                                   Orientation.Horizontal => "X-axis",
                                                                   Orientation.Vertical   => "Y-axis",
                                                                   _ => throw new NotSupportedException("Only Horizontal or Vertical orientations are supported")
                                                               };

    /// <summary>
    /// Focusing and selecting all text lets the user type over the current value at once. The
    /// null-conditional calls do nothing when the sender is not a TextBoxBase.
    /// </summary>
    private void LimiterTextBox_OnLoad(object sender, RoutedEventArgs e)
    {
        var textBox = sender as TextBoxBase;
        Checker.ShouldBe(textBox is not null, "textBox is not null");
        textBox?.Focus();
        textBox?.SelectAll();
    }

    /// <summary>
    /// Enter closes the popup only while it is open. Other keys, and Enter on a closed popup, leave
    /// it unchanged, and the event is not marked handled.
    /// </summary>
    private void LimiterPopup_KeyDown(object sender, KeyEventArgs e)
    {
        var popup = sender as Popup;
        Checker.ShouldBe(popup is not null, "popup is not null");
        if (e.Key == Key.Enter && popup?.IsOpen == true)
            popup.IsOpen = false;
    }

    /// <summary>
    /// Picks the Max or Min accessor for the range and follows it on the axis range property. A
    /// range of type IRange&lt;double&gt; is watched directly with WhenAnyValue and keeps only
    /// double values. Any other range is read through AsDoubleRange and cast to double. Switch
    /// drops the previous range's stream whenever the axis gets a new range object.
    /// </summary>
    private static IObservable<double> RestrictCurrentLimit(LimiterType type, NumericAxis axis, DependencyProperty rangeProperty)
    {
        Expression<Func<IRange, IComparable>> property = type switch
                       {
                           LimiterType.Max => (r => r.Max),
                           LimiterType.Min => (r => r.Min),
                           _               => throw new NotSupportedException("Only LimiterType.Max or LimiterType.Min are supported")
                       };
        // ReSharper disable once PossiblyMistakenUseOfParamsMethod
        var compiledProperty = property.Compile();

        return axis.ObserveDependencyProperty<IRange>(rangeProperty)
                   .Select(range => range is IRange<double> typedRange
                                        ? ((IRange)typedRange).WhenAnyValue(property).OfType<double>()
                                        : range.WhenAny(property, _ => (double)compiledProperty(range.AsDoubleRange()))
                          // ReSharper disable once RedundantCast
                          ).Switch();
    }
}
