/*
 * Shows the measurement picker: tabs with one category each plus a leading tab, and a filter box.
 * When the view is activated it sets the data context, binds the tab items and the selected index
 * to its view model, and binds the filter text to the leading tab's view model. It also handles
 * three keys: F2 focuses the filter, F1 opens documentation for the current tab, and Escape calls
 * `Close`. The view model builds the leading tab from a category view model created with `null`.
 * It then adds one tab for each distinct category among the measurements registered with Splat.
 * Whenever the filter text becomes non-empty, it switches the selection back to that leading tab.
 */
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using Splat;
using LorbeLix.Measurements;
using LorbeLix.Measurements.Base;
using LorbeLix.Widgets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LorbeLix.MeasurementViews
{
    /// <summary>
    /// Interaction logic for CreateMeasurementView.xaml
    /// </summary>
    public partial class CreateMeasurementView : IViewFor<CreateMeasurementViewModel>
    {
        public CreateMeasurementView()
        {
            InitializeComponent();
            ThemeSelector.ApplyCurrentTheme(this);
            this.WhenActivated(disposables =>
            {
                // Setting the data context here, and not in the constructor, means XAML bindings
                // see the view model that is present at activation time.
                DataContext = ViewModel;

                // Set-up header text
                _measurementCategoriesTabControl.DisplayMemberPath = nameof(MeasurementCategoryViewModel.MeasurementCategory);

                // One way binding of the two lists allows for the UI to update when a Category is added to the ViewModel
                this.OneWayBind(ViewModel,
                    vm => vm.MeasurementCategoryViewModels,
                    v => v._measurementCategoriesTabControl.ItemsSource)
                .DisposeWith(disposables);

                // A two-way binding, so the view model can change the tab, as the filter
                // subscription does, and the user's tab clicks flow back.
                this.Bind(ViewModel,
                    vm => vm.SelectedCategoryIndex,
                    v => v._measurementCategoriesTabControl.SelectedIndex)
                .DisposeWith(disposables);

                // The filter box always edits the leading tab's filter, whichever tab is showing,
                // which is why typing in it switches back to that tab.
                this.Bind(ViewModel,
                    vm => vm.AllInMeasurementCategoryViewModel.FilterText,
                    v => v._addMeasurementFilter.Text)
                .DisposeWith(disposables);

                // This is here because we don't want to reuse logic from the MainWindow and need it still to be here to detect keypresses.
                this.Events().KeyUp.Where(x => x.Key == Key.F2).Subscribe(_ => { _addMeasurementFilter.Focus(); }).DisposeWith(disposables);
                // F1 acts on the tab control's selected item, cast to a category view model, and
                // not on the view model's index property.
                this.Events().KeyUp.Where(x => x.Key == Key.F1).Subscribe(_ => { ((MeasurementCategoryViewModel)_measurementCategoriesTabControl.SelectedItem).TryOpenDocumentation(); }).DisposeWith(disposables);
                this.Events().KeyUp.Where(x => x.Key == Key.Escape).Subscribe(_ => { Close(); }).DisposeWith(disposables);
            });
        }

        #region ViewModel
        public CreateMeasurementViewModel ViewModel
        {
            get => (CreateMeasurementViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (CreateMeasurementViewModel)value;
        }

        /// <summary>
        /// Backing store for the typed `ViewModel` property; the `IViewFor` member routes through
        /// the same dependency property.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(nameof(ViewModel), typeof(CreateMeasurementViewModel), typeof(CreateMeasurementView), new PropertyMetadata(null));

        #endregion
    }
    public sealed class CreateMeasurementViewModel : ReactiveObject, IDisposable
    {
        private readonly CompositeDisposable _cleanup = new CompositeDisposable();

        public MeasurementCategoryViewModel AllInMeasurementCategoryViewModel { get; }
        public List<MeasurementCategoryViewModel> MeasurementCategoryViewModels { get; } = new List<MeasurementCategoryViewModel>();

        private int _selectedCategoryIndex;
        public int SelectedCategoryIndex
        {
            get => _selectedCategoryIndex;
            set => this.RaiseAndSetIfChanged(ref _selectedCategoryIndex, value);
        }

        public CreateMeasurementViewModel()
        {
            // The leading tab is created with a `null` category and is both exposed on its own and
            // placed first, so its index is always 0.
            AllInMeasurementCategoryViewModel = new MeasurementCategoryViewModel(null);
            MeasurementCategoryViewModels.Add(AllInMeasurementCategoryViewModel);
            // `Distinct` collapses measurements that share a category, so three measurements in
            // two categories yield two further tabs.
            foreach (string category in Locator.Current.GetServices<IMeasurement>().Select(mmt => mmt.Description.Category).Distinct())
            {
                MeasurementCategoryViewModels.Add(new MeasurementCategoryViewModel(category));
            }

            // Only non-empty filter text moves the selection; clearing the filter leaves the
            // current tab as it is.
            this.WhenAnyValue(x => x.AllInMeasurementCategoryViewModel.FilterText)
                .Where(filterText => !string.IsNullOrEmpty(filterText))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(_ => SelectedCategoryIndex = 0)
                .DisposeWith(_cleanup);
        }
        public void Dispose()
        {
            _cleanup.Dispose();
            // The leading tab is disposed here and again by the loop below, because it is also in
            // the list.
            AllInMeasurementCategoryViewModel.Dispose();
            foreach (var cat in MeasurementCategoryViewModels) cat.Dispose();
        }
    }
}
