/*
 * Legacy data-object tag distinguishing local profiles from network profiles.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

public enum ProfileType
{
    Local,
    Network,
}
