/*
 * Two home page layouts a profile can record: device picture or inputs grid.
 */
namespace LorbeLix.Utilities.ProfileManagement;

/// <summary>
/// Identifies which home page a profile was saved with.
/// </summary>
public enum HomePageKind
{
    DevicePicture,

    InputsGrid,
}
