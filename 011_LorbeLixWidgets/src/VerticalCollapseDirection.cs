namespace LorbeLix.Widgets;

/// <summary>Specifies the direction in which content collapses vertically.</summary>
public enum VerticalCollapseDirection
{
    /// <summary>No vertical collapse.</summary>
    None,
    /// <summary>Content collapses upward.</summary>
    Up,
    /// <summary>Content collapses downward.</summary>
    Down,
    /// <summary>Content collapses toward the center.</summary>
    Center,
}
