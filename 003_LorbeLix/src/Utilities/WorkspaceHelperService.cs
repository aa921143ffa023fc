/*
 * Saves objects as indented JSON files and loads them back. Any I/O or JSON failure is logged and
 * swallowed instead of thrown.
 */
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;
using System.IO;
using System.Text.Json;

namespace LorbeLix.Utilities;

public static class WorkspaceHelperService
{
  public static void Serialize<T>(string filePath, T instance) where T : class
  {
    try
    {
      // Serializes with the runtime type, so members of a derived class are written even when T is
      // a base type.
      var storeValues = JsonSerializer.Serialize(instance, instance.GetType(),
        new JsonSerializerOptions
        {
          WriteIndented = true
        });
      // Creates any missing parent folders before writing.
      new FileInfo(filePath).Directory!.Create();
      File.WriteAllText(filePath, storeValues);
    }
    catch (Exception ex)
    {
      Context.Logger.LogError(ex, "Cannot save values to {UserFilePath}", filePath);
    }
  }

  /// <summary>
  /// Returns false with a null instance when the file is missing or cannot be read or parsed.
  /// </summary>
  public static bool Deserialize<T>(string filePath, out T instance) where T : class
  {
    if (File.Exists(filePath))
    {
      try
      {
        var storeValues = File.ReadAllText(filePath);
        instance = (T)JsonSerializer.Deserialize(storeValues, typeof(T))!;
        return true;
      }
      catch (Exception ex)
      {
        Context.Logger.LogError(ex, "Cannot read stored values from {UserFilePath}", filePath);
      }
    }

    instance = null!;
    return false;
  }
}
