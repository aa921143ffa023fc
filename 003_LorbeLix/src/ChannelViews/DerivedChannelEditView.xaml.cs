/*
 * Binds the view model's CoverText one way to the cover text block while the view is active, and
 * releases the binding on deactivation.
 */
using System.Reactive.Disposables.Fluent;
using ReactiveUI;

namespace LorbeLix.ChannelViews;

public partial class DerivedChannelEditView : ReactiveUserControl<DerivedChannelEditViewModel>
{
	public DerivedChannelEditView()
	{
		InitializeComponent();
		this.WhenActivated(disposables =>
		{
			this.OneWayBind(ViewModel, vm => vm.CoverText, v => v._coverTextBlock.Text)
				.DisposeWith(disposables);
		});
	}
}
