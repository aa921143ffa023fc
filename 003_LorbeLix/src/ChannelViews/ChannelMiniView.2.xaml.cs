/*
 * Shows one measurement channel as a compact row. On each activation the view binds to a
 * ChannelMiniViewModel, which wraps the channel and owns a ChannelSelectorViewModel built for it;
 * the view passes that selector view model to its embedded selector.
 */
using LorbeLix.Measurements.Base;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Windows;

namespace LorbeLix.ChannelViews;

public partial class ChannelMiniView
{
	public ChannelMiniView() {
		InitializeComponent();

		this.WhenActivated(disposables => {
			DataContext = ViewModel;
			
			// Required channels cannot be removed, so the button collapses when IsRequired is
			// true.
			this.OneWayBind(ViewModel,  vm => vm.MeasurementChannel.IsRequired, v => v._removeButton.Visibility, vv => vv ? Visibility.Collapsed : Visibility.Visible)
				.DisposeWith(disposables);
			
			this.OneWayBind(ViewModel, vm => vm.ChannelSelectorViewModel,  v => v._channelSelector.ViewModel)
				.DisposeWith(disposables);
			
			// The settings button stays disabled until a channel is assigned.
			this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.Channel, v => v._settingsButton.IsEnabled, vv => vv is not null)
				.DisposeWith(disposables);
			
			this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.CanBeUnused, v => v._isUnusedCheckbox.Visibility)
				.DisposeWith(disposables);
			
			// The Inverse hint flips the checkbox rule, so exactly one of the checkbox and the
			// ellipse is visible.
			this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.CanBeUnused, v => v._isAlwaysUsedEllipse.Visibility, BooleanToVisibilityHint.Inverse)
				.DisposeWith(disposables);
			
			this.OneWayBind(ViewModel, vm => vm.MeasurementChannel.ChannelLabel, v => v._channelTextBlock.Text)
				.DisposeWith(disposables);
			
			this.OneWayBind(ViewModel, vm => vm.IsHighlighted, v => v._isHighlightedPolygon.Visibility)
				.DisposeWith(disposables);
		});
	}
}

public sealed class ChannelMiniViewModel : ReactiveObject,IDisposable
{
	private bool _isHighlighted;

	public MeasurementChannel MeasurementChannel { get; }
	public ChannelSelectorViewModel ChannelSelectorViewModel { get; }
	
	public ChannelMiniViewModel(MeasurementChannel channel)
	{
		MeasurementChannel = channel;
		ChannelSelectorViewModel = new ChannelSelectorViewModel(MeasurementChannel, false);
	}

	/// <summary>
	/// This class creates the selector view model in its constructor, so it is the one that
	/// disposes it.
	/// </summary>
	public void Dispose() => ChannelSelectorViewModel.Dispose();

	public bool IsHighlighted {
		get => _isHighlighted;
		set => this.RaiseAndSetIfChanged(ref _isHighlighted, value);
	}
}
