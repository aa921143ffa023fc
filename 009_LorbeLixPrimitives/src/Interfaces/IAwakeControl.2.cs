/*
 * Contract exposing a single readable and writable IsAwake flag.
 */
namespace LorbeLix.Primitives.Interfaces;

public interface IAwakeControl
{
   bool IsAwake { get; set; }
}
