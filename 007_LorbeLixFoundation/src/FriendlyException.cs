/*
 * Exception whose single-argument constructor passes a null inner exception to the primary one.
 */
using System;

namespace LorbeLix.Foundation;

public class FriendlyException(string message, Exception innerException)
    : Exception(message, innerException)
{
    public FriendlyException(string message)
        : this(message, null!)
    {
    }
}
