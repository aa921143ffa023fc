/*
 * Read-write switch for keeping the machine awake.
 */
namespace LorbeLix.Primitives.Interfaces;

public interface IAwakeControl
{
    bool IsAwake { get; set; }
}
