/*
 * Shows the measurements of one category as a list beside details of the selected measurement, its
 * configuration editor and a validation toast. On activation it binds the list, the selected
 * measurement's name, API name, description, category and tags, and the configuration view model
 * one way, and binds the validation message both ways. The selection handler keeps at most one
 * item selected and flips a maximized detail view between shown and collapsed, setting the view
 * model's column count to 2 or 4. A resize handler moves the description panel either beside the
 * configuration or below it. The configuration editor passes mouse-wheel input on to the outer
 * scroll viewer.
 */
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using System;
using System.Collections;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorbeLix.MeasurementViews
{
    /// <summary>
    /// Interaction logic for MeasurementCategoryView.xaml
    /// </summary>
    public partial class MeasurementCategoryView : ReactiveUserControl<MeasurementCategoryViewModel>
    {
        public MeasurementCategoryView()
        {
            InitializeComponent();
            this.WhenActivated(d =>
            {
                DataContext = ViewModel;

                this.OneWayBind(ViewModel,
                    vm => vm.MeasurementList,
                    v => v._allMeasurementsControl.ItemsSource)
                .DisposeWith(d);

                // The bound paths pass through `SelectedMeasurement`, so they re-evaluate whenever
                // a different measurement is selected.
                this.OneWayBind(ViewModel,
                    vm => vm.SelectedMeasurement.Configuration.Name,
                    v => v._measurementNameHeader.Text)
                .DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.SelectedMeasurement.Description.ApiName,
                    v => v._apiNameHeader.Text)
                .DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.SelectedMeasurement.Description.Description,
                    v => v._descriptionTextBlock.Text)
                .DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.SelectedMeasurement.Description.Category,
                    v => v._categoryRun.Text)
                .DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.SelectedMeasurement.Description.ApiName,
                    v => v._apiNameRun.Text)
                .DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.SelectedMeasurement.Description.Tags,
                    v => v._tagControl.ItemsSource)
                .DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.ConfigurationViewModel,
                    v => v._configurationView.ViewModel)
                .DisposeWith(d);

                // A two-way binding, so a change to the toast's message is written back to the
                // view model.
                this.Bind(ViewModel,
                    vm => vm.ValidationMessage,
                    view => view._toast.Message)
                .DisposeWith(d);

                // Clearing the selection raises the selection handler, which flips the maximized
                // view.
                this.Events().KeyUp.Where(x => x.Key == Key.Escape).Subscribe(_ => { _allMeasurementsControl.SelectedItems.Clear(); }).DisposeWith(d);
            });

            // The wheel over the configuration editor scrolls the outer viewer one line per event:
            // a negative delta, meaning the wheel turned toward the user, goes down.
            _configurationView.PreviewMouseWheel += (a, e) => {
                if (e.Delta < 0) _mainScrollViewer.LineDown();
                else _mainScrollViewer.LineUp();
            };

            // The layout is recomputed on every size change, so it follows the window in both
            // directions.
            this.SizeChanged += (a, b) => { ResponsiveMaximizedView(); };
        }

        private void ResponsiveMaximizedView()
        {
            // Below 1260 pixels of width, for example at 1000, the configuration border spans all
            // three columns and the text panel drops to row 2, also spanning three columns. At
            // 1260 or more, the configuration keeps one column and the text panel sits in column
            // 2, spanning rows 0 to 2.
            if (ActualWidth < 1260)
            {
                Grid.SetColumnSpan(_configurationBorder, 3);
                Grid.SetRow(_textDockPanel, 2);
                Grid.SetColumn(_textDockPanel, 0);
                Grid.SetRowSpan(_textDockPanel, 1);
                Grid.SetColumnSpan(_textDockPanel, 3);
            }
            else
            {
                Grid.SetColumnSpan(_configurationBorder, 1);
                Grid.SetRow(_textDockPanel, 0);
                Grid.SetColumn(_textDockPanel, 2);
                Grid.SetRowSpan(_textDockPanel, 3);
                Grid.SetColumnSpan(_textDockPanel, 1);
            }
        }

        /// <summary>
        /// Presumably wired in XAML, because nothing in this code subscribes it.
        /// </summary>
        private void _allMeasurementsControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // this "if" ensures that only one item can be selected at a time
            if (e.AddedItems.Count > 0)
            {
                var listBox = sender as ListBox;
                var selectedItem = e.AddedItems[0];
                // The selection is copied into an `ArrayList` first, because removing items from
                // `SelectedItems` while enumerating it directly would change the collection under
                // the loop.
                foreach (object item in new ArrayList(listBox.SelectedItems))
                {
                    if (item != selectedItem)
                        listBox.SelectedItems.Remove(item);
                }
            }

            // The visibility flips on every call, whether items were added or removed. It is not
            // derived from whether anything is currently selected.
            if (_maximizedView.Visibility == System.Windows.Visibility.Visible)
            {
                // minimize
                _maximizedView.Visibility = System.Windows.Visibility.Collapsed;

                ViewModel.NumberOfColumns = 4;
            }
            else
            {
                // maximize
                _maximizedView.Visibility = System.Windows.Visibility.Visible;

                ViewModel.NumberOfColumns = 2;
            }
        }
    }
}
