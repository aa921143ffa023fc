/*
 * Details view model for the TT-X model, exposing its inputs as one collection.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base.Channels;

namespace LorbeLix.Device;

public class TTXDetailsViewModel : TTDetailsViewModel
{
    public override Model Model => Model.TTX;
    
    public TTXDetailsViewModel() { }
    public TTXDetailsViewModel(int synchronizedDeviceIndex) : base(synchronizedDeviceIndex) { }
    
    /// <summary>
    /// The setter raises a change notification only when the new collection differs, so the view
    /// picks up a replaced collection.
    /// </summary>
    public ObservableCollection<InputDetails> Inputs
    {
        get => _inputs;
        set => this.RaiseAndSetIfChanged(ref _inputs, value);
    }
}
