/*
 * Writes objects as indented JSON files and reads them back, either on the real disk or through an
 * IFileSystem abstraction. Deserialize builds on TryDeserialize and returns a new default instance
 * when the file is absent or yields nothing.
 */
namespace LorbeLix.Foundation;

using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

public static class Serializer
{
    public static void Serialize<T>(string filePath, T instance) where T : class
    {
        // Serializing by the runtime type rather than T also writes the properties of derived
        // classes.
        string json = JsonSerializer.Serialize(instance, instance.GetType(), new JsonSerializerOptions { WriteIndented = true });

        var fileInfo = new FileInfo(filePath);
        var directory = fileInfo.Directory;
        // The parent directory is created first so that WriteAllText does not fail for a new
        // folder; Create does nothing when the folder already exists.
        if (directory == null) { Checker.ShouldNotBeHere(); }
        else { directory.Create(); }
        System.IO.File.WriteAllText(filePath, json);
    }

    public static bool TryDeserialize<T>(string filePath, [NotNullWhen(true)] out T? result)
        where T : class
    {
        result = null;
        if (!System.IO.File.Exists(filePath))
            return false;
        string json = System.IO.File.ReadAllText(filePath);
        result = JsonSerializer.Deserialize(json, typeof(T)) as T;
        if (result != null)
            return true;
        Checker.ShouldNotBeHere();
        return false;
    }

    public static T Deserialize<T>(string filePath)
        where T : class, new()
    {
        if (!TryDeserialize(filePath, out T? result))
        {
            return new T();
        }
        return result;
    }

    // Gap filled: the same two calls through an IFileSystem (the program's profiles call them so).
    public static void Serialize<T>(System.IO.Abstractions.IFileSystem fileSystem, string filePath, T instance) where T : class
    {
        // The path is made absolute first, so a bare file name still yields a directory to create.
        fileSystem.Directory.CreateDirectory(fileSystem.Path.GetDirectoryName(fileSystem.Path.GetFullPath(filePath))!);
        fileSystem.File.WriteAllText(filePath, JsonSerializer.Serialize(instance, instance.GetType(), new JsonSerializerOptions { WriteIndented = true }));
    }

    public static bool TryDeserialize<T>(System.IO.Abstractions.IFileSystem fileSystem, string filePath, [NotNullWhen(true)] out T? result)
        where T : class
    {
        // A missing file and JSON content of null both give false here.
        result = fileSystem.File.Exists(filePath) ? JsonSerializer.Deserialize<T>(fileSystem.File.ReadAllText(filePath)) : null;
        return result != null;
    }
}
