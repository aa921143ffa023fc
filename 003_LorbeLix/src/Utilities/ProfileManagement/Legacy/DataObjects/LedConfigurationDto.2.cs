/*
 * Data record with one flag telling whether the LEDs are enabled.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

record LedConfigurationDto(bool AreLedsEnabled)
{
}
