/*
 * Presents application settings as radio buttons and toggle switches bound to an
 * ApplicationSettingsViewModel: heatmap palette, render priority, software-rendering fallback,
 * dark theme, error reports and usage statistics. The constructor loads the markup, whose Connect
 * call fills the twelve control fields, and applies the current theme. While the view is active,
 * two-way bindings write each control's state into the view model as the user changes it. The OK
 * button runs SaveSettingsCommand and then closes the window, while Escape closes it without
 * running that command.
 */
#pragma warning disable CS1591

using System;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;
using LorbeLix.Primitives;

namespace LorbeLix {
    
    
    /// <summary>
    /// ApplicationSettingsView
    /// </summary>
    public class ApplicationSettingsView : global::Syncfusion.Windows.Shared.ChromelessWindow, global::ReactiveUI.IViewFor<global::LorbeLix.ViewModels.ApplicationSettingsViewModel>, global::System.Windows.Markup.IComponentConnector {
        
        
        #line 28 "../main/applicationsettingsview.xaml"
        /// <summary>
        /// The four palette radio buttons all bind to the single HeatmapPaletteType property, each
        /// through its own pair of converters in the constructor.
        /// </summary>
        internal System.Windows.Controls.RadioButton _viridisRadioButton;
        
        #line default
        #line hidden
        
        
        #line 31 "../main/applicationsettingsview.xaml"
        internal System.Windows.Controls.RadioButton _cviridisRadioButton;
        
        #line default
        #line hidden
        
        
        #line 34 "../main/applicationsettingsview.xaml"
        internal System.Windows.Controls.RadioButton _plasmaRadioButton;
        
        #line default
        #line hidden
        
        
        #line 37 "../main/applicationsettingsview.xaml"
        internal System.Windows.Controls.RadioButton _jetRadioButton;
        
        #line default
        #line hidden
        
        
        #line 62 "../main/applicationsettingsview.xaml"
        /// <summary>
        /// Unlike the palette buttons, each render-priority button binds to its own separate
        /// property in the view model.
        /// </summary>
        internal System.Windows.Controls.RadioButton _lowRenderPriorityRadioButton;
        
        #line default
        #line hidden
        
        
        #line 65 "../main/applicationsettingsview.xaml"
        internal System.Windows.Controls.RadioButton _normalRenderPriorityRadioButton;
        
        #line default
        #line hidden
        
        
        #line 68 "../main/applicationsettingsview.xaml"
        internal System.Windows.Controls.RadioButton _highRenderPriorityRadioButton;
        
        #line default
        #line hidden
        
        
        #line 73 "../main/applicationsettingsview.xaml"
        internal LorbeLix.Widgets.ToggleSwitch _allowSilentFallbackToSoftwareRenderingToggleSwitch;
        
        #line default
        #line hidden
        
        
        #line 84 "../main/applicationsettingsview.xaml"
        internal LorbeLix.Widgets.ToggleSwitch _themeToggleSwitch;
        
        #line default
        #line hidden
        
        
        #line 98 "../main/applicationsettingsview.xaml"
        internal LorbeLix.Widgets.ToggleSwitch _sendErrorReportsToggleSwitch;
        
        #line default
        #line hidden
        
        
        #line 105 "../main/applicationsettingsview.xaml"
        internal LorbeLix.Widgets.ToggleSwitch _uploadUsageStatisticsToggleSwitch;

        #line default
        #line hidden


        #line 117 "../main/applicationsettingsview.xaml"
        internal System.Windows.Controls.Button _okButton;

        #line default
        #line hidden

        /// <summary>
        /// Set on the first InitializeComponent call so that a second call returns without loading
        /// the markup again.
        /// </summary>
        private bool _contentLoaded;

        /// <summary>
        /// Stores ViewModel as a dependency property with a null default, so the view has no view
        /// model until a caller assigns one.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            "ViewModel",
            typeof(global::LorbeLix.ViewModels.ApplicationSettingsViewModel),
            typeof(ApplicationSettingsView),
            new PropertyMetadata(null));

