/*
 * Stored form of a single flag saying whether LEDs are enabled.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

internal record LedConfigurationDto(bool AreLedsEnabled);
