/*
 * Exception carrying a shutdown reason and an optional wrapped cause.
 */
namespace LorbeLix.Foundation;

public class ShuttingDownException : Exception
{
    public ShuttingDownException(string reason, Exception? innerException = null)
        : base(reason, innerException)
    {
    }
}
