/*
 * Shows or hides its content by animating a collapse progress from 0 (expanded) to 1 (collapsed)
 * together with Opacity. Changing IsExpanded runs AnimateTo, which starts both animations through
 * StartAnimations. Their completion, or a zero duration, ends in ApplyFinalState, which pins the
 * values and sets Visibility. Because progress affects layout, every animation tick re-runs
 * MeasureOverride, which records the content's unshrunk size in _contentSize, and then
 * ArrangeOverride, which reuses that size to shift the child so the chosen edge or the center
 * stays in view. OnLoaded records the base opacity once and snaps to the current state without
 * animating.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LorbeLix.Widgets;

public class AnimatedCollapsablePanel : ContentControl
{
    public static readonly DependencyProperty CollapseDurationProperty =
        DependencyProperty.Register(nameof(CollapseDuration), typeof(Duration), typeof(AnimatedCollapsablePanel),
            new PropertyMetadata(new Duration(TimeSpan.FromMilliseconds(300))));

    public static readonly DependencyProperty ExpandDurationProperty =
        DependencyProperty.Register(nameof(ExpandDuration), typeof(Duration), typeof(AnimatedCollapsablePanel),
            new PropertyMetadata(new Duration(TimeSpan.FromMilliseconds(300))));

    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(AnimatedCollapsablePanel),
            new FrameworkPropertyMetadata(true, OnIsExpandedChanged));

    public static readonly DependencyProperty HorizontalDirectionProperty =
        DependencyProperty.Register(nameof(HorizontalDirection), typeof(HorizontalCollapseDirection),
            typeof(AnimatedCollapsablePanel), new PropertyMetadata(HorizontalCollapseDirection.None));

    public static readonly DependencyProperty VerticalDirectionProperty =
        DependencyProperty.Register(nameof(VerticalDirection), typeof(VerticalCollapseDirection),
            typeof(AnimatedCollapsablePanel), new PropertyMetadata(VerticalCollapseDirection.None));

    /// <summary>
    /// 0 means fully expanded and 1 fully collapsed; the Affects flags make each animated value lay
    /// out this panel and its parent again, which is what drives the visible size change.
    /// </summary>
    public static readonly DependencyProperty CollapseProgressProperty =
        DependencyProperty.Register(nameof(CollapseProgress), typeof(double), typeof(AnimatedCollapsablePanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange
                | FrameworkPropertyMetadataOptions.AffectsParentMeasure | FrameworkPropertyMetadataOptions.AffectsParentArrange));

    /// <summary>
    /// Opacity to return to when expanding; it is captured on the first Loaded only, so a later
    /// load while collapsed at opacity 0 does not overwrite it.
    /// </summary>
    private double _originalOpacity = 1;
    private bool _originalOpacityCaptured;
    /// <summary>
    /// Unshrunk content size written by MeasureOverride and read by ArrangeOverride, so arrange
    /// relies on measure having run first.
    /// </summary>
    private Size _contentSize = Size.Empty;

    public AnimatedCollapsablePanel()
    {
        Loaded += OnLoaded;
        // Clipping hides whatever part of the child is shifted or sized beyond the shrinking
        // panel.
        ClipToBounds = true;
        IsTabStop = false;
        Focusable = false;
    }

    public Duration CollapseDuration
    {
        get => (Duration)GetValue(CollapseDurationProperty);
        set => SetValue(CollapseDurationProperty, value);
    }

    public Duration ExpandDuration
    {
        get => (Duration)GetValue(ExpandDurationProperty);
        set => SetValue(ExpandDurationProperty, value);
    }

    private static void OnIsExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AnimatedCollapsablePanel panel)
            panel.AnimateTo((bool)e.NewValue);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public HorizontalCollapseDirection HorizontalDirection
    {
        get => (HorizontalCollapseDirection)GetValue(HorizontalDirectionProperty);
        set => SetValue(HorizontalDirectionProperty, value);
    }

    public VerticalCollapseDirection VerticalDirection
    {
        get => (VerticalCollapseDirection)GetValue(VerticalDirectionProperty);
        set => SetValue(VerticalDirectionProperty, value);
    }

    public double CollapseProgress
    {
        get => (double)GetValue(CollapseProgressProperty);
        private set => SetValue(CollapseProgressProperty, value);
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        // Detach from the old child so its later size changes no longer invalidate this panel's
        // layout.
        if (oldContent is FrameworkElement oldChild)
            oldChild.SizeChanged -= Child_SizeChanged;

        base.OnContentChanged(oldContent, newContent);

        // The panel's size is derived from the child, so a child that resizes itself must trigger
        // a new measure.
        if (newContent is FrameworkElement newChild)
            newChild.SizeChanged += Child_SizeChanged;

        InvalidateMeasure();
        InvalidateArrange();
    }

    private void Child_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        InvalidateMeasure();
        InvalidateArrange();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_originalOpacityCaptured)
        {
            _originalOpacity = Opacity;
            _originalOpacityCaptured = true;
        }

        if (IsExpanded)
            ApplyFinalState(0, _originalOpacity, Visibility.Visible);
        else
            ApplyFinalState(1, 0, Visibility.Collapsed);
    }

    private void AnimateTo(bool expand)
    {
        // Read the current animated values, remove the running animations (the properties would
        // then fall back to their old base values), and store the read values as base values, so a
        // reversal mid-way continues from the visible position instead of jumping.
        var currentProgress = CollapseProgress;
        var currentOpacity = Opacity;
        BeginAnimation(CollapseProgressProperty, null);
        BeginAnimation(OpacityProperty, null);
        CollapseProgress = currentProgress;
        Opacity = currentOpacity;
        // Content must be visible while it animates in either direction; a collapse sets Collapsed
        // only when it finishes.
        Visibility = Visibility.Visible;
        if (expand)
        {
            // A zero or negative span skips the animation and applies the end state at once.
            var duration = EffectiveDuration(ExpandDuration, 300);
            if (duration.HasTimeSpan && duration.TimeSpan <= TimeSpan.Zero)
            {
                ApplyFinalState(0, _originalOpacity, Visibility.Visible);
                return;
            }

            StartAnimations(0, _originalOpacity, duration, duration, EasingMode.EaseInOut, EasingMode.EaseOut, true, Visibility.Visible);
        }
        else
        {
            var duration = EffectiveDuration(CollapseDuration, 300);
            if (duration.HasTimeSpan && duration.TimeSpan <= TimeSpan.Zero)
            {
                ApplyFinalState(1, 0, Visibility.Collapsed);
                return;
            }

            // The fade ends before the shrinking does: a 300 ms collapse fades out in 210 ms,
            // while an expand fades in over the full duration.
            var opacityDuration = new Duration(TimeSpan.FromMilliseconds(Math.Max(0, duration.TimeSpan.TotalMilliseconds * 0.7)));
            StartAnimations(1, 0, duration, opacityDuration, EasingMode.EaseInOut, EasingMode.EaseIn, false, Visibility.Collapsed);
        }
    }

    private static Duration EffectiveDuration(Duration configured, double defaultMs)
    {
        // Only durations with a concrete time span are kept; Duration.Automatic and
        // Duration.Forever are replaced by the default.
        return configured.HasTimeSpan ? configured : new Duration(TimeSpan.FromMilliseconds(defaultMs));
    }

    private void StartAnimations(double toProgress, double toOpacity, Duration progressDuration, Duration opacityDuration, EasingMode progressEase, EasingMode opacityEase,
        bool expectedExpanded, Visibility finalVisibility)
    {
        // No From value is set, so each animation starts at the property's current value, which
        // AnimateTo has just stored as the base value.
        var progressAnimation = new DoubleAnimation
        {
            To = toProgress,
            Duration = progressDuration,
            EasingFunction = new CubicEase { EasingMode = progressEase },
            FillBehavior = FillBehavior.HoldEnd
        };

        var opacityAnimation = new DoubleAnimation
        {
            To = toOpacity,
            Duration = opacityDuration,
            EasingFunction = new CubicEase { EasingMode = opacityEase },
            FillBehavior = FillBehavior.HoldEnd
        };
        
        // Only the progress animation finishes the transition; the final state is applied
        // afterwards on the dispatcher at Render priority.
        progressAnimation.Completed += (_, _) =>
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Ignore the callback if the user already switched direction.
                if (IsExpanded != expectedExpanded)
                    return;
                ApplyFinalState(toProgress, toOpacity, finalVisibility);
            }, DispatcherPriority.Render);
        };

        BeginAnimation(CollapseProgressProperty, progressAnimation, HandoffBehavior.SnapshotAndReplace);
        BeginAnimation(OpacityProperty, opacityAnimation, HandoffBehavior.SnapshotAndReplace);
    }

    private void ApplyFinalState(double progress, double opacity, Visibility visibility)
    {
        // Base values are written before the animations are removed, so removing them does not
        // reveal an older base value; Visibility changes last.
        CollapseProgress = progress;
        Opacity = opacity;
        BeginAnimation(CollapseProgressProperty, null);
        BeginAnimation(OpacityProperty, null);
        Visibility = visibility;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // With Stretch alignment and a finite constraint the constraint size is used, so in a
        // 300-wide slot a child desiring 120 gives a content width of 300; in other cases the
        // child's desired size is used.
        static double CalculateDimension(bool stretch, double constraintSize, double contentSize)
        {
            if (!stretch || !double.IsFinite(constraintSize))
                return contentSize;

            // When the parent forces stretch, the final content size is not known yet.
            return constraintSize;
        }

        // Prefers the first visual child, such as the template root, and falls back to Content
        // before a template has been applied.
        var child = (VisualTreeHelper.GetChildrenCount(this) > 0 ? VisualTreeHelper.GetChild(this, 0) : Content) as UIElement;
        if (child is null)
            return Size.Empty;

        // The child is measured against the full constraint, so its desired size is the unshrunk
        // size, and only the returned panel size shrinks.
        child.Measure(constraint);

        _contentSize = new Size(
            CalculateDimension(HorizontalAlignment == HorizontalAlignment.Stretch, constraint.Width, child.DesiredSize.Width),
            CalculateDimension(VerticalAlignment == VerticalAlignment.Stretch, constraint.Height, child.DesiredSize.Height));

        return CalculatePanelSize(_contentSize, CollapseProgress);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        var child = (VisualTreeHelper.GetChildrenCount(this) > 0 ? VisualTreeHelper.GetChild(this, 0) : Content) as UIElement;
        if (child is null)
            return arrangeBounds;

        var childRect = CalculateChildRect(_contentSize, CollapseProgress);

        child.Arrange(childRect);

        return arrangeBounds;
    }

    private Size CalculatePanelSize(Size contentSize, double progress)
    {
        // A direction of None keeps its factor at 1. Example: content 200×100 at progress 0.25
        // with horizontal Right and vertical None gives 150×100.
        if (progress <= 0)
            return contentSize;

        var widthFactor = 1.0;
        var heightFactor = 1.0;

        if (HorizontalDirection is HorizontalCollapseDirection.Right or HorizontalCollapseDirection.Left or HorizontalCollapseDirection.Center)
            widthFactor = 1.0 - progress;

        if (VerticalDirection is VerticalCollapseDirection.Down or VerticalCollapseDirection.Up or VerticalCollapseDirection.Center)
            heightFactor = 1.0 - progress;

        return new Size(
            Math.Max(0, contentSize.Width * widthFactor),
            Math.Max(0, contentSize.Height * heightFactor));
    }

    /// <summary>
    /// The child keeps its full content size and only its offset moves. With width 200 and progress
    /// 0.25, Right gives x = -50, so the child's right edge stays at the panel's right edge; Center
    /// gives x = -25, cutting 25 from each side; Left keeps x = 0 and the right part is clipped.
    /// </summary>
    private Rect CalculateChildRect(Size panelSize, double progress)
    {
        double x = 0;
        double y = 0;

        switch (HorizontalDirection)
        {
            case HorizontalCollapseDirection.Right:
                x = -progress * panelSize.Width;
                break;
            case HorizontalCollapseDirection.Center:
                x = -progress * panelSize.Width / 2;
                break;
        }

        switch (VerticalDirection)
        {
            case VerticalCollapseDirection.Down:
                y = -progress * panelSize.Height;
                break;
            case VerticalCollapseDirection.Center:
                y = -progress * panelSize.Height / 2;
                break;
        }

        return new Rect(x, y, panelSize.Width, panelSize.Height);
    }
}
