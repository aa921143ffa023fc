/*
 * Specializes the shared details view model for Model.TimeTaggerX and adds a replaceable
 * collection of input details that views can bind to.
 */
using DynamicData;
using LorbeLix.Device;
using LorbeLix.Instruments;
using LorbeLix.Measurements.Base.Channels;
using ReactiveUI;
using System.Collections.ObjectModel;

namespace LorbeLix.Device
{
    public class TTXDetailsViewModel : TTDetailsViewModel
    {
        ObservableCollection<InputDetails> _inputs;
        public ObservableCollection<InputDetails> Inputs
        {
            get { return _inputs; }
            // A change notification is raised only when a different collection is assigned; adding
            // or removing items in the current collection raises that collection's own events
            // instead.
            set { this.RaiseAndSetIfChanged(ref _inputs, value); }
        }

        public override Model Model => Model.TimeTaggerX;

        public TTXDetailsViewModel() { }

        public TTXDetailsViewModel(int synchronizedDeviceIndex) : base(synchronizedDeviceIndex) { }
    }
}
