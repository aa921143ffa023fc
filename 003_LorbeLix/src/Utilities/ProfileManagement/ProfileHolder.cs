/*
 * Holds the single active profile, which can be set only once, and raises change notifications so
 * bindings update when it appears.
 */
using LorbeLix.Foundation;

namespace LorbeLix.Utilities.ProfileManagement;

public class ProfileHolder : NotifierPropertyChanged
{
  private IProfile? _activeProfile;

  /// <summary>
  /// Reading this before SetActiveProfile throws, so check IsProfileSet first.
  /// </summary>
  public IProfile ActiveProfile => _activeProfile ?? throw new InvalidOperationException("Profile is not selected yet.");

  public bool IsProfileSet => _activeProfile != null;

  public void SetActiveProfile(IProfile profile)
  {
    Checker.MustBe(_activeProfile is null);
    _activeProfile = profile;
    NotifyPropertyChanged(nameof(ActiveProfile));
    NotifyPropertyChanged(nameof(IsProfileSet));
  }
}
