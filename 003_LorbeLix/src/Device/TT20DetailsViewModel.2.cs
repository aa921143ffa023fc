using LorbeLix.Instruments;

namespace LorbeLix.Device
{
    /// <summary>
    /// ViewModel for a TT20 instrument.
    /// </summary>
    public class TT20DetailsViewModel : TTDetailsViewModel
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public TT20DetailsViewModel()
        {
        }

        /// <inheritdoc />
        public override Model Model => Model.TT20;
    }
}
