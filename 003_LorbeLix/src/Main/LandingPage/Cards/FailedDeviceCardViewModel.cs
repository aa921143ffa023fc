/*
 * Holds the card data for a device that failed: only a serial number and error text, with empty
 * titles and never a last-access time.
 */
using System;
using LorbeLix.Foundation;

namespace LorbeLix.Main.LandingPage.Cards;

public class FailedDeviceCardViewModel : LandingPageCardViewModel {
	public string SerialNumber { get; }
	public string ErrorText { get; }

	public override DateTime? LastAccessed => null;

	public FailedDeviceCardViewModel(string serialNumber, string errorText) : base(string.Empty, string.Empty) {
		SerialNumber = serialNumber;
		ErrorText = errorText;
	}
}
