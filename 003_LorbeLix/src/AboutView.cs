/*
 * Shows an about window whose rich text document and list of software licenses come from an
 * AboutViewModel. The constructor loads the window's markup, which fills the two control fields
 * through Connect. It then applies the current theme and restyles the native window as a modal
 * dialog once its handle exists. While the view is active, it binds the document both ways and the
 * license list one way, and Escape closes the window.
 */
#pragma warning disable CS1591

using System;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ReactiveMarbles.ObservableEvents;
using ReactiveUI;

namespace LorbeLix {
    
    
    /// <summary>
    /// AboutView
    /// </summary>
    public class AboutView : global::Syncfusion.Windows.Shared.ChromelessWindow, global::ReactiveUI.IViewFor<global::LorbeLix.ViewModels.AboutViewModel>, global::System.Windows.Markup.IComponentConnector {
        
        
        #line 16 "../main/aboutview.xaml"
        internal System.Windows.Controls.RichTextBox _infoTextBox;
        
        #line default
        #line hidden
        
        
        #line 24 "../main/aboutview.xaml"
        internal System.Windows.Controls.ItemsControl _licenseItemsControl;
        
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
            typeof(global::LorbeLix.ViewModels.AboutViewModel),
            typeof(AboutView),
            new PropertyMetadata(null));

        public AboutView() {
            // Must run first: it fills _infoTextBox and _licenseItemsControl, which the bindings
            // below dereference.
            InitializeComponent();
            global::LorbeLix.Widgets.ThemeSelector.ApplyCurrentTheme(this);
            // The native window handle does not exist until SourceInitialized, so the restyle
            // waits for this event instead of running directly in the constructor.
            SourceInitialized += (_, _) => {
                global::LorbeLix.Foundation.PlatformMethods.RestyleToModalDialog(new WindowInteropHelper(this).Handle);
            };
            // Everything registered here is disposed when the view deactivates and registered
            // again on the next activation.
            this.WhenActivated(disposable => {
                this.Bind(ViewModel, vm => vm.Document, v => v._infoTextBox.Document)
                    .DisposeWith(disposable);
                this.OneWayBind(ViewModel, vm => vm.SoftwareLicenses, v => v._licenseItemsControl.ItemsSource)
                    .DisposeWith(disposable);
                this.Events().KeyUp
                    .Where(x => x.Key == Key.Escape)
                    .Subscribe(_ => Close())
                    .DisposeWith(disposable);
            });
        }

        public global::LorbeLix.ViewModels.AboutViewModel ViewModel {
            get { return (global::LorbeLix.ViewModels.AboutViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object IViewFor.ViewModel {
            get { return ViewModel; }
            // A non-null value of another type throws InvalidCastException here; null is stored
            // unchanged.
            set { ViewModel = (global::LorbeLix.ViewModels.AboutViewModel)value; }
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
            System.Uri resourceLocater = new System.Uri("/LorbeLix;component/main/aboutview.xaml", System.UriKind.Relative);
            
            
            #line 1 "../main/aboutview.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Ids 1 and 2 name the two controls declared in the markup, in the order the markup
            // declares them.
            switch (connectionId)
            {
            case 1:
            this._infoTextBox = ((System.Windows.Controls.RichTextBox)(target));
            return;
            case 2:
            this._licenseItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
