using System;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

/// <summary>
/// Shows a user control that covers the selected channel editor. For physical channels, and inputs, the regular edit channel view model is used.
/// </summary>
public sealed class DerivedChannelEditViewModel : EditChannelViewModel
{
	public string CoverText { get; }

	public Interaction<Unit, Unit> AdvancedConfigInteraction { get; } = new();
	public ReactiveCommand<Unit, Unit> AdvancedConfigCommand { get; }

	private readonly CompositeDisposable _cleanup = [];


	public DerivedChannelEditViewModel(MeasurementChannel channel) : base(channel)
	{
		// Processors are checked first, so a processor is always shown the processor-tab note
		// whatever its channel type.
		if (channel.Channel is IProcessor)
		{
			CoverText = "To edit processor parameters, go to the processor tab";
		}
		else if (channel.Channel.ChannelType == ChannelType.Virtual)
		{
			CoverText = "To view simulation parameters, switch to Home screen";
		}
		else
		{
			CoverText = "These parameters cannot be edited";
		}


		// The command only raises the interaction; what happens next is up to the view's handler.
		AdvancedConfigCommand = ReactiveCommand.Create(() => { AdvancedConfigInteraction.Handle(Unit.Default).Subscribe(); });

		_cleanup.Add(AdvancedConfigCommand);

	}

	public override void Dispose()
	{
		// Own subscriptions are released before the base class releases its measurement lists.
		_cleanup?.Dispose();


		base.Dispose();
	}
}
