/*
 * Builds one details view model per license of the local synchronizer setup and keeps one of them
 * as DeviceInView, which the view renders. SwitchDeviceCommand moves DeviceInView forward or back
 * through the collection, wrapping at both ends.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Runtime.CompilerServices;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using LorbeLix.Foundation;
using LorbeLix.Instruments;

namespace LorbeLix.Device;

/// <summary>
/// Determines which device is in view of DeviceInView
/// </summary>
public partial class TTSyncDetailsViewModel : ReactiveObject, IDeviceDetailsViewModel
{

    public ObservableCollection<ReactiveObject> DeviceDetailsCollection { get; }
    
    [Reactive]
    public partial ReactiveObject DeviceInView { get; set; }

    public ReactiveCommand<int, Unit>? SwitchDeviceCommand { get; }

    public TTSyncDetailsViewModel()
    {
        // Only a non-virtual local device that uses the synchronizer is accepted; anything else
        // throws the exception returned by Checker.NewWrongPlaceException.
        var deviceFlavor = !InstrumentsContext.MetaTimeTagger.Virtual
                           && InstrumentsContext.MetaTimeTagger.Flavor is Instruments.Flavors.ILocalDeviceFlavor
                           {
                               IsUsingSynchronizer: true
                           } flavor
            ? flavor
            : throw Checker.NewWrongPlaceException();
        
        var licenses = deviceFlavor.DeviceLicenses;
        DeviceDetailsCollection = new ObservableCollection<ReactiveObject>();
        for (var index = 0; index < licenses.Length; index++)
        {
            // Device numbers start at 1, so license 0 becomes device 1.
            var synchronizedDeviceIndex = index + 1;
            TTDetailsViewModel viewModel = CreateDeviceDetailsViewModel(licenses[index].Active.Model, synchronizedDeviceIndex);
            DeviceDetailsCollection.Add(viewModel);
        }

        // Requires at least one license, otherwise this index throws.
        DeviceInView = DeviceDetailsCollection[0];
        SwitchDeviceCommand = ReactiveCommand.Create<int>(SwitchDevice);
    }

    private static TTDetailsViewModel CreateDeviceDetailsViewModel(Model model, int deviceNumber)
    {
        switch (model)
        {
            case Model.TTUltra:
                return new TTUltraDetailsViewModel(deviceNumber);
            case Model.TTX:
                return new TTXDetailsViewModel(deviceNumber);
            default:
                // If ShouldNotBeHere returns, an unknown model falls back to a TT-Ultra view
                // model.
                Checker.ShouldNotBeHere("Unexpected model {Model} of a synchronized device", new object[] { model });
                return new TTUltraDetailsViewModel(deviceNumber);
        }
    }


    private void SwitchDevice(int direction)
    {
        // C# % keeps the sign of the dividend: with 3 devices, index 0 and direction -1 give -1,
        // which the next line turns into 2; index 2 and direction +1 give 0.
        var index = (DeviceDetailsCollection.IndexOf(DeviceInView) + direction) % DeviceDetailsCollection.Count;
        if (index < 0) index += DeviceDetailsCollection.Count;
        DeviceInView = DeviceDetailsCollection[index];
    }
}
