/*
 * Code-behind for a grid of physical input channels. On activation it binds the channel list as
 * the grid's items and ties some columns' read-only and hidden states to flags on the meta time
 * tagger. When Merger is true, rows are grouped by SourceViewModel. The grid's own vertical scroll
 * bar is hidden, so mouse-wheel input over the grid or the device settings view scrolls an outer
 * scroll viewer line by line instead. A custom selection controller makes Tab also send F2, so
 * moving to the next cell starts editing it.
 */
using System.Reactive.Disposables.Fluent;
using Syncfusion.UI.Xaml.Grid;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using Syncfusion.Windows.Shared;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;

namespace LorbeLix.Device;

public partial class DeviceInputsGridView
{
    public DeviceInputsGridView()
    {
        InitializeComponent();
        this.WhenActivated(disposables =>
        {
            // DataContext is set to the view model so that XAML bindings resolve against the same
            // object as the ReactiveUI bindings below.
            DataContext = ViewModel;
            // While the tagger is virtual, the trigger level column and the four trigger and
            // filter flag columns are read-only.
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.Virtual, v => v._triggerLevelColumn.IsReadOnly)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.Virtual, v => v._isTriggerPColumn.IsReadOnly)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.Virtual, v => v._isTriggerNColumn.IsReadOnly)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.Virtual, v => v._isFilteredPColumn.IsReadOnly)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.Virtual, v => v._isFilteredNColumn.IsReadOnly)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.ChannelViewModels, v => v.sfDataGrid.ItemsSource)
                .DisposeWith(disposables);
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.NoImpedanceSwitch, v => v._impedanceColumn.IsHidden)
                .DisposeWith(disposables);
            // With Merger true, the grid groups rows by the SourceViewModel column. With Merger
            // false, an empty description set removes any grouping.
            this.OneWayBind(ViewModel, vm => vm.MetaTimeTagger.Merger,
                    v => v.sfDataGrid.GroupColumnDescriptions,
                    vv => vv ? [new GroupColumnDescription { ColumnName = "SourceViewModel" }]
                             : new GroupColumnDescriptions())
                .DisposeWith(disposables);
        });

        sfDataGrid.SelectionController = new CustomSelectionController(sfDataGrid);
        sfDataGrid.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        sfDataGrid.PreviewMouseWheel += OnItemsControlPreviewMouseWheel;
        _deviceSettingsView.PreviewMouseWheel += OnItemsControlPreviewMouseWheel;
    }

    /// <summary>
    /// Each wheel event scrolls the outer viewer by one line: down for a negative Delta, and up
    /// otherwise, including a Delta of zero.
    /// </summary>
    private void OnItemsControlPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Delta < 0)
        {
            _mainScrollViewer.LineDown();
        }
        else
        {
            _mainScrollViewer.LineUp();
        }

        // Wheel input over an open drop-down list comes from its popup, which has a presentation
        // source of its own; it is left unhandled so that list still scrolls.
        e.Handled = e.OriginalSource is System.Windows.DependencyObject source
                    && System.Windows.PresentationSource.FromDependencyObject(source)
                    == System.Windows.PresentationSource.FromVisual(this);
    }

    /// <summary>
    /// Marking the preview mouse-down as handled stops later handlers on the route from acting on
    /// it.
    /// </summary>
    private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Every group expand or collapse change is cancelled, so groups keep their current state.
    /// </summary>
    private void PreventGroupCollapsing(object sender, GroupChangingEventArgs e)
    {
        e.Cancel = true;
    }
}

public class CustomSelectionController : GridSelectionController
{
    public CustomSelectionController(SfDataGrid datagrid) : base(datagrid)
    {
    }

    protected override void ProcessKeyDown(KeyEventArgs args)
    {
        // Tab first moves the current cell as usual. A synthetic F2 with the same device, source,
        // timestamp and routed event then puts the new current cell into edit mode. The original
        // event's Handled flag copies the F2 result.
        if (args.Key == Key.Tab)
        {
            base.ProcessKeyDown(args);
            var editArgs = new KeyEventArgs(args.KeyboardDevice, args.InputSource, args.Timestamp, Key.F2)
            {
                RoutedEvent = args.RoutedEvent
            };
            base.ProcessKeyDown(editArgs);
            args.Handled = editArgs.Handled;
            return;
        }

        // A space typed in the tagger rename text box is left to the text box instead of going
        // through the grid's key handling.
        if (Keyboard.FocusedElement is TextBox { Name: "TaggerRenameTextBox" } && args.Key == Key.Space)
            return;

        base.ProcessKeyDown(args);
    }
}
