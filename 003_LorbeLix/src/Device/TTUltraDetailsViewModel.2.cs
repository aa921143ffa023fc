/*
 * Specializes the shared device details view model to report Model.TimeTaggerUltra; both
 * constructors simply defer to the base.
 */
using LorbeLix.Instruments;

namespace LorbeLix.Device
{
    public class TTUltraDetailsViewModel : TTDetailsViewModel
    {
        public override Model Model => Model.TimeTaggerUltra;

        public TTUltraDetailsViewModel() { }

        /// <summary>
        /// Passes the index unchanged to the base constructor.
        /// </summary>
        public TTUltraDetailsViewModel(int synchronizedDeviceIndex) : base(synchronizedDeviceIndex) { }
    }
}
