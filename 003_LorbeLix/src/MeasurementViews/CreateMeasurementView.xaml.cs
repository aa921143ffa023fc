/*
 * Hosts the measurement picker: a filter box above a tab control with one tab per measurement
 * category. On activation it binds the category list one way, the selected tab both ways, and the
 * filter box to the "All" category's filter text. It also maps F2 to focusing the filter, F1 to
 * the selected category's documentation and Escape to closing the window. All bindings and key
 * subscriptions end when the view deactivates.
 */
using System;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using LorbeLix.Widgets;
using Syncfusion.Windows.Shared;
using Splat;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveMarbles.ObservableEvents;

using System.Reactive.Linq;
using System.Reactive.Disposables.Fluent;


namespace LorbeLix.MeasurementViews;

/// <summary>
///     Interaction logic for CreateMeasurementView.xaml
/// </summary>
public partial class CreateMeasurementView : ChromelessWindow, IViewFor<CreateMeasurementViewModel>
{
    /// <summary>
    /// ViewModel is stored as a dependency property so WPF bindings can see it, and IViewFor
    /// exposes the same value to ReactiveUI.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register("ViewModel", typeof(CreateMeasurementViewModel), typeof(CreateMeasurementView), new PropertyMetadata(null));

    public CreateMeasurementView()
    {
        InitializeComponent();
        ThemeSelector.ApplyCurrentTheme(this);
        this.WhenActivated(disposables =>
        {
            DataContext = ViewModel;
            // Tab headers show each item's MeasurementCategory value.
            _measurementCategoriesTabControl.DisplayMemberPath = nameof(MeasurementCategoryViewModel.MeasurementCategory);

            this.OneWayBind(ViewModel, vm => vm.MeasurementCategoryViewModels, v => v._measurementCategoriesTabControl.ItemsSource).DisposeWith(disposables);
            // This binding is two-way, so the view model's jump to tab 0 while filtering also
            // moves the visible tab.
            this.Bind(ViewModel, vm => vm.SelectedCategoryIndex, v => v._measurementCategoriesTabControl.SelectedIndex).DisposeWith(disposables);
            // Typing always edits the "All" category's filter, whichever tab is shown.
            this.Bind(ViewModel, vm => vm.AllInMeasurementCategoryViewModel.FilterText, v => v._addMeasurementFilter.Text).DisposeWith(disposables);
            // Focus on AddMeasurementFilter when the F2 key is pressed.
            this.Events().KeyUp.Where(x => x.Key == Key.F2).Subscribe(_ => _addMeasurementFilter.Focus()).DisposeWith(disposables);
            // F1 asks the category of the selected tab to open its documentation.
            this.Events().KeyUp.Where(x => x.Key == Key.F1).Subscribe(_ => ((MeasurementCategoryViewModel)_measurementCategoriesTabControl.SelectedItem).TryOpenDocumentation()).DisposeWith(disposables);

            // Close the CreateMeasurementView window if the Escape key is pressed.
            this.Events().KeyUp.Where(x => x.Key == Key.Escape).Subscribe(_ => Close()).DisposeWith(disposables);
        });
    }

    public CreateMeasurementViewModel? ViewModel
    {
        get => (CreateMeasurementViewModel?)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // A non-null value of another type raises InvalidCastException here.
        set => ViewModel = (CreateMeasurementViewModel)value!;
    }
}
