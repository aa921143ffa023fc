/*
 * Turns a local device flavor into what a device card displays: a channel image, jitter text for
 * standard and high-resolution channels, and a synchronized flag. Subclasses call Refresh. Refresh
 * first fills these values per model in RefreshCore. If the device uses a synchronizer, it then
 * wraps that image and clears both jitter texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using ReactiveUI;
using LorbeLix.Foundation;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Utilities.ProfileManagement;

namespace LorbeLix.Main.LandingPage.Cards;

public abstract class DeviceCardViewModel : LandingPageCardViewModel {
	protected DeviceCardViewModel(string titleFirst, string titleSecond) : base(titleFirst, titleSecond) { }

	private bool _isSynchronized;
	public bool IsSynchronized {
		get => _isSynchronized;
		private set => this.RaiseAndSetIfChanged(ref _isSynchronized, value);
	}

	private string _standardJitter;
	public string StandardJitter {
		get => _standardJitter;
		private set => this.RaiseAndSetIfChanged(ref _standardJitter, value);
	}

	private string _highResJitter;
	public string HighResJitter {
		get => _highResJitter;
		private set => this.RaiseAndSetIfChanged(ref _highResJitter, value);
	}

	private TimeTaggerImageInformation _image;
	public TimeTaggerImageInformation Image {
		get => _image;
		private set => this.RaiseAndSetIfChanged(ref _image, value);
	}

	/// <summary>
	/// RefreshCore must run first, because the synchronized branch wraps the Image it has just
	/// built; reversed, the previous refresh's image would be wrapped instead.
	/// </summary>
	protected void Refresh(ILocalDeviceFlavor flavor) {
		RefreshCore(flavor);

		if (flavor.IsUsingSynchronizer) {
			IsSynchronized = true;
			// The new image gets the device licence count and the per-model image built a moment
			// ago.
			Image = new TimeTaggerImageInformation.Synchronized(flavor.DeviceLicenses.Length, Image);

			StandardJitter = null;
			HighResJitter = null;
		} else {
			// Without a synchronizer, the jitter texts set by RefreshCore are kept as they are.
			IsSynchronized = false;
		}
	}

	private void RefreshCore(ILocalDeviceFlavor flavor) {
		var licensed = new HashSet<int>(flavor.LicensedChannels);

		// This branch applies only when the flavor is a real device, since the edition is read
		// from IRealDeviceFlavor. HighResJitter is not assigned here and keeps its earlier value.
		if (flavor is IRealDeviceFlavor realDeviceFlavor && flavor.Model == Model.TT20) {
			Image = new TimeTaggerImageInformation.TT20(licensed);
			StandardJitter = HardwareSpecification.GetSafeTT20JitterString(realDeviceFlavor.Edition);
		} else if (flavor is { Model: Model.TTUltra }) {
			HashSet<int> ultraHigh, ultraLowJitter;
			if (flavor.Resolution != Resolution.Standard) {
				// Only the licensed count is used, not the licensed channel numbers. High-res
				// channels are taken first, and standard channels fill the remainder: with 8
				// licensed and a 4-entry high-res list, 4 channels are high-res and 4 are
				// standard.
				ultraHigh = HardwareSpecification.GetTTUltraHighResChannels(flavor.Resolution).Take(licensed.Count).ToHashSet();
				ultraLowJitter = HardwareSpecification.GetTTUltraLStandardChannels(flavor.Resolution).Take(licensed.Count - ultraHigh.Count).ToHashSet();
			} else {
				ultraHigh = new HashSet<int>();
				ultraLowJitter = licensed;
			}

			Image = new TimeTaggerImageInformation.TTUltra(ultraLowJitter, ultraHigh);
			// Each jitter text is null when its channel group is empty.
			StandardJitter = ultraLowJitter.Count == 0 ? null : HardwareSpecification.GetSafeTTUJitterString(Resolution.Standard, flavor.Edition);
			HighResJitter = ultraHigh.Count == 0 ? null : HardwareSpecification.GetSafeTTUJitterString(flavor.Resolution, flavor.Edition);
		} else if (flavor is { Model: Model.TTX }) {
			HashSet<int> ultraHigh, ultraLowJitter;
			if (flavor.Resolution == Resolution.Standard) {
				ultraHigh = new HashSet<int>();
				ultraLowJitter = licensed;
			} else {
				// Outside standard resolution, every licensed slot is counted as high-res and no
				// standard channels remain.
				ultraHigh = HardwareSpecification.TTXHighResChannels.Take(licensed.Count).ToHashSet();
				ultraLowJitter = new HashSet<int>();
			}

			Image = new TimeTaggerImageInformation.TTX(ultraLowJitter, ultraHigh);
			StandardJitter = ultraLowJitter.Count == 0 ? null : HardwareSpecification.TTXStandardJitter.ToString() + " ps";
			HighResJitter = ultraHigh.Count == 0 ? null : HardwareSpecification.TTXHighResJitter.ToString() + " ps";
		} else {
			// Any other model, or a TT20 that is not a real device flavor, ends here with an
			// exception from Checker.
			throw Checker.NewWrongPlaceException();
		}
	}
}
