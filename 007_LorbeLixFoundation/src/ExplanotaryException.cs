/*
 * Wraps an inner exception with a message explaining its context.
 */
namespace LorbeLix.Foundation;

public class ExplanotaryException : Exception
{
	public ExplanotaryException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
