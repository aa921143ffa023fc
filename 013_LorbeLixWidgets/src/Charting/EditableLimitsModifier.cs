/*
 * Places user-supplied limit handles at each end of a chart surface's X and Y axes, and places
 * them again when an axis is swapped. Work starts on the modifier's Loaded event. Subscriptions on
 * each parent-surface axis first remove that axis's old containers. They then wait for the new
 * axis to load and add each handle, wrapped in a styled ContentControl, to that axis's modifier
 * canvas. Detaching removes every container and disposes the subscriptions.
 */
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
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

namespace LorbeLix.Widgets.Charting;

public class EditableLimitsModifier : ChartModifierBase
{
	/// <summary>
	/// Holds the subscriptions made in OnLoaded. It is replaced by a fresh set after disposal,
	/// because a disposed CompositeDisposable disposes anything added to it straight away.
	/// </summary>
	private CompositeDisposable _cleanup = [];

	public static readonly DependencyProperty LimiterContainerStyleProperty = DependencyProperty.Register(
		nameof(LimiterContainerStyle),
		typeof(Style),
		typeof(EditableLimitsModifier),
		new(default(Style))
	);

	public Style LimiterContainerStyle
	{
		get => (Style)GetValue(LimiterContainerStyleProperty);
		set => SetValue(LimiterContainerStyleProperty, value);
	}

	public static readonly DependencyProperty YMaxLimiterProperty = DependencyProperty.Register(
		nameof(YMaxLimiter),
		typeof(FrameworkElement),
		typeof(EditableLimitsModifier),
		new(default(FrameworkElement))
	);

	[System.Xml.Serialization.XmlIgnore]
	public FrameworkElement YMaxLimiter
	{
		get => (FrameworkElement)GetValue(YMaxLimiterProperty);
		set => SetValue(YMaxLimiterProperty, value);
	}

	public static readonly DependencyProperty YMinLimiterProperty = DependencyProperty.Register(
		nameof(YMinLimiter),
		typeof(FrameworkElement),
		typeof(EditableLimitsModifier),
		new(default(FrameworkElement))
	);

	[System.Xml.Serialization.XmlIgnore]
	public FrameworkElement YMinLimiter
	{
		get => (FrameworkElement)GetValue(YMinLimiterProperty);
		set => SetValue(YMinLimiterProperty, value);
	}

	public static readonly DependencyProperty XMaxLimiterProperty = DependencyProperty.Register(
		nameof(XMaxLimiter),
		typeof(FrameworkElement),
		typeof(EditableLimitsModifier),
		new(default(FrameworkElement))
	);

	[System.Xml.Serialization.XmlIgnore]
	public FrameworkElement XMaxLimiter
	{
		get => (FrameworkElement)GetValue(XMaxLimiterProperty);
		set => SetValue(XMaxLimiterProperty, value);
	}

	public static readonly DependencyProperty XMinLimiterProperty = DependencyProperty.Register(
		nameof(XMinLimiter),
		typeof(FrameworkElement),
		typeof(EditableLimitsModifier),
		new(default(FrameworkElement))
	);

	[System.Xml.Serialization.XmlIgnore]
	public FrameworkElement XMinLimiter
	{
		get => (FrameworkElement)GetValue(XMinLimiterProperty);
		set => SetValue(XMinLimiterProperty, value);
	}

	/// <summary>
	/// Minimum thickness of a limiter along its axis: Width applies to X limiters and Height to Y
	/// limiters. It reaches the containers through bindings, so a change also applies to containers
	/// already on a canvas. Defaults to 10 by 10.
	/// </summary>
	public static readonly DependencyProperty LimiterBaseSizeProperty = DependencyProperty.Register(
		nameof(LimiterBaseSize),
		typeof(Size),
		typeof(EditableLimitsModifier),
		new(new Size(10, 10))
	);

	public Size LimiterBaseSize
	{
		get => (Size)GetValue(LimiterBaseSizeProperty);
		set => SetValue(LimiterBaseSizeProperty, value);
	}

	/// <summary>
	/// Containers currently on an axis canvas, or null when there are none. RemoveLimiter reads
	/// their Parent to take them off again.
	/// </summary>
	private ContentControl? _yMaxLimiterContainer;
	private ContentControl? _yMinLimiterContainer;
	private ContentControl? _xMaxLimiterContainer;
	private ContentControl? _xMinLimiterContainer;

	private bool _loaded;

	public override void OnAttached()
	{
		base.OnAttached();
		Loaded += OnLoaded;
	}

