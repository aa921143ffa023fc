/*
 * The two levels the memory monitor publishes.
 */
namespace LorbeLix.Foundation.MemoryMonitoring;

public enum SystemMemoryStatus
{
    Normal = 0,
    Critical = 1,
}
