/*
 * Makes a text usable as a file or folder name: every character that the file system forbids in a
 * name becomes an underscore.
 */
namespace LorbeLix.Foundation;

public static class PathEx
{
    public static string Sanitize(string name)
        => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    public static bool NeedsSanitization(string name) => Sanitize(name) != name;
}
