/*
 * Stand-in for the charting library's annotations and annotation view models
 * (SciChart.Charting.Visuals.Annotations, SciChart.Charting.Model.ChartSeries), written from the
 * program's calls. An annotation holds its position and the styling set on it (dependency properties,
 * since the program's XAML styles them) and draws nothing of its own. An annotations source
 * collection turns annotation view models into annotations bound to them and follows the
 * view-model collection.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using SciChart.Charting.Visuals.Annotations;

namespace SciChart.Charting.Visuals.Annotations
{
    /// <summary>Where the label of a line annotation sits.</summary>
    public enum LabelPlacement
    {
        Auto,
        Axis,
        Left,
        Right,
        Top,
        Bottom,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
    }

    /// <summary>An annotation as surfaces and modifiers see it.</summary>
    public interface IAnnotation
    {
        /// <summary>
        /// Only position, selection, editing, hiding and DataContext are declared here. The
        /// charting library's IAnnotation also has the second corner (X2, Y2), the axis ids and the
        /// members used to draw and place the annotation on a surface.
        /// </summary>
        IComparable X1 { get; set; }

        IComparable Y1 { get; set; }

        bool IsSelected { get; set; }

        bool IsEditable { get; set; }

        bool IsHidden { get; set; }

        object DataContext { get; set; }
    }

    /// <summary>A canvas annotations and modifier elements are placed on.</summary>
    public interface IAnnotationCanvas
    {
        UIElementCollection Children { get; }

        double ActualWidth { get; }

        double ActualHeight { get; }
    }

    /// <summary>The annotation layer of a surface.</summary>
    public class AnnotationCanvas : Canvas, IAnnotationCanvas
    {
    }

    /// <summary>The annotations of a surface.</summary>
    public class AnnotationCollection : ObservableCollection<IAnnotation>
    {
    }

    /// <summary>Shared part of the annotations: position, selection, editability and stroke.</summary>
    public abstract class AnnotationBase : ContentControl, IAnnotation
    {
        public static readonly DependencyProperty X1Property = DependencyProperty.Register(
            nameof(X1), typeof(IComparable), typeof(AnnotationBase),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty Y1Property = DependencyProperty.Register(
            nameof(Y1), typeof(IComparable), typeof(AnnotationBase),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(AnnotationBase),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            nameof(IsEditable), typeof(bool), typeof(AnnotationBase), new PropertyMetadata(false));

        public static readonly DependencyProperty IsHiddenProperty = DependencyProperty.Register(
            nameof(IsHidden), typeof(bool), typeof(AnnotationBase),
            new PropertyMetadata(false, (d, e) => ((AnnotationBase)d).Visibility = (bool)e.NewValue ? Visibility.Collapsed : Visibility.Visible));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Brush), typeof(AnnotationBase), new PropertyMetadata(null));

        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            nameof(StrokeThickness), typeof(double), typeof(AnnotationBase), new PropertyMetadata(1.0));

        public IComparable X1
        {
            get => (IComparable)GetValue(X1Property);
            set => SetValue(X1Property, value);
        }

        public IComparable Y1
        {
            get => (IComparable)GetValue(Y1Property);
            set => SetValue(Y1Property, value);
        }

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public bool IsEditable
        {
            get => (bool)GetValue(IsEditableProperty);
            set => SetValue(IsEditableProperty, value);
        }

        public bool IsHidden
        {
            get => (bool)GetValue(IsHiddenProperty);
            set => SetValue(IsHiddenProperty, value);
        }

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }
    }

    /// <summary>A line annotation that can show a label with its value.</summary>
    public abstract class LineAnnotationWithLabelsBase : AnnotationBase
    {
        public static readonly DependencyProperty ShowLabelProperty = DependencyProperty.Register(
            nameof(ShowLabel), typeof(bool), typeof(LineAnnotationWithLabelsBase), new PropertyMetadata(false));

        public static readonly DependencyProperty LabelPlacementProperty = DependencyProperty.Register(
            nameof(LabelPlacement), typeof(LabelPlacement), typeof(LineAnnotationWithLabelsBase), new PropertyMetadata(LabelPlacement.Auto));

        public bool ShowLabel
        {
            get => (bool)GetValue(ShowLabelProperty);
            set => SetValue(ShowLabelProperty, value);
        }

        public LabelPlacement LabelPlacement
        {
            get => (LabelPlacement)GetValue(LabelPlacementProperty);
            set => SetValue(LabelPlacementProperty, value);
        }
    }

    /// <summary>A vertical line at X1 (a marker).</summary>
    public class VerticalLineAnnotation : LineAnnotationWithLabelsBase
    {
    }

    /// <summary>The vertical lines of a vertical slice modifier.</summary>
    public class VerticalLineAnnotationCollection : ObservableCollection<VerticalLineAnnotation>
    {
    }
}

namespace SciChart.Charting.Model.ChartSeries
{
    /// <summary>The view model of an annotation.</summary>
    public interface IAnnotationViewModel : INotifyPropertyChanged
    {
        IComparable X1 { get; set; }

        IComparable Y1 { get; set; }

        bool IsHidden { get; set; }

        bool IsEditable { get; set; }

        bool IsSelected { get; set; }

        /// <summary>Resource key of the style the annotation made from this view model gets.</summary>
        string StyleKey { get; set; }
    }

    /// <summary>Shared part of the annotation view models, with change notification.</summary>
    public abstract class BaseAnnotationViewModel : IAnnotationViewModel
    {
        private IComparable _x1 = null!;
        private IComparable _y1 = null!;
        private bool _isHidden;
        private bool _isEditable;
        private bool _isSelected;
        private string _styleKey = null!;

        public event PropertyChangedEventHandler? PropertyChanged;

        public IComparable X1
        {
            get => _x1;
            set => Set(ref _x1, value);
        }

        public IComparable Y1
        {
            get => _y1;
            set => Set(ref _y1, value);
        }

        public bool IsHidden
        {
            get => _isHidden;
            set => Set(ref _isHidden, value);
        }

        public bool IsEditable
        {
            get => _isEditable;
            set => Set(ref _isEditable, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public string StyleKey
        {
            get => _styleKey;
            set => Set(ref _styleKey, value);
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "") =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>The view model of a vertical line annotation.</summary>
    public class VerticalLineAnnotationViewModel : BaseAnnotationViewModel
    {
        private bool _showLabel;
        private double _strokeThickness = 1;
        private LabelPlacement _labelPlacement = LabelPlacement.Auto;
        private VerticalAlignment _verticalAlignment = VerticalAlignment.Stretch;

        public bool ShowLabel
        {
            get => _showLabel;
            set => Set(ref _showLabel, value);
        }

        public double StrokeThickness
        {
            get => _strokeThickness;
            set => Set(ref _strokeThickness, value);
        }

        public LabelPlacement LabelPlacement
        {
            get => _labelPlacement;
            set => Set(ref _labelPlacement, value);
        }

        public VerticalAlignment VerticalAlignment
        {
            get => _verticalAlignment;
            set => Set(ref _verticalAlignment, value);
        }
    }

    /// <summary>
    /// Annotations made from a collection of annotation view models: one annotation per view model,
    /// with the view model as DataContext and its properties bound, kept in step with the source.
    /// </summary>
    public class AnnotationsSourceCollection : ObservableCollection<IAnnotation>
    {
        private readonly IEnumerable<IAnnotationViewModel> _source;
        private readonly Dictionary<IAnnotationViewModel, IAnnotation> _annotations = new(ReferenceEqualityComparer.Instance);
        private bool _subscribed;

        public AnnotationsSourceCollection(IEnumerable<IAnnotationViewModel> source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            if (_source is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += OnSourceChanged;
                _subscribed = true;
            }

            Sync();
        }

        /// <summary>Stops following the source; with clear, also removes the annotations made so far.</summary>
        public void UnsubscribeInnerCollection(bool clear)
        {
            if (_subscribed && _source is INotifyCollectionChanged observable)
            {
                observable.CollectionChanged -= OnSourceChanged;
                _subscribed = false;
            }

            if (clear)
            {
                _annotations.Clear();
                Clear();
            }
        }

        private void OnSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => Sync();

        private void Sync()
        {
            var viewModels = _source.ToList();
            foreach (var stale in _annotations.Keys.Except(viewModels, ReferenceEqualityComparer.Instance).Cast<IAnnotationViewModel>().ToList())
            {
                Remove(_annotations[stale]);
                _annotations.Remove(stale);
            }

            foreach (var viewModel in viewModels)
            {
                if (!_annotations.ContainsKey(viewModel) && CreateAnnotation(viewModel) is { } annotation)
                {
                    _annotations[viewModel] = annotation;
                    Add(annotation);
                }
            }
        }

        private static IAnnotation? CreateAnnotation(IAnnotationViewModel viewModel)
        {
            AnnotationBase annotation;
            if (viewModel is VerticalLineAnnotationViewModel)
            {
                var line = new VerticalLineAnnotation();
                Bind(line, LineAnnotationWithLabelsBase.ShowLabelProperty, nameof(VerticalLineAnnotationViewModel.ShowLabel), BindingMode.OneWay);
                Bind(line, LineAnnotationWithLabelsBase.LabelPlacementProperty, nameof(VerticalLineAnnotationViewModel.LabelPlacement), BindingMode.OneWay);
                Bind(line, AnnotationBase.StrokeThicknessProperty, nameof(VerticalLineAnnotationViewModel.StrokeThickness), BindingMode.OneWay);
                Bind(line, FrameworkElement.VerticalAlignmentProperty, nameof(VerticalLineAnnotationViewModel.VerticalAlignment), BindingMode.OneWay);
                annotation = line;
            }
            else
            {
                // Any view model other than a vertical line gets no annotation in this stub, and
                // Sync leaves it out of the collection. The charting library also turns its other
                // annotation view model types, such as box, line and text annotations, into
                // annotations.
                return null;
            }

            annotation.DataContext = viewModel;
            Bind(annotation, AnnotationBase.X1Property, nameof(IAnnotationViewModel.X1), BindingMode.TwoWay);
            Bind(annotation, AnnotationBase.Y1Property, nameof(IAnnotationViewModel.Y1), BindingMode.TwoWay);
            Bind(annotation, AnnotationBase.IsSelectedProperty, nameof(IAnnotationViewModel.IsSelected), BindingMode.TwoWay);
            Bind(annotation, AnnotationBase.IsHiddenProperty, nameof(IAnnotationViewModel.IsHidden), BindingMode.OneWay);
            Bind(annotation, AnnotationBase.IsEditableProperty, nameof(IAnnotationViewModel.IsEditable), BindingMode.OneWay);
            if (!string.IsNullOrEmpty(viewModel.StyleKey))
            {
                annotation.SetResourceReference(FrameworkElement.StyleProperty, viewModel.StyleKey);
            }

            return annotation;
        }

        private static void Bind(FrameworkElement target, DependencyProperty property, string path, BindingMode mode) =>
            target.SetBinding(property, new Binding(path) { Mode = mode });
    }
}
