/*
 * Code-behind for a dialog that adds a new channel or edits an existing one, depending on the view
 * model's IsEditMode. The view model is stored in a WPF dependency property, and all control
 * bindings are created in OnActivated. Each binding is added to the activation's
 * CompositeDisposable, so it is removed when the view deactivates. Choosing an item in the
 * channel-type combo box both updates SelectedSource and runs the view model's
 * SelectChannelSourceCommand. The property grid shows the view model's Configuration object.
 */
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using ReactiveUI;
using LorbeLix.Widgets;

namespace LorbeLix.ChannelViews
{
    public partial class AddChannelDialog : IViewFor<AddChannelDialogViewModel>
    {
        /// <summary>
        /// Registered without metadata, so the property's default value is null until a view model
        /// is assigned.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            name: nameof(ViewModel),
            propertyType: typeof(AddChannelDialogViewModel),
            ownerType: typeof(AddChannelDialog));


        public AddChannelDialog()
        {
            InitializeComponent();
            // Called after InitializeComponent, so the elements loaded from XAML already exist
            // when the theme is applied.
            ThemeSelector.ApplyCurrentTheme(this);
            // Bindings are not made here but in OnActivated, so they are created on each
            // activation and disposed on each deactivation.
            this.WhenActivated(OnActivated);
        }

        public AddChannelDialogViewModel ViewModel
        {
            get => (AddChannelDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object? IViewFor.ViewModel
        {
            get => ViewModel;
            // Explicit implementation of the non-generic interface. A null value passes through,
            // and any other type throws InvalidCastException.
            set => ViewModel = (AddChannelDialogViewModel?)value;
        }

        private void OnActivated(CompositeDisposable disposable)
        {
            this.OneWayBind(ViewModel, vm => vm.ChannelSources, v => v._channelTypeCmbx.ItemsSource)
                .DisposeWith(disposable);
            // This is a two-way binding, so a SelectedSource set by the view model also changes
            // the combo box's selection.
            this.Bind(
                    ViewModel,
                    vm => vm.SelectedSource,
                    v => v._channelTypeCmbx.SelectedItem)
                .DisposeWith(disposable);
            this.OneWayBind(
                    ViewModel,
                    vm => vm.CustomEditorCollection,
                    v => v._propertyGrid.CustomEditorCollection)
                .DisposeWith(disposable);
            this.OneWayBind(
                    ViewModel,
                    vm => vm.HidePropertiesCollection,
                    v => v._propertyGrid.HidePropertiesCollection)
                .DisposeWith(disposable);
            // Shown last in the property grid, after the editor and hidden-property collections it
            // uses.
            this.OneWayBind(
                    ViewModel,
                    vm => vm.Configuration,
                    v => v._propertyGrid.SelectedObject)
                .DisposeWith(disposable);

            // The four IsEditMode bindings work as a pair. In edit mode the add button and type
            // combo box are hidden and the edit button and description are shown. Outside edit
            // mode the reverse applies. Hidden, not Collapsed, keeps each control's layout space.
            this.OneWayBind(
                    ViewModel,
                    vm => vm.IsEditMode,
                    v => v._addButton.Visibility,
                    value => value ? Visibility.Hidden : Visibility.Visible)
                .DisposeWith(disposable);
            this.OneWayBind(
                    ViewModel,
                    vm => vm.IsEditMode,
                    v => v._channelTypeCmbx.Visibility,
                    value => value ? Visibility.Hidden : Visibility.Visible)
                .DisposeWith(disposable);
            this.OneWayBind(
                    ViewModel,
                    vm => vm.IsEditMode,
                    v => v._editButton.Visibility,
                    value => value ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposable);
            this.OneWayBind(
                    ViewModel,
                    vm => vm.IsEditMode,
                    v => v._channelDescriptionTxtBlk.Visibility,
                    value => value ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(disposable);

            this.BindCommand(
                    ViewModel,
                    vm => vm.AddChannelSourceCommand,
                    v => v._addButton)
                .DisposeWith(disposable);
            this.BindCommand(
                    ViewModel,
                    vm => vm.EditChannelSourceCommand,
                    v => v._editButton)
                .DisposeWith(disposable);

            // WhenAnyValue also emits the current selection on subscription, so the select command
            // runs once at activation. InvokeCommand runs it only while the command can execute.
            this.WhenAnyValue(v => v._channelTypeCmbx.SelectedItem)
                .Select(_ => Unit.Default)
                .InvokeCommand(this, x => x.ViewModel.SelectChannelSourceCommand)
                .DisposeWith(disposable);
            // Ties the property grid's lifetime to this activation scope.
            _propertyGrid.DisposeWith(disposable);
            // The title is read once and not bound. ViewModel must already be set at activation,
            // and later IsEditMode changes do not update the title.
            Title = ViewModel.IsEditMode ? "Channel Settings" : "Add Channel";
        }
    }
}
