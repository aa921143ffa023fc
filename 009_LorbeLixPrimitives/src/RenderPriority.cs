/*
 * Ranks render priority; declaration order gives Low 0, Normal 1, High 2.
 */
namespace LorbeLix.Primitives;

public enum RenderPriority
{
    Low,
    Normal,
    High
}
