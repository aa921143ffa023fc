/*
 * Extension-method forms of the Checker asserts, usable inline on a value; they build the same
 * code spot and share Checker's duplicate-suppression counter.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LorbeLix.Foundation;

public static class CheckerExtensions
{
	/// <summary>
	/// DebuggerHidden makes a failure break at the caller, not inside the helper.
	/// </summary>
	[DebuggerHidden]
	public static T NotNull<T>(this T? @object, [CallerArgumentExpression("object")] string? expression = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		// Returns the value unchanged when it is not null, so a call can wrap an expression.
		return @object ?? throw new AssertionFailedException(CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber, expression!));
	}

	[DebuggerHidden]
	public static void MustBeTrue(this bool @bool, [CallerArgumentExpression("bool")] string? expression = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		if (!@bool)
			throw new AssertionFailedException(CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber, expression!));
	}

	/// <summary>
	/// Logs instead of throwing, so execution continues past a false condition.
	/// </summary>
	public static void ShouldBeTrue(this bool @bool, [CallerArgumentExpression("bool")] string? expression = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		if (!@bool)
			Checker.LogUnexpectedState("Assertion failed", CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber, expression!));
	}

	/// <summary>
	/// Asserts that each call receives a different instance from the previous one: oldValue is
	/// compared by reference, then replaced by newValue, which is returned.
	/// </summary>
	[DebuggerHidden]
	public static T ValueChanged<T>(this T newValue, ref object oldValue, [CallerArgumentExpression("newValue")] string? expression = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1) where T : class
	{
		if (oldValue == newValue)
			throw new AssertionFailedException(CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber, expression!));
		oldValue = newValue;
		return newValue;
	}
}
