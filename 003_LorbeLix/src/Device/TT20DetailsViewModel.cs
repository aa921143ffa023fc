/*
 * Details view model fixed to the TT20 model, built only without a device index.
 */
using LorbeLix.Instruments;

namespace LorbeLix.Device;

public class TT20DetailsViewModel : TTDetailsViewModel
{
    public override Model Model => Model.TT20;
    
    public TT20DetailsViewModel() { }
}