        public ApplicationSettingsView() {
            // Must precede the bindings and the Click handler below: both dereference the control
            // fields, and those fields stay null until this call fills them.
            InitializeComponent();
            global::LorbeLix.Widgets.ThemeSelector.ApplyCurrentTheme(this);
            // Bindings and the Escape subscription made here are disposed when the view
            // deactivates and recreated on the next activation.
            this.WhenActivated(disposable => {
                // The three toggle switches map their IsOn state directly to view-model
                // properties, with no converters.
                this.Bind(ViewModel, vm => vm.DarkMode, v => v._themeToggleSwitch.IsOn)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.SendErrorReports, v => v._sendErrorReportsToggleSwitch.IsOn)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.UploadUsageStatistics, v => v._uploadUsageStatisticsToggleSwitch.IsOn)
                    .DisposeWith(disposable);

                // Toward the view, a button is checked only when the palette equals its own value.
                // For example, plasma yields false, false, true and false for viridis, cviridis,
                // plasma and jet. Toward the view model, a checked button writes its own palette,
                // and an unchecked or null state writes HeatmapPaletteType.none, because
                // GetValueOrDefault turns null into false.
                this.Bind(ViewModel, vm => vm.HeatmapPaletteType, v => v._viridisRadioButton.IsChecked,
                        palette => (bool?)(palette == HeatmapPaletteType.viridis),
                        isChecked => isChecked.GetValueOrDefault() ? HeatmapPaletteType.viridis : HeatmapPaletteType.none)
                    .DisposeWith(disposable);
                // Same pair of converters as the viridis binding, keyed to cviridis.
                this.Bind(ViewModel, vm => vm.HeatmapPaletteType, v => v._cviridisRadioButton.IsChecked,
                        palette => (bool?)(palette == HeatmapPaletteType.cviridis),
                        isChecked => isChecked.GetValueOrDefault() ? HeatmapPaletteType.cviridis : HeatmapPaletteType.none)
                    .DisposeWith(disposable);
                // Same pair of converters as the viridis binding, keyed to plasma.
                this.Bind(ViewModel, vm => vm.HeatmapPaletteType, v => v._plasmaRadioButton.IsChecked,
                        palette => (bool?)(palette == HeatmapPaletteType.plasma),
                        isChecked => isChecked.GetValueOrDefault() ? HeatmapPaletteType.plasma : HeatmapPaletteType.none)
                    .DisposeWith(disposable);
                // Same pair of converters as the viridis binding, keyed to jet.
                this.Bind(ViewModel, vm => vm.HeatmapPaletteType, v => v._jetRadioButton.IsChecked,
                        palette => (bool?)(palette == HeatmapPaletteType.jet),
                        isChecked => isChecked.GetValueOrDefault() ? HeatmapPaletteType.jet : HeatmapPaletteType.none)
                    .DisposeWith(disposable);

                // No converters: each button's IsChecked maps directly to its own property, unlike
                // the single shared palette property above.
                this.Bind(ViewModel, vm => vm.LowRenderPriority, v => v._lowRenderPriorityRadioButton.IsChecked)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.NormalRenderPriority, v => v._normalRenderPriorityRadioButton.IsChecked)
                    .DisposeWith(disposable);
                this.Bind(ViewModel, vm => vm.HighRenderPriority, v => v._highRenderPriorityRadioButton.IsChecked)
                    .DisposeWith(disposable);
                // Binds the software-rendering fallback toggle to its view-model property.
                this.Bind(ViewModel, vm => vm.AllowSilentFallbackToSoftwareRendering, v => v._allowSilentFallbackToSoftwareRenderingToggleSwitch.IsOn)
                    .DisposeWith(disposable);

                // Closes the window without executing SaveSettingsCommand; values already written
                // by the bindings stay in the view model.
                this.Events().KeyUp
                    .Where(x => x.Key == Key.Escape)
                    .Subscribe(_ => Close())
                    .DisposeWith(disposable);
            });
            // This handler is attached once in the constructor rather than in WhenActivated, so it
            // stays for the window's lifetime. It reads whatever ViewModel holds at click time,
            // and a null ViewModel throws NullReferenceException here.
            _okButton.Click += (_, _) => {
                // Execute returns an observable that does nothing until subscribed, so the empty
                // Subscribe is what starts the save. Close is called as soon as Subscribe returns.
                ViewModel.SaveSettingsCommand.Execute().Subscribe();
                Close();
            };
        }

        public global::LorbeLix.ViewModels.ApplicationSettingsViewModel ViewModel {
            get { return (global::LorbeLix.ViewModels.ApplicationSettingsViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel {
            get { return ViewModel; }
            // A non-null value of another type throws InvalidCastException here; null is stored
            // unchanged.
            set { ViewModel = (global::LorbeLix.ViewModels.ApplicationSettingsViewModel)value; }
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/LorbeLix;component/main/applicationsettingsview.xaml", System.UriKind.Relative);
            
            #line 1 "../main/applicationsettingsview.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Ids follow the markup's declaration order: palette buttons 1 to 4, priority buttons
            // 5 to 7, fallback toggle 8, theme 9, error reports 10, usage statistics 11 and the OK
            // button 12.
            switch (connectionId)
            {
            case 1:
            this._viridisRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 2:
            this._cviridisRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 3:
            this._plasmaRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 4:
            this._jetRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 5:
            this._lowRenderPriorityRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 6:
            this._normalRenderPriorityRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 7:
            this._highRenderPriorityRadioButton = ((System.Windows.Controls.RadioButton)(target));
            return;
            case 8:
            this._allowSilentFallbackToSoftwareRenderingToggleSwitch = ((LorbeLix.Widgets.ToggleSwitch)(target));
            return;
            case 9:
            this._themeToggleSwitch = ((LorbeLix.Widgets.ToggleSwitch)(target));
            return;
            case 10:
            this._sendErrorReportsToggleSwitch = ((LorbeLix.Widgets.ToggleSwitch)(target));
            return;
            case 11:
            this._uploadUsageStatisticsToggleSwitch = ((LorbeLix.Widgets.ToggleSwitch)(target));
            return;
            case 12:
            this._okButton = ((System.Windows.Controls.Button)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
