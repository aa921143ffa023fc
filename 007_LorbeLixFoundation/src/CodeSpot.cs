/*
 * Formats a call site as "Save Form.cs:42", with the expression appended in quotes when given; the
 * directory part of the path is dropped.
 */
using System.IO;

namespace LorbeLix.Foundation;

internal static class CodeSpot
{
	public static string ToString(string callerMemberName, string callerFilePath, int callerLineNumber, string? tag = null)
	{
		return tag == null ? $"{callerMemberName} {Path.GetFileName(callerFilePath)}:{callerLineNumber}" : $"{callerMemberName} {Path.GetFileName(callerFilePath)}:{callerLineNumber} '{tag}'";
	}
}
