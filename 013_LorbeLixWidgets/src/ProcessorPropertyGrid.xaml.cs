/*
 * Hosts a Syncfusion property grid that edits a ProcessorConfiguration and keeps its read-only set
 * in step with whether the processor is running. Setting Configuration makes it the grid's
 * selected object. If any of its properties carries ReadOnlyWhileMeasurementRunningAttribute, the
 * grid also subscribes to its PropertyChanged. Each later IsProcessorRunning change then
 * recomputes the read-only names on the dispatcher. Unloading drops the subscription and loading
 * restores it; the grid is disposed at shutdown. InitializeCustomEditors is a separate call that
 * installs the numeric and channel editors.
 */
using System;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using LorbeLix.Widgets;
using Syncfusion.Windows.PropertyGrid;

namespace LorbeLix.Widgets
{
    public partial class ProcessorPropertyGrid : UserControl
    {
        /// <summary>
        /// Every change of this property runs ConfigurationChanged, which moves the event
        /// subscription from the old configuration to the new one.
        /// </summary>
        public static readonly DependencyProperty ConfigurationProperty = DependencyProperty.Register(
            nameof(Configuration),
            typeof(ProcessorConfiguration),
            typeof(ProcessorPropertyGrid),
            new PropertyMetadata(null, ConfigurationChanged));

        public ProcessorConfiguration Configuration
        {
            get => (ProcessorConfiguration)GetValue(ConfigurationProperty);
            set => SetValue(ConfigurationProperty, value);
        }

        public ImprovedPropertyGrid PropertyGrid => _propertyGrid;
        /// <summary>
        /// The grid is handed this same collection instance in the constructor, so names added here
        /// reach the grid without reassignment.
        /// </summary>
        public ObservableCollection<string> HidePropertiesCollection { get; } = new();

        public ProcessorPropertyGrid()
        {
            InitializeComponent();

            _propertyGrid.HidePropertiesCollection = HidePropertiesCollection;
            Unloaded += HandleUnloaded;
            Loaded += HandleLoaded;
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            if (Configuration != null
                && Configuration.GetType().GetProperties().Any(pi => pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>()))
            {
                Configuration.PropertyChanged -= HandleConfigurationPropertyChanged;
                Configuration.PropertyChanged += HandleConfigurationPropertyChanged;
            }

            UpdateReadonlyProperties();

            // The grid is disposed at shutdown, not when unloaded, since the control can be loaded
            // again; the dispatcher holds the control only while it is loaded.
            Dispatcher.ShutdownStarted -= HandleShutdownStarted;
            Dispatcher.ShutdownStarted += HandleShutdownStarted;
        }

        private void HandleShutdownStarted(object? sender, EventArgs e)
        {
            // Disposal can throw, so the exception is reported through Checker rather than
            // escaping the shutdown handler.
            try
            {
                // Make sure we don't leave residues of syncfusion property grid behind in the visual tree
                _propertyGrid.Dispose();
            }
            catch (Exception ex)
            {
                // _propertyGrid.Dispose() might fail due to bugs in syncfusion
                Checker.ShouldNotBeHere(ex);
            }
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Dispatcher.ShutdownStarted -= HandleShutdownStarted;

            if (Configuration != null)
            {
                Configuration.PropertyChanged -= HandleConfigurationPropertyChanged;
            }
        }

        public void InitializeCustomEditors()
        {
            // Replaces any earlier editor set. Each NumericParameter type argument gets its own
            // entry, so a parameter with another type argument gets no NumericUnitEditor from this
            // list.
            _propertyGrid.CustomEditorCollection = new CustomEditorCollection
            {
                new() { Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<int>), HasPropertyType = true },
                new() { Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<long>), HasPropertyType = true },
                new() { Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<ulong>), HasPropertyType = true },
                new() { Editor = new ChannelEditor(), PropertyType = typeof(IChannel), HasPropertyType = true },
                new() { Editor = new ChannelEditor(), PropertyType = typeof(IChannelSource), HasPropertyType = true },
                new() { Editor = new MultiChannelEditor(), PropertyType = typeof(ObservableCollection<IChannelSource>), HasPropertyType = true },
            };
        }

        private static void ConfigurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (ProcessorPropertyGrid)d;
            view._propertyGrid.SelectedObject = view.Configuration;

            // A subscription is only worth having when some property depends on the running state;
            // read-only names for properties without setters are still set by the final call.
            bool isReadonlyConfiguration = view.Configuration != null
                && view.Configuration.GetType().GetProperties().Any(pi => pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>());

            // Avoid unnecessary changes to ReadonlyProperties
            if (isReadonlyConfiguration)
            {
                view.Configuration.PropertyChanged += view.HandleConfigurationPropertyChanged;
            }

            // The old configuration is unsubscribed so a replaced configuration no longer pushes
            // updates into this grid.
            if (e.OldValue != null)
            {
                ((ProcessorConfiguration)e.OldValue).PropertyChanged -= view.HandleConfigurationPropertyChanged;
            }

            view.UpdateReadonlyProperties();
        }

        private void HandleConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProcessorConfiguration.IsProcessorRunning))
            {
                // Invoke runs the update on the application dispatcher's thread, whichever thread
                // raised PropertyChanged.
                Application.Current.Dispatcher.Invoke(UpdateReadonlyProperties);
            }
        }

        private void UpdateReadonlyProperties()
        {
            // A property is read-only when it has no setter, or when the processor runs and it
            // carries the attribute. For example, while running, an attributed property with a
            // setter is listed; once stopped, only the setter-less ones stay. A null configuration
            // yields an empty list.
            _propertyGrid.ReadonlyProperties = Configuration != null
                ? Configuration.GetType().GetProperties()
                    .Where(pi => !pi.CanWrite || (Configuration.IsProcessorRunning && pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>()))
                    .Select(pi => pi.Name)
                    .ToImmutableArray()
                : [];
        }

        private void _propertyGrid_AutoGeneratingPropertyGridItem(object sender, AutoGeneratingPropertyGridItemEventArgs e)
        {
            if (e.OriginalSource is not PropertyItem propertyItem)
            {
                Checker.ShouldNotBeHere();
                return;
            }

            // Sets the per-item flag as each grid item is generated, from the running state at
            // that moment.
            if (propertyItem.PropertyDescriptor.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>())
            {
                e.ReadOnly = Configuration.IsProcessorRunning;
            }

            // Items arriving in the "Misc" category are shown under "Properties" instead.
            if (e.Category == "Misc")
            {
                e.Category = "Properties";
            }
        }
    }
}
