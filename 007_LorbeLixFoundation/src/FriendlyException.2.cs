/*
 * Exception type with a message and an optional inner exception, adding nothing beyond the two
 * base constructors.
 */
using System;

namespace LorbeLix.Foundation
{
    public class FriendlyException : Exception
    {
        public FriendlyException(string message, Exception innerException) : base(message, innerException)
        {
        }
        
        public FriendlyException(string message) : base(message)
        {
        }
    }
}
