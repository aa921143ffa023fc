namespace LorbeLix.Measurements;

/// <summary>
/// How the search windows of a weighted average's outputs are tied together: each window starts
/// where the previous one ends, or ends where the next one starts.
/// </summary>
public enum SearchWindowLinking
{
    EndToStart,
    StartToEnd,
}
