/*
 * Hosts a property grid that edits the ProcessorConfiguration bound to Configuration, and keeps
 * its read-only flags in step with whether the processor runs. Setting the configuration makes it
 * the grid's selected object. When any of its properties carries ReadOnlyWhileMeasurementRunning,
 * the control also subscribes to its PropertyChanged, so a change of IsProcessorRunning recomputes
 * the read-only list on the dispatcher. Loading and unloading attach and detach that subscription
 * and the shutdown handler. The owner calls InitializeCustomEditors to register editors by
 * property type.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LorbeLix.Foundation;
using LorbeLix.Measurements.Base;
using Syncfusion.Windows.PropertyGrid;

namespace LorbeLix.Widgets;

/// <summary>
///     Interaction logic for ProcessorPropertyGrid.xaml
/// </summary>
public partial class ProcessorPropertyGrid : UserControl {
    /// <summary>
    /// Defaults to null, and ConfigurationChanged runs whenever the value changes.
    /// </summary>
    public static readonly DependencyProperty ConfigurationProperty =
        DependencyProperty.Register(nameof(Configuration), typeof(ProcessorConfiguration),
            typeof(ProcessorPropertyGrid),
            new PropertyMetadata(null, ConfigurationChanged));

    /// <summary>
    /// The inner grid is given this same collection in the constructor, so names added here are
    /// hidden there.
    /// </summary>
    public ObservableCollection<string> HidePropertiesCollection { get; } = [];

    public ProcessorConfiguration Configuration {
        get => (ProcessorConfiguration)GetValue(ConfigurationProperty);
        set => SetValue(ConfigurationProperty, value);
    }

    public ProcessorPropertyGrid() {
        InitializeComponent();
        _propertyGrid.HidePropertiesCollection = HidePropertiesCollection;

        Unloaded += HandleUnloaded;
        Loaded += HandleLoaded;
    }

    /// <summary>
    /// Loading attaches to the configuration again and refreshes the read-only list. The inner grid
    /// is disposed at shutdown, not when unloaded, since the control can be loaded again; the
    /// dispatcher holds the control only while it is loaded.
    /// </summary>
    void HandleLoaded(object sender, RoutedEventArgs e) {
        if (Configuration is not null
            && Configuration.GetType().GetProperties().Any(pi => pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>())) {
            // Removing before adding keeps one subscription however many times the control is
            // loaded.
            Configuration.PropertyChanged -= HandleConfigurationPropertyChanged;
            Configuration.PropertyChanged += HandleConfigurationPropertyChanged;
        }

        UpdateReadonlyProperties();

        Dispatcher.ShutdownStarted -= HandleShutdownStarted;
        Dispatcher.ShutdownStarted += HandleShutdownStarted;
    }

    void HandleShutdownStarted(object? sender, EventArgs e) {
        try {
            // Any exception from disposing is caught and reported through Checker rather than
            // thrown during shutdown.
            _propertyGrid.Dispose();
        }
        catch (Exception ex) {
            Checker.ShouldNotBeHere(ex);
        }
    }

    /// <summary>
    /// Unloading detaches from the configuration so it no longer calls back into this control.
    /// </summary>
    void HandleUnloaded(object sender, RoutedEventArgs e) {
        Dispatcher.ShutdownStarted -= HandleShutdownStarted;

        if (Configuration is not null) {
            Configuration.PropertyChanged -= HandleConfigurationPropertyChanged;
        }
    }

    /// <summary>
    /// Replaces the editor list on each call. The three NumericParameter types use
    /// NumericUnitEditor, IChannel and IChannelSource use ChannelEditor, and a collection of
    /// channel sources uses MultiChannelEditor.
    /// </summary>
    public void InitializeCustomEditors() {
        _propertyGrid.CustomEditorCollection = new CustomEditorCollection {
            new() {
                Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<int>),
                HasPropertyType = true
            },
            new() {
                Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<long>),
                HasPropertyType = true
            },
            new() {
                Editor = new NumericUnitEditor(), PropertyType = typeof(NumericParameter<ulong>),
                HasPropertyType = true
            },
            new() {
                Editor = new ChannelEditor(), PropertyType = typeof(IChannel),
                HasPropertyType = true
            },
            new() {
                Editor = new ChannelEditor(), PropertyType = typeof(IChannelSource),
                HasPropertyType = true
            },
            new() {
                Editor = new MultiChannelEditor(), PropertyType = typeof(ObservableCollection<IChannelSource>),
                HasPropertyType = true
            }
        };
    }

    static void ConfigurationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        var control = (ProcessorPropertyGrid)d;
        control._propertyGrid.SelectedObject = control.Configuration;

        if (control.Configuration is not null
            && control.Configuration.GetType().GetProperties().Any(pi => pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>())) {
            // Configurations without marked properties are not subscribed, since running cannot
            // change what is read-only there.
            control.Configuration.PropertyChanged += control.HandleConfigurationPropertyChanged;
        }

        // The old configuration is detached so it stops calling back into this control.
        if (e.OldValue is ProcessorConfiguration oldConfiguration) {
            oldConfiguration.PropertyChanged -= control.HandleConfigurationPropertyChanged;
        }

        control.UpdateReadonlyProperties();
    }

    void HandleConfigurationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(Configuration.IsProcessorRunning)) {
            // Invoke runs the refresh on the application dispatcher and waits for it, so the event
            // may arrive from another thread.
            Application.Current.Dispatcher.Invoke(UpdateReadonlyProperties);
        }
    }

    private void UpdateReadonlyProperties() {
        // A property is read-only when it has no setter, or when it is marked and the processor
        // runs. A marked writable property becomes editable again once IsProcessorRunning is
        // false. A null configuration gives an empty list.
        _propertyGrid.ReadonlyProperties =
            Configuration != null
                ? Configuration.GetType().GetProperties()
                    .Where(pi => !pi.CanWrite
                                 || (Configuration.IsProcessorRunning && pi.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>()))
                    .Select(pi => pi.Name)
                    .ToImmutableArray()
                : [];
    }

    void _propertyGrid_AutoGeneratingPropertyGridItem(object sender,
        AutoGeneratingPropertyGridItemEventArgs e) {
        if (e.OriginalSource is not PropertyItem pi) {
            Checker.ShouldNotBeHere();
            return;
        }

        // Items generated while running start read-only when marked, matching the list built by
        // UpdateReadonlyProperties.
        var readOnlyValue = pi.PropertyDescriptor.IsDefined<ReadOnlyWhileMeasurementRunningAttribute>();
        if (readOnlyValue) {
            e.ReadOnly = Configuration.IsProcessorRunning;
        }

        // The grid's default Misc category is shown as Properties.
        if (e.Category == "Misc") {
            e.Category = "Properties";
        }
    }
}
