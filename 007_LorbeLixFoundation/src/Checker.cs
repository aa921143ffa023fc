/*
 * Runtime checks that report their call site as a code spot built from caller member, file and
 * line, plus the source text of the checked expression. MustBe throws AssertionFailedException,
 * while the Should variants only log a warning through Context.Logger. A shared counter caps each
 * code spot at four warnings and marks the last one as final.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace LorbeLix.Foundation;

public static class Checker
{
	internal const int _codeSpotMaxCount = 4;

	/// <summary>
	/// Keyed by code spot only, so calls from one spot with different message templates share one
	/// allowance.
	/// </summary>
	private static readonly CodeSpotCounter _codeSpotCounter = new CodeSpotCounter(_codeSpotMaxCount);

	[DebuggerHidden]
	public static void MustBe([DoesNotReturnIf(false)] bool condition, [CallerArgumentExpression("condition")] string? expression = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		if (!condition)
			throw new AssertionFailedException(CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber, expression!));
	}

	public static void ShouldBe(bool condition, [CallerArgumentExpression("condition")] string? expression = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		if (!condition)
			LogUnexpectedState("Assertion failed", CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber, expression!));
	}

	public static WrongPlaceException NewWrongPlaceException([CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		return new WrongPlaceException(CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber));
	}

	public static void ShouldNotBeHere(string? messageTemplate = null, object[]? templateArguments = null, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		LogUnexpectedState("Not supposed to execute", CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber), messageTemplate, templateArguments);
	}

	public static void ShouldNotBeHere(Exception exception, [CallerMemberName] string? callerMemberName = null, [CallerFilePath] string? callerFilePath = null, [CallerLineNumber] int callerLineNumber = -1)
	{
		LogUnexpectedState("Not supposed to execute", CodeSpot.ToString(callerMemberName!, callerFilePath!, callerLineNumber), ex: exception);
		// The exception goes to HomeCaller on every call, even after the warning itself is
		// suppressed.
		Context.HomeCaller.TrySendWarning(exception);
	}

	internal static void LogUnexpectedState(string reason, string codeSpot, string? messageTemplate = null, object[]? templateArguments = null, Exception? ex = null)
	{
		// TryAddSpot returns the allowance left before this call: 4, 3, 2, 1, then 0, so the
		// fourth warning carries the duplicate note and later ones are dropped.
		var currentCount = _codeSpotCounter.TryAddSpot(codeSpot);
		if (currentCount == 0)
			return;
		var suffix = messageTemplate == null ? "" : " " + messageTemplate;
		if (currentCount == 1)
			suffix += ". Ignore duplicates from now on.";
		// Reason and CodeSpot fill the first two placeholders, so the caller's template arguments
		// must follow them in order.
		Context.Logger.LogWarning("{Reason} ({CodeSpot})" + suffix, new[] { reason, codeSpot }.Concat(templateArguments ?? []).ToArray());
		if (ex != null)
			Context.Logger.LogDebug(ex, ex.Message);
	}
}
