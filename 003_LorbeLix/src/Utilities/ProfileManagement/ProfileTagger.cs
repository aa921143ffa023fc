/*
 * Identifies a profile's tagger: either a local unit, shown as "serial (resolution)", or
 * "Virtual".
 */
namespace LorbeLix.Utilities.ProfileManagement;

public abstract record ProfileTagger;

public record LocalProfileTagger(string Serial, string Resolution) : ProfileTagger
{
  public override string ToString()
  {
    return $"{Serial} ({Resolution})";
  }
};

public record VirtualProfileTagger : ProfileTagger
{
  public override string ToString()
  {
    return "Virtual";
  }
};