	public override void OnDetached()
	{
		if (_loaded)
		{
			OnUnloaded();
		}

		base.OnDetached();
		Loaded -= OnLoaded;
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		if (_loaded)
		{
			OnUnloaded();
		}

		// These are registered before the add subscriptions, so when the X axis changes the old X
		// containers come off before new ones are added. The initial emission finds null fields
		// and does nothing.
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

		WhenModifierAxisCanvasReady(x => x.ParentSurface.XAxis)
			.Subscribe(axisCanvas =>
			{
				AddLimiter(axisCanvas, XMaxLimiter, out _xMaxLimiterContainer, Placements.XMax);
				AddLimiter(axisCanvas, XMinLimiter, out _xMinLimiterContainer, Placements.XMin);
			})
			.DisposeWith(_cleanup);

		WhenModifierAxisCanvasReady(x => x.ParentSurface.YAxis)
			.Subscribe(axisCanvas =>
			{
				AddLimiter(axisCanvas, YMaxLimiter, out _yMaxLimiterContainer, Placements.YMax);
				AddLimiter(axisCanvas, YMinLimiter, out _yMinLimiterContainer, Placements.YMin);
			})
			.DisposeWith(_cleanup);

		_loaded = true;
	}

	private void OnUnloaded()
	{
		RemoveLimiter(ref _yMaxLimiterContainer);
		RemoveLimiter(ref _yMinLimiterContainer);
		RemoveLimiter(ref _xMaxLimiterContainer);
		RemoveLimiter(ref _xMinLimiterContainer);

		_cleanup.Dispose();
		_cleanup = [];
	}

	private void AddLimiter(
		IAnnotationCanvas canvas,
		FrameworkElement limiter,
		out ContentControl container,
		Placements.Placement placement
	)
	{
		// A limiter that was never set, or an axis without a modifier canvas, leaves the container
		// null, so RemoveLimiter later skips it.
		if (limiter is null || canvas is null)
		{
			container = null!;
			return;
		}

		container = new()
		{
			Style = LimiterContainerStyle,
			Content = limiter
		};

		canvas.Children.Add(container);
		container.MouseMove += OnLimiterMouseMove;

		// X limiters get a minimum width and the canvas height, and Y limiters get a minimum
		// height and the canvas width. With the default base size, an X limiter is at least 10
		// wide and as tall as the X axis overlay.
		if (placement.IsHorizontal)
		{
			container.SetBinding(
				MinWidthProperty,
				new Binding($"{nameof(LimiterBaseSize)}.{nameof(Size.Width)}") { Source = this }
			);

			container.SetBinding(HeightProperty, new Binding(nameof(ActualHeight)) { Source = canvas });
		}
		else
		{
			container.SetBinding(
				MinHeightProperty,
				new Binding($"{nameof(LimiterBaseSize)}.{nameof(Size.Height)}") { Source = this }
			);

			container.SetBinding(WidthProperty, new Binding(nameof(ActualWidth)) { Source = canvas });
		}

		// Sets each listed AxisCanvas attached property to zero, pinning the container to those
		// edges; for XMax that is Top and Right.
		foreach (var edgeProperty in placement.EdgeProperties)
		{
			container.SetValue(edgeProperty, 0.0);
		}
	}

	private void RemoveLimiter(ref ContentControl? container)
	{
		if (container is null)
		{
			return;
		}

		container.MouseMove -= OnLimiterMouseMove;
		((IAnnotationCanvas)container.Parent).Children.Remove(container);
		container.Content = null;
		container = null;
	}

	/// <summary>
	/// Marks mouse moves over a limiter as handled, so handlers further up the route that skip
	/// handled events do not also react to them.
	/// </summary>
	private void OnLimiterMouseMove(object sender, MouseEventArgs e)
	{
		e.Handled = true;
	}

	/// <summary>
	/// Emits an axis's modifier canvas once that axis is loaded, or immediately if it already is.
	/// Nulls and axes that are not AxisBase are dropped. Switch abandons the wait for one axis as
	/// soon as the selector yields another.
	/// </summary>
	private IObservable<IAnnotationCanvas> WhenModifierAxisCanvasReady(
		Expression<Func<EditableLimitsModifier, IAxis>> selector
	) =>
		this.WhenAnyValue(selector)
			.OfType<AxisBase>()
			.Select(axis =>
				(axis.IsLoaded
					? Observable.Return(Unit.Default)
					: Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
						h => axis.Loaded += h,
						h => axis.Loaded -= h
					).Take(1).Select(_ => Unit.Default))
				.Select(_ => axis.ModifierAxisCanvas)
			)
			.Switch();

	/// <summary>
	/// Each property builds a fresh Placement that lists the attached edge properties to set to
	/// zero and whether the limiter lies along a horizontal axis.
	/// </summary>
	private static class Placements
	{
		public static Placement YMax =>
			new(
				new[]
				{
					AxisCanvas.TopProperty,
					AxisCanvas.RightProperty,
					AxisCanvas.LeftProperty
				},
				false
			);

		public static Placement YMin =>
			new(
				new[]
				{
					AxisCanvas.BottomProperty,
					AxisCanvas.RightProperty
				},
				false
			);

		public static Placement XMax =>
			new(
				new[]
				{
					AxisCanvas.TopProperty,
					AxisCanvas.RightProperty
				},
				true
			);

		public static Placement XMin =>
			new(
				new[]
				{
					AxisCanvas.TopProperty,
					AxisCanvas.LeftProperty
				},
				true
			);

		public record Placement(DependencyProperty[] EdgeProperties, bool IsHorizontal);
	}
}
