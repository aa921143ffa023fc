/*
 * Details view model for the TT-Ultra model.
 */
using LorbeLix.Instruments;

namespace LorbeLix.Device;

public class TTUltraDetailsViewModel : TTDetailsViewModel
{
    public override Model Model => Model.TTUltra;
    public TTUltraDetailsViewModel() { }
    
    /// <summary>
    /// Used by the synchronized view, which passes the 1-based device number.
    /// </summary>
    public TTUltraDetailsViewModel(int synchronizedDeviceIndex) : base(synchronizedDeviceIndex) { }
    
}
