/*
 * Holds the application's active profile, which can be set only once and then raises change
 * notifications for both the profile and its set flag.
 */
using System;
using LorbeLix.Foundation;

namespace LorbeLix.Utilities.ProfileManagement;

public class ProfileHolder : NotifierPropertyChanged
{
    private IProfile? _activeProfile;

    public IProfile ActiveProfile
        => _activeProfile ?? throw new InvalidOperationException("Profile is not selected yet.");

    public bool IsProfileSet
        => _activeProfile != null;

    public void SetActiveProfile(IProfile profile)
    {
        // A second call fails this check, so an active profile is never replaced.
        Checker.MustBe(_activeProfile is null);
        _activeProfile = profile;

        NotifyPropertyChanged(nameof(ActiveProfile));
        NotifyPropertyChanged(nameof(IsProfileSet));
    }
}
