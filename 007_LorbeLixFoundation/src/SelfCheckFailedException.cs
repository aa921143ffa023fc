/*
 * Exception types thrown by the Checker helpers when a check fails; their constructors are
 * internal, so only this assembly raises them.
 */
namespace LorbeLix.Foundation;

public abstract class SelfCheckFailedException : Exception
{
	protected SelfCheckFailedException(string message) : base(message)
	{
	}
}

public sealed class AssertionFailedException : SelfCheckFailedException
{
	internal AssertionFailedException(string codeSpot) : base($"Assertion failed ({codeSpot}).")
	{
	}
}

public sealed class WrongPlaceException : SelfCheckFailedException
{
	internal WrongPlaceException(string codeSpot) : base($"Not supposed to execute ({codeSpot}).")
	{
	}
}
