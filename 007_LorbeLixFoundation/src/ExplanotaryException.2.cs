/*
 * Exception type that carries a message and a required inner exception and adds nothing beyond the
 * base constructor.
 */
using System;

namespace LorbeLix.Foundation
{
    public class ExplanotaryException : Exception
    {
        public ExplanotaryException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
