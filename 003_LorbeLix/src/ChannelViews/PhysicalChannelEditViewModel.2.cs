/*
 * Edit view model for a measurement channel whose Channel is a PhysicalChannel. It exposes that
 * channel and whether the instruments context's MetaTimeTagger is virtual, and construction checks
 * that the tagger has a Device.
 */
using System.Reactive;
using System.Windows;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

public class PhysicalChannelEditViewModel : EditChannelViewModel
{
    private PhysicalChannel _physicalChannel;

    /// <summary>
    /// Current MetaTimeTagger if Virtual Device is used -> disable some editable fields
    /// </summary>
    public MetaTimeTagger MetaTimeTagger => InstrumentsContext.MetaTimeTagger;

    /// <summary>
    /// The current Channel
    /// </summary>
    public PhysicalChannel PhysicalChannel
    {
        get => _physicalChannel;
        set => this.RaiseAndSetIfChanged(ref _physicalChannel, value);
    }

    /// <summary>
    /// Read through the context on every access and raises no change notification of its own.
    /// </summary>
    public bool IsVirtualDevice => MetaTimeTagger.Virtual;

    public PhysicalChannelEditViewModel(MeasurementChannel channel) : base(channel)
    {
        // The as cast gives null when the channel is not a PhysicalChannel, and construction still
        // goes on.
        _physicalChannel = channel.Channel as PhysicalChannel;
        Checker.MustBe(MetaTimeTagger.Device != null);
    }
}
