/*
 * Provides runtime self-checks that either throw or log. MustBe and NewWrongPlaceException build
 * exceptions tagged with a code spot, while ShouldBe and ShouldNotBeHere only log through
 * LogUnexpectedState. CodeSpot formats the caller member, file name, line and optional tag into
 * one key, and CodeSpotCounter limits how many warnings each distinct key may produce.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;

namespace LorbeLix.Foundation;

public static class Checker
{
    internal const int _codeSpotMaxCount = 4;

    /// <summary>
    /// Shared by every logging check, so the per-spot limit applies across all threads and callers
    /// for the life of the process.
    /// </summary>
    private static readonly CodeSpotCounter _codeSpotCounter = new CodeSpotCounter(_codeSpotMaxCount);

    /// <summary>
    /// Asserts that specified <paramref name="condition"/> met.
    /// For example, it could be used to check post condition after calling particular method.
    /// Throws AssertionFailedException when fails.
    /// </summary>
    [DebuggerHidden]
    public static void MustBe(
        [DoesNotReturnIf(false)] bool condition,
        [CallerArgumentExpression("condition")] string? expression = default,
        [CallerMemberName] string? callerMemberName = default,
        [CallerFilePath] string? callerFilePath = default,
        [CallerLineNumber] int callerLineNumber = -1)
    {
        if (condition == false)
        {
            // The caller attributes are filled in by the compiler at the call site, so the message
            // names the caller and the failed expression text.
            var codeSpot = CodeSpot.ToString(callerMemberName, callerFilePath, callerLineNumber, expression);
            throw new AssertionFailedException(codeSpot);
        }
    }

    /// <summary>
    /// Here expression is the condition supposed to be met.
    /// </summary>
    public static void ShouldBe(
        bool condition,
        [CallerArgumentExpression("condition")] string? expression = null,
        [CallerMemberName] string? callerMemberName = null,
        [CallerFilePath] string? callerFilePath = null,
        [CallerLineNumber] int callerLineNumber = -1)
    {
        if (condition == false)
        {
            var codeSpot = CodeSpot.ToString(callerMemberName, callerFilePath, callerLineNumber, expression);
            LogUnexpectedState("Assertion failed", codeSpot);
        }
    }

    public static WrongPlaceException NewWrongPlaceException(
        [CallerMemberName] string? callerMemberName = default,
        [CallerFilePath] string? callerFilePath = default,
        [CallerLineNumber] int callerLineNumber = -1)
    {
        var codeSpot = CodeSpot.ToString(callerMemberName, callerFilePath, callerLineNumber);
        return new WrongPlaceException(codeSpot);
    }

    public static void ShouldNotBeHere(
        string? extraInfo = null,
        [CallerMemberName] string? callerMemberName = null,
        [CallerFilePath] string? callerFilePath = null,
        [CallerLineNumber] int callerLineNumber = -1)
    {
        var codeSpot = CodeSpot.ToString(callerMemberName, callerFilePath, callerLineNumber, extraInfo);
        LogUnexpectedState("Not supposed to execute", codeSpot);
    }

    public static void ShouldNotBeHere(
        Exception exception,
        [CallerMemberName] string? callerMemberName = null,
        [CallerFilePath] string? callerFilePath = null,
        [CallerLineNumber] int callerLineNumber = -1)
    {
        var codeSpot = CodeSpot.ToString(callerMemberName, callerFilePath, callerLineNumber);
        LogUnexpectedState("Not supposed to execute", codeSpot);
        // The warning is sent on every call, even once the log line for this spot is being
        // suppressed.
        Context.HomeCaller.TrySendWarning(exception);
    }

    internal static void LogUnexpectedState(string reason, string codeSpot)
    {
        // TryAddSpot returns the allowance left before counting this call: with a maximum of 4 a
        // spot yields 4, 3, 2, 1 and then 0, so it is logged four times, the fourth with the
        // duplicates notice, and dropped afterwards.
        switch (_codeSpotCounter.TryAddSpot(codeSpot))
        {
            case 0:
                break;
            case 1:
                Context.Logger.LogWarning("{reason} ({codeSpot}). Ignore duplicates from now on.", reason, codeSpot);
                break;
            default:
                Context.Logger.LogWarning("{reason} ({codeSpot}).", reason, codeSpot);
                break;
        }
    }
}

/// <summary>
/// Common base so callers can catch both kinds of self-check failure in one clause.
/// </summary>
public abstract class SelfCheckFailedException : Exception
{
    protected SelfCheckFailedException(string message) : base(message)
    {
    }
}

public sealed class AssertionFailedException : SelfCheckFailedException
{
    internal AssertionFailedException(string codeSpot)
        : base($"Assertion failed ({codeSpot}).")
    {
    }
}

public sealed class WrongPlaceException : SelfCheckFailedException
{
    internal WrongPlaceException(string codeSpot)
        : base($"Not supposed to execute ({codeSpot}).")
    {
    }
}

internal static class CodeSpot
{
    public static string ToString(string? callerMemberName, string? callerFilePath, int callerLineNumber, string? tag = null) =>
        tag == null
            ? $"{callerMemberName} {Path.GetFileName(callerFilePath)}:{callerLineNumber}"
            : $"{callerMemberName} {Path.GetFileName(callerFilePath)}:{callerLineNumber} '{tag}'";
}

/// <summary>
/// Entries are never removed, so each distinct spot stays for the process lifetime; the dictionary
/// itself serves as the lock.
/// </summary>
internal class CodeSpotCounter
{
    private readonly Dictionary<string, int> _counter;

    private int _maxCount;

    public CodeSpotCounter(int maxCount)
    {
        _maxCount = maxCount;
        _counter = new Dictionary<string, int>();
    }

    public int TryAddSpot(string spot)
    {
        lock (_counter)
        {
            // A missing key leaves currentCount at 0, so a new spot starts with the full
            // allowance.
            _counter.TryGetValue(spot, out var currentCount);
            var remained = _maxCount - currentCount;
            if (remained <= 0)
            {
                return 0;
            }

            _counter[spot] = currentCount + 1;
            return remained;
        }
    }
}
