/*
 * Builds one details view model per license of a local device that uses a synchronizer, and lets
 * the user cycle through them. The constructor rejects virtual devices, devices without a
 * synchronizer and setups with fewer than two licenses, then fills the collection and shows its
 * first entry. SwitchDeviceCommand takes a signed step and wraps around both ends of the
 * collection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Device;

public class TTSyncDetailsViewModel : ReactiveObject, IDeviceDetailsViewModel
{
    private ReactiveObject _deviceInView;

    public ObservableCollection<ReactiveObject> DeviceDetailsCollection { get; }

    public ReactiveObject DeviceInView
    {
        get => _deviceInView;
        set => this.RaiseAndSetIfChanged(ref _deviceInView, value);
    }

    public ReactiveCommand<int, Unit> SwitchDeviceCommand { get; }

    public TTSyncDetailsViewModel()
    {
        if (InstrumentsContext.MetaTimeTagger.Virtual ||
            InstrumentsContext.MetaTimeTagger.Flavor is not ILocalDeviceFlavor { IsUsingSynchronizer: true } localFlavor ||
            localFlavor.Licenses is not
            {
                Length: > 1
            } licenses)
            throw Checker.NewWrongPlaceException();

        DeviceDetailsCollection = new ObservableCollection<ReactiveObject>();
        // Child view models get 1-based positions, so the first license becomes device 1.
        for (int i = 1; i <= licenses.Length; i++)
            if (licenses[i-1].Model == Model.TTX)
                DeviceDetailsCollection.Add(new TTXDetailsViewModel(i));
            else
                DeviceDetailsCollection.Add(new TTUltraDetailsViewModel(i));

        DeviceInView = DeviceDetailsCollection.First();

        SwitchDeviceCommand = ReactiveCommand.Create<int>(SwitchDevice);
    }

    private void SwitchDevice(int direction)
    {
        // C# % keeps the sign of the dividend, so a step of -1 from index 0 with 3 devices gives
        // -1, which the next line turns into 2.
        int i = (DeviceDetailsCollection.IndexOf(DeviceInView) + direction) % DeviceDetailsCollection.Count;
        if (i < 0)
            i += DeviceDetailsCollection.Count;
        DeviceInView = DeviceDetailsCollection[i];
    }
}
