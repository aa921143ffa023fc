/*
 * Lists the four corners, each with a readable label in its Description attribute.
 */
using System.ComponentModel;

namespace LorbeLix.Primitives;

public enum CornerPosition
{
    [Description("Top right")]
    TopRight,
    
    [Description("Top left")]
    TopLeft,
    
    [Description("Bottom left")]
    BottomLeft,
    
    [Description("Bottom right")]
    BottomRight
}
