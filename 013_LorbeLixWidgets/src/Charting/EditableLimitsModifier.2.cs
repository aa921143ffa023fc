/*
 * Hosts up to four limiter elements on the chart's X and Y axis canvases, each wrapped in a styled
 * ContentControl that spans the axis. After the Loaded event, the modifier watches
 * ParentSurface.XAxis and YAxis. Each change removes that axis's containers, and once the new axis
 * is loaded, its ModifierAxisCanvas gets fresh max and min containers. All subscriptions live in
 * _cleanup, which OnUnloaded disposes and replaces after removing every container. OnDetached
 * calls OnUnloaded only if OnLoaded has run. Mouse moves over a container are marked handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ReactiveUI;
using SciChart.Charting.ChartModifiers;
using SciChart.Charting.Themes;
using SciChart.Charting.Visuals.Annotations;
using SciChart.Charting.Visuals.Axes;

namespace LorbeLix.Widgets.Charting
{
    public class EditableLimitsModifier : ChartModifierBase
    {
        #region Dependency Properties

        /// <summary>
        /// Style given to every container that AddLimiter creates; it is read only when a container
        /// is built.
        /// </summary>
        public static readonly DependencyProperty LimiterContainerStyleProperty = DependencyProperty.Register(
            nameof(LimiterContainerStyle), typeof(Style), typeof(EditableLimitsModifier), new PropertyMetadata(null)
        );

        /// <summary>
        /// These four elements are read only inside AddLimiter, and a null one gets no container.
        /// Nothing watches these properties, so a new value shows only after the axis canvas
        /// subscription emits again.
        /// </summary>
        public static readonly DependencyProperty YMaxLimiterProperty = DependencyProperty.Register(nameof(YMaxLimiter), typeof(FrameworkElement), typeof(EditableLimitsModifier), new PropertyMetadata(null));
        public static readonly DependencyProperty YMinLimiterProperty = DependencyProperty.Register(nameof(YMinLimiter), typeof(FrameworkElement), typeof(EditableLimitsModifier), new PropertyMetadata(null));
        public static readonly DependencyProperty XMaxLimiterProperty = DependencyProperty.Register(nameof(XMaxLimiter), typeof(FrameworkElement), typeof(EditableLimitsModifier), new PropertyMetadata(null));
        public static readonly DependencyProperty XMinLimiterProperty = DependencyProperty.Register(nameof(XMinLimiter), typeof(FrameworkElement), typeof(EditableLimitsModifier), new PropertyMetadata(null));

        /// <summary>
        /// Default is 10 by 10. Width is bound to the MinWidth of X containers and Height to the
        /// MinHeight of Y containers, so changes reach existing containers.
        /// </summary>
        public static readonly DependencyProperty LimiterBaseSizeProperty = DependencyProperty.Register(
            nameof(LimiterBaseSize), typeof(Size), typeof(EditableLimitsModifier), new PropertyMetadata(new Size(10, 10))
        );

        #endregion // Dependency Properties

        #region Properties

        public Style LimiterContainerStyle
        {
            get => (Style)GetValue(LimiterContainerStyleProperty);
            set => SetValue(LimiterContainerStyleProperty, value);
        }

        /// <summary>
        /// XmlIgnore keeps the hosted elements out of XML serialization of the modifier.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public FrameworkElement? YMaxLimiter
        {
            get => (FrameworkElement?)GetValue(YMaxLimiterProperty);
            set => SetValue(YMaxLimiterProperty, value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public FrameworkElement? YMinLimiter
        {
            get => (FrameworkElement?)GetValue(YMinLimiterProperty);
            set => SetValue(YMinLimiterProperty, value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public FrameworkElement? XMaxLimiter
        {
            get => (FrameworkElement?)GetValue(XMaxLimiterProperty);
            set => SetValue(XMaxLimiterProperty, value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public FrameworkElement? XMinLimiter
        {
            get => (FrameworkElement?)GetValue(XMinLimiterProperty);
            set => SetValue(XMinLimiterProperty, value);
        }

        public Size LimiterBaseSize
        {
            get => (Size)GetValue(LimiterBaseSizeProperty);
            set => SetValue(LimiterBaseSizeProperty, value);
        }

        #endregion // Properties

        #region Fields

        /// <summary>
        /// Set at the end of OnLoaded and never cleared by OnUnloaded, so it only tells whether
        /// OnLoaded has run at least once.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Each container is non-null only between AddLimiter and RemoveLimiter; RemoveLimiter
        /// relies on it still being a child of its canvas.
        /// </summary>
        private ContentControl? _yMaxLimiterContainer;
        private ContentControl? _yMinLimiterContainer;
        private ContentControl? _xMaxLimiterContainer;
        private ContentControl? _xMinLimiterContainer;

        #endregion // Fields

        #region Modifier Lifecycle

        public override void OnAttached()
        {
            base.OnAttached();
            // Setup waits for the Loaded event; OnDetached unhooks this handler again.
            Loaded += OnLoaded;
        }

        public override void OnDetached()
        {
            // Containers and subscriptions are cleared only if OnLoaded has run, and before base
            // detach.
            if (_loaded)
            {
                OnUnloaded();
            }

            base.OnDetached();
            Loaded -= OnLoaded;
        }

        #endregion // Modifier Lifecycle

        #region Modifier Event Hooks

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_loaded)
            {
                OnUnloaded();
            }

            // WhenAnyValue emits the current axis at once and again on each change; every emission
            // removes the X containers built for the previous axis.
            this.WhenAnyValue(x => x.ParentSurface.XAxis)
                .Subscribe(_ =>
                {
                    RemoveLimiter(ref _xMaxLimiterContainer);
                    RemoveLimiter(ref _xMinLimiterContainer);
                })
                .DisposeWith(_cleanup);

            this.WhenAnyValue(x => x.ParentSurface.YAxis)
                .Subscribe(_ =>
                {
                    RemoveLimiter(ref _yMaxLimiterContainer);
                    RemoveLimiter(ref _yMinLimiterContainer);
                })
                .DisposeWith(_cleanup);

            // Emits the axis canvas once the axis is loaded, and AddLimiter then builds the max
            // and min containers on it. Example: swapping in an unloaded XAxis clears the X
            // containers at once, but new ones appear only on that axis's Loaded event.
            WhenAxisCanvasLoaded(x => x.ParentSurface.XAxis)
                .Subscribe(axisCanvas =>
                {
                    AddLimiter(axisCanvas, XMaxLimiter, out _xMaxLimiterContainer, Placements.XMax);
                    AddLimiter(axisCanvas, XMinLimiter, out _xMinLimiterContainer, Placements.XMin);
                })
                .DisposeWith(_cleanup);

            WhenAxisCanvasLoaded(x => x.ParentSurface.YAxis)
                .Subscribe(axisCanvas =>
                {
                    AddLimiter(axisCanvas, YMaxLimiter, out _yMaxLimiterContainer, Placements.YMax);
                    AddLimiter(axisCanvas, YMinLimiter, out _yMinLimiterContainer, Placements.YMin);
                })
                .DisposeWith(_cleanup);

            // OnLoaded can run again after a reload; the earlier subscriptions and containers are
            // removed at its start before subscribing again.
            _loaded = true;
        }

        private void OnUnloaded()
        {
            RemoveLimiter(ref _yMaxLimiterContainer);
            RemoveLimiter(ref _yMinLimiterContainer);
            RemoveLimiter(ref _xMaxLimiterContainer);
            RemoveLimiter(ref _xMinLimiterContainer);

            // A disposed CompositeDisposable disposes anything added to it later right away, so
            // the next OnLoaded needs a fresh one.
            _cleanup.Dispose();
            _cleanup = new CompositeDisposable();
        }

        #endregion // Modifier Event Hooks

        #region Implementation

        private void AddLimiter(
            IAnnotationCanvas canvas,
            FrameworkElement? limiter,
            out ContentControl? container,
            Placements.Placement placement
        )
        {
            // A null limiter or canvas leaves the field null, which RemoveLimiter then skips.
            if (limiter == null || canvas == null)
            {
                container = null;
                return;
            }

            container = new ContentControl
            {
                Style = LimiterContainerStyle,
                Content = limiter
            };
            canvas.Children.Add(container);

            // Unhooked again in RemoveLimiter.
            container.MouseMove += OnLimiterMouseMove;

            // X placements are horizontal. There, Height follows the canvas's ActualHeight and
            // MinWidth follows LimiterBaseSize.Width, while Y placements swap both roles. With the
            // default size on a 30-high X canvas, the container is 30 high and at least 10 wide.
            if (placement.IsHorizontal)
            {
                container.SetBinding(FrameworkElement.MinWidthProperty, new Binding(string.Join(".", nameof(LimiterBaseSize), nameof(LimiterBaseSize.Width))) { Source = this });
                container.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(canvas.ActualHeight)) { Source = canvas });
            }
            else
            {
                container.SetBinding(FrameworkElement.MinHeightProperty, new Binding(string.Join(".", nameof(LimiterBaseSize), nameof(LimiterBaseSize.Height))) { Source = this });
                container.SetBinding(FrameworkElement.WidthProperty, new Binding(nameof(canvas.ActualWidth)) { Source = canvas });
            }

            // Each attached property listed in Sicks is set to 0: Top and Right for XMax, and Top,
            // Right and Left for YMax.
            foreach (var prop in placement.Sicks)
            {
                container.SetValue(prop, (double)0);
            }
        }

        /// <summary>
        /// Reverses AddLimiter and nulls the caller's field through ref. The parent must be an
        /// IAnnotationCanvas or the cast throws. Clearing Content detaches the limiter element,
        /// since a WPF element can be the content of only one container at a time.
        /// </summary>
        private void RemoveLimiter(ref ContentControl? container)
        {
            if (container == null)
                return;

            container.MouseMove -= OnLimiterMouseMove;

            ((IAnnotationCanvas)container.Parent).Children.Remove(container);
            container.Content = null;

            container = null;
        }

        /// <summary>
        /// OfType drops null axes and axes not derived from AxisBase. An already loaded axis yields
        /// its ModifierAxisCanvas at once; otherwise only its first Loaded event counts. Switch
        /// keeps only the newest axis, so a wait on an axis that was replaced before loading is
        /// dropped.
        /// </summary>
        private IObservable<IAnnotationCanvas> WhenAxisCanvasLoaded(Expression<Func<EditableLimitsModifier, IAxis>> selector)
        {
            return this.WhenAnyValue(selector)
                .OfType<AxisBase>()
                .Select(axis =>
                    (axis.IsLoaded
                        ? Observable.Return(Unit.Default)
                        : Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                                h => axis.Loaded += h,
                                h => axis.Loaded -= h)
                            .Take(1)
                            .Select(_ => Unit.Default))
                    .Select(_ => axis.ModifierAxisCanvas))
                .Switch();
        }

        #endregion // Implementation

        #region Event Handling

        private void OnLimiterMouseMove(object sender, MouseEventArgs e)
        {
            // Handled stops the MouseMove from reaching handlers further up the route that skip
            // handled events.
            e.Handled = true;
        }

        #endregion // Event Handling

        #region Cleanup

        /// <summary>
        /// Holds every subscription made in OnLoaded; OnUnloaded replaces it after each dispose.
        /// </summary>
        private CompositeDisposable _cleanup = new CompositeDisposable();

        #endregion // Cleanup

        #region Internals

        /// <summary>
        /// Each property builds a new Placement on every access; IsHorizontal is true only for the
        /// X placements.
        /// </summary>
        private static class Placements
        {
            public static Placement YMax => new Placement([AxisCanvas.TopProperty, AxisCanvas.RightProperty, AxisCanvas.LeftProperty], false);
            public static Placement YMin => new Placement([AxisCanvas.BottomProperty, AxisCanvas.RightProperty], false);
            public static Placement XMax => new Placement([AxisCanvas.TopProperty, AxisCanvas.RightProperty], true);
            public static Placement XMin => new Placement([AxisCanvas.TopProperty, AxisCanvas.LeftProperty], true);

            public record Placement(DependencyProperty[] Sicks, bool IsHorizontal);
        }

        #endregion // Internals
    }
}
