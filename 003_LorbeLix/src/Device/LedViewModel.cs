namespace LorbeLix.Device;

using System;
using System.Reactive.Linq;
using Foundation;
using Instruments;
using ReactiveUI;

/// <summary>
/// The view model of the device LEDs.
/// </summary>
public class LedViewModel : ReactiveObject
{
    private readonly MetaTimeTagger _metaTimeTagger;

    private bool _areLedsEnabled;

    /// <summary>
    /// Initializes a new instance of the <see cref="LedViewModel"/> class.
    /// </summary>
    public LedViewModel()
    {
        _metaTimeTagger = InstrumentsContext.MetaTimeTagger;
        // Set before the subscriptions exist, so this default is not written to the device.
        AreLedsEnabled = true;
        // Skip(1) drops the current value that WhenAnyValue emits on subscribe, so only later
        // changes reach the device.
        this.WhenAnyValue(viewModel => viewModel.AreLedsEnabled)
            .Skip(1)
            .Subscribe(_ => { _metaTimeTagger.AreLedsEnabled = _areLedsEnabled; });

        // This emits the device's current state at once and overwrites the default above; when it
        // differs, the write-back sends the same value back to the device.
        _metaTimeTagger.WhenAnyValue(timeTagger => timeTagger.AreLedsEnabled)
            .Subscribe(areLedsEnabled => { AreLedsEnabled = areLedsEnabled; });
    }

    /// <summary>
    /// Gets or sets a value indicating whether device LEDs are enabled.
    /// </summary>
    public bool AreLedsEnabled
    {
        get => _areLedsEnabled;
        set => this.RaiseAndSetIfChanged(ref _areLedsEnabled, value);
    }
}
