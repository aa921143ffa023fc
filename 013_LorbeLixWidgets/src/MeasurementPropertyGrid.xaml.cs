/*
 * Hosts a property grid that edits a measurement Configuration. Setting Configuration makes it the
 * grid's selected object and recomputes which properties are read-only. Setting
 * IsMeasurementRunning recomputes the same list, so properties marked
 * ReadOnlyWhileMeasurementRunningAttribute lock while a measurement runs. The owner calls
 * InitializeCustomEditors to map property types and names to this library's editors. The
 * auto-generation handler then adjusts each generated row's read-only flag and category. The grid
 * is disposed when the dispatcher starts shutting down, through a handler registered only while
 * the control is loaded.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.PropertyGrid;
using LorbeLix.Foundation;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Primitives;

namespace LorbeLix.Widgets
{
    /// <summary>
    /// Interaction logic for MeasurementPropertyGrid.xaml
    /// </summary>
    public partial class MeasurementPropertyGrid : UserControl
    {
        /// <summary>
        /// Starts as null and no callback runs for that default, so the grid has no selected object
        /// until a value is set.
        /// </summary>
        public static readonly DependencyProperty ConfigurationProperty =
            DependencyProperty.Register("Configuration",
                                        typeof(Configuration),
                                        typeof(MeasurementPropertyGrid),
                                        new PropertyMetadata(null, ConfigurationChanged));

        public Configuration Configuration
        {
            get => (Configuration)GetValue(ConfigurationProperty);
            set => SetValue(ConfigurationProperty, value);
        }

        /// <summary>
        /// Starts false. Each change recomputes the read-only list through
        /// IsMeasurementRunningChanged.
        /// </summary>
        public static readonly DependencyProperty IsMeasurementRunningProperty =
            DependencyProperty.Register(
                "IsMeasurementRunning",
                typeof(bool),
                typeof(MeasurementPropertyGrid),
                new PropertyMetadata(false, IsMeasurementRunningChanged));

        public bool IsMeasurementRunning
        {
            get => (bool)GetValue(IsMeasurementRunningProperty);
            set => SetValue(IsMeasurementRunningProperty, value);
        }
        /// <summary>
        /// Exposes the inner grid so owners can reach it directly.
        /// </summary>
        public ImprovedPropertyGrid PropertyGrid => _propertyGrid;


        public MeasurementPropertyGrid()
        {
            InitializeComponent();
            // The grid is disposed at shutdown, not when unloaded, since the control can be loaded
            // again; the dispatcher holds the control only while it is loaded.
            EventHandler handleShutdownStarted = (s, e) => HandleUnloaded(s!, new RoutedEventArgs());
            // Removing before adding keeps a single ShutdownStarted registration when the control
            // is loaded more than once.
            Loaded += (_, _) =>
            {
                Dispatcher.ShutdownStarted -= handleShutdownStarted;
                Dispatcher.ShutdownStarted += handleShutdownStarted;
            };
            Unloaded += (_, _) => Dispatcher.ShutdownStarted -= handleShutdownStarted;
        }

        /// <summary>
        /// Called from the shutdown handler set up in the constructor; neither parameter is read.
        /// </summary>
        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            // Cleared before Dispose so the grid drops its hidden-property list; a failure in
            // Dispose is reported, not thrown out of the shutdown handler.
            _propertyGrid!.HidePropertiesCollection = null;
            try
            {
                _propertyGrid.Dispose();
            }
            catch (Exception ex)
            {
                Checker.ShouldNotBeHere(ex);
            }
        }

        /// <summary>
        /// Replaces the grid's whole editor list. Type entries match any property of that type,
        /// while the last three match by property name. Each DirectorySelector is a separate
        /// instance, since that editor keeps its created controls in fields. With
        /// excludeRunModePeriodic set, RunMode.Periodic is passed to the RunMode editor; otherwise
        /// it gets null.
        /// </summary>
        public void InitializeCustomEditors(bool excludeRunModePeriodic)
        {
            _propertyGrid!.CustomEditorCollection = new()
            {
                new CustomEditor { Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<int>), HasPropertyType = true },
                new CustomEditor { Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<long>), HasPropertyType = true },
                new CustomEditor { Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<ulong>), HasPropertyType = true },
                new CustomEditor { Editor = new ChannelEditor(), PropertyType = typeof(IChannel), HasPropertyType = true },
                new CustomEditor { Editor = new ChannelEditor(), PropertyType = typeof(IChannelSource), HasPropertyType = true },
                new CustomEditor { Editor = new MultiChannelEditor(), PropertyType = typeof(ObservableCollection<IChannelSource>), HasPropertyType = true },
                new CustomEditor { Editor = new EnumEditor(), PropertyType = typeof(FrequencyStabilityDomain), HasPropertyType = true },
                new CustomEditor { Editor = new EnumEditor(), PropertyType = typeof(FrequencyTrace), HasPropertyType = true },
                new CustomEditor { Editor = new EnumEditor(), PropertyType = typeof(HistogramNormalization), HasPropertyType = true },
                new CustomEditor { Editor = new EnumEditor(), PropertyType = typeof(LogScaleUnit), HasPropertyType = true },
                new CustomEditor { Editor = new EnumEditor(), PropertyType = typeof(FrequencyCounterDisplayMode), HasPropertyType = true },
                new CustomEditor { Editor = new EnumEditor(excludeRunModePeriodic? new object[]{ RunMode.Periodic} : null), Properties= new ObservableCollection<string>{"RunMode"} },
                new CustomEditor { Editor = new DirectorySelector(), Properties= new ObservableCollection<string>{"Directory"} },
                new CustomEditor { Editor = new DirectorySelector(), Properties= new ObservableCollection<string>{"AutosaveDirectory"} },
            };
        }
        /// <summary>
        /// The selected object is set before the read-only names are recomputed, so both follow the
        /// same Configuration.
        /// </summary>
        private static void ConfigurationChanged(DependencyObject d,
                                                 DependencyPropertyChangedEventArgs e)
        {
            var @this = (MeasurementPropertyGrid)d;
            @this._propertyGrid!.SelectedObject = @this.Configuration;
            @this.UpdateReadonlyProperties();
        }

        private static void IsMeasurementRunningChanged(DependencyObject d,
                                                        DependencyPropertyChangedEventArgs e)
        {
            var @this = (MeasurementPropertyGrid)d;
            @this.UpdateReadonlyProperties();
        }

        private void UpdateReadonlyProperties()
        {
            // A property is read-only when it has no setter, or when a measurement is running and
            // it carries ReadOnlyWhileMeasurementRunningAttribute. For example, a settable marked
            // property is listed while IsMeasurementRunning is true and dropped once the flag
            // turns false. A null Configuration yields an empty array.
            _propertyGrid!.ReadonlyProperties = Configuration is { }
                ? Configuration.GetType().GetProperties()
                               .Where(pi => !pi.CanWrite || (IsMeasurementRunning && pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>()))
                               .Select(pi => pi.Name)
                               .ToImmutableArray()
                : [];
        }

        /// <summary>
        /// Runs once per generated row. An OriginalSource that is not a PropertyItem goes to
        /// Checker, and that row is left unchanged.
        /// </summary>
        private void _propertyGrid_AutoGeneratingPropertyGridItem(object sender,
                                                                  AutoGeneratingPropertyGridItemEventArgs e)
        {
            if (e.OriginalSource is not PropertyItem item)
            {
                Checker.ShouldNotBeHere();
                return;
            }

            // Only marked properties get their ReadOnly flag set here, from the running state at
            // the moment the row is generated. Other rows keep whatever the grid chose.
            if (item.PropertyDescriptor!.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>())
            {
                e.ReadOnly = IsMeasurementRunning;
            }

            // Move the 'Misc' category to 'Properties' so we can get rid of the 'Misc' header.
            if (e.Category == "Misc")
            {
                e.Category = "Properties";
            }
        }

    }
}
