using System.Collections.Generic;

namespace LorbeLix.Main.LandingPage;

public abstract record TimeTaggerImageInformation
{
    // Only required to ensure that the record is as inheritable as it was without the following record 'Synchronized'
    protected TimeTaggerImageInformation(TimeTaggerImageInformation original) { }

    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless one, and the nested
    /// records call base(), so this must stay.
    /// </summary>
    protected TimeTaggerImageInformation() { }

    public record Synchronized(int Count, TimeTaggerImageInformation BaseImage) : TimeTaggerImageInformation;
    /// <summary>
    /// Record equality compares these collections by reference, so equal channel lists held in
    /// separate instances make the records unequal.
    /// </summary>
    public record TT20(ICollection<int> LicensedChannels) : TimeTaggerImageInformation;
    public record TTX(ICollection<int> LicensedStandardChannels, ICollection<int> LicensedHighResChannels) : TimeTaggerImageInformation;
    public record TTUltra(ICollection<int> LicensedStandardChannels, ICollection<int> LicensedHighResChannels) : TimeTaggerImageInformation;
}
