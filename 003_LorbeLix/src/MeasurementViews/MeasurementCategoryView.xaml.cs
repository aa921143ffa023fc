/*
 * Hosts the measurement grid and a collapsible detail panel for one category, driven by a
 * MeasurementCategoryViewModel. On activation it sets DataContext to the view model so the XAML
 * bindings resolve, then binds the list, the selected measurement's texts and tags, and the
 * configuration view; these bindings end when the control deactivates. Selection changes show or
 * hide the detail panel and set the grid's column count, and size changes move the description
 * between side-by-side and stacked layouts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;

namespace LorbeLix.MeasurementViews;

/// <summary>
/// Represents a control that renders a view of available measurements under a given category. There is always an "All" category, which
/// represents no categorization of measurements at all.
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming")]
public partial class MeasurementCategoryView : ReactiveUserControl<MeasurementCategoryViewModel>
{
    public MeasurementCategoryView()
    {
        InitializeComponent();
        this.WhenActivated(d =>
        {
            // Maximized view:
            DataContext = ViewModel;
            this.OneWayBind(ViewModel, vm => vm.MeasurementList, v => v._allMeasurementsControl.ItemsSource).DisposeWith(d);
            // These paths go through SelectedMeasurement, so headers, description, category and
            // tags follow whichever measurement is selected.
            this.OneWayBind(ViewModel, vm => vm.SelectedMeasurement!.Configuration.DisplayTypeName, v => v._measurementNameHeader.Text).DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.SelectedMeasurement!.Description.ApiName, v => v._apiNameHeader.Text).DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.SelectedMeasurement!.Description.Description, v => v._descriptionTextBlock.Text).DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.SelectedMeasurement!.Description.Category, v => v._categoryRun.Text).DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.SelectedMeasurement!.Description.ApiName, v => v._apiNameRun.Text).DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.SelectedMeasurement!.Description.Tags, v => v._tagControl.ItemsSource).DisposeWith(d);
            this.OneWayBind(ViewModel, vm => vm.ConfigurationViewModel, v => v._configurationView.ViewModel).DisposeWith(d);

            // Emptying the selection raises SelectionChanged, which hides the detail panel.
            this.Events().KeyUp.Where(x => x.Key == Key.Escape).
                Subscribe(_ => _allMeasurementsControl.SelectedItems.Clear()).DisposeWith(d);
        });
        // Currently, the configurationView is too large to fit in the window
        // so we introduced a scrollbar.
        _configurationView.PreviewMouseWheel += (_, e)
            =>
        {
            // Each wheel event moves the outer scroll viewer one line in the wheel's direction,
            // whatever the size of Delta.
            if (e.Delta < 0) _mainScrollViewer.LineDown();
            else _mainScrollViewer.LineUp();
        };

        SizeChanged += (_, _) => ResponsiveMaximizedView();
    }

    /// <summary>
    /// Ensures that the maximized view adapts its layout between a wider right-hand column
    /// and a bottom documentation panel as the window shrinks.
    /// </summary>
    private void ResponsiveMaximizedView()
    {
        // At a width such as 1000 the configuration view spans all three columns and the
        // description drops to row 2; at 1260 or more the description sits in column 2 across all
        // rows.
        const double requiredWidthForTwoShortColumns = 1260.0;
        if (ActualWidth < requiredWidthForTwoShortColumns)
        {
            Grid.SetColumnSpan(_configurationView, 3);
            Grid.SetRow(_textDockPanel, 2);
            Grid.SetColumn(_textDockPanel, 0);
            Grid.SetRowSpan(_textDockPanel, 1);
            Grid.SetColumnSpan(_textDockPanel, 3);
            return;
        }

        Grid.SetColumnSpan(_configurationView, 1);
        Grid.SetRow(_textDockPanel, 0);
        Grid.SetColumn(_textDockPanel, 2);
        Grid.SetRowSpan(_textDockPanel, 3);
        Grid.SetColumnSpan(_textDockPanel, 1);
    }

    /// <summary>
    /// See https://stackoverflow.com/questions/1166815/disable-listbox-ctrl-selection-in-wpf and https://stackoverflow.com/questions/4883314
    /// Enforces single-selection by deselecting any previously selected item when a new one is selected.
    /// </summary>
    private void _allMeasurementsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0)
        {
            var listBox = sender as ListBox;
            var added = e.AddedItems[0];

            // The selected items are copied because removing from SelectedItems while enumerating
            // it would break the enumeration; everything but the first added item is deselected,
            // so Extended mode acts as single selection.
            foreach (var item in new System.Collections.ArrayList(listBox!.SelectedItems))
            {
                if (item != added)
                {
                    listBox.SelectedItems.Remove(item);
                }
            }
        }

        // The panel is open with two columns while a measurement is selected, and closed with
        // four columns when nothing is selected.
        if (((ListBox)sender).SelectedItems.Count == 0)
        {
            _maximizedView.Visibility = Visibility.Collapsed;
            ViewModel!.NumberOfColumns = 4;
        }
        else
        {
            _maximizedView.Visibility = Visibility.Visible;
            ViewModel!.NumberOfColumns = 2;
        }
    }
}
