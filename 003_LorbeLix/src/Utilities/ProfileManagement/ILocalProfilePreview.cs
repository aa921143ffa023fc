/*
 * Narrows IProfilePreview to local profiles by adding the one ProfileTagger it holds.
 */
namespace LorbeLix.Utilities.ProfileManagement;

/// <summary>
/// Local profile preview, which has a single tagger.
/// </summary>
public interface ILocalProfilePreview : IProfilePreview
{
    ProfileTagger Tagger { get; }
}
