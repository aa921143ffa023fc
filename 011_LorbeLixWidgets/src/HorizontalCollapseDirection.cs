namespace LorbeLix.Widgets;

/// <summary>Specifies the direction in which content collapses horizontally.</summary>
public enum HorizontalCollapseDirection
{
    /// <summary>No horizontal collapse.</summary>
    None,
    /// <summary>Content collapses toward the left.</summary>
    Left,
    /// <summary>Content collapses toward the right.</summary>
    Right,
    /// <summary>Content collapses toward the center.</summary>
    Center,
}
