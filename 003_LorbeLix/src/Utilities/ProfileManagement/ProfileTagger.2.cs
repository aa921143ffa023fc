/*
 * Declares small records that label a profile by source: local ones show serial and resolution,
 * virtual ones a fixed label, and network ones keep serial, optional nickname and model.
 */
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Utilities.ProfileManagement;

public abstract record ProfileTagger();

public record LocalProfileTagger(
    string Serial,
    string Resolution) : ProfileTagger
{
    public override string ToString()
    {
        return Serial + " (" + Resolution + ")";
    }
}

public record VirtualProfileTagger : ProfileTagger
{
    public override string ToString()
    {
        return "Virtual";
    }
}

public record NetworkProfileTagger(
    string Serial,
    string? Nickname,
    string Model
)
{
    /// <summary>
    /// The two-argument form leaves Nickname null.
    /// </summary>
    public NetworkProfileTagger(string serial, string model) : this(serial, null, model)
    {
    }
}
