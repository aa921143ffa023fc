/*
 * Saves objects as indented JSON files and reads them back, logging failures instead of throwing.
 * Deserialize reads with default options, which accept the whitespace Serialize writes.
 */
using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Utilities
{
    public static class WorkspaceHelperService
    {
        public static void Serialize<T>(string filePath, T instance) where T : class
        {
            try
            {
                // Serializing by the runtime type writes properties of derived types, not only
                // those declared on T.
                string jsonString = JsonSerializer.Serialize(instance, instance.GetType(), new JsonSerializerOptions { WriteIndented = true });
                var folder = new FileInfo(filePath);
                // Creates any missing parent folders before writing; an existing folder is left as
                // is.
                folder.Directory!.Create();
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception ex)
            {
                Context.Logger.LogError(ex, "Cannot save values to {FilePath}", filePath);
            }
        }

        public static bool Deserialize<T>(string filePath, out T? instance) where T : class
        {
            if (File.Exists(filePath))
            {
                try
                {
                    string jsonString = File.ReadAllText(filePath);
                    // A file holding JSON null still returns true, with instance set to null.
                    instance = (T?)JsonSerializer.Deserialize(jsonString, typeof(T), (JsonSerializerOptions?)null);
                    return true;
                }
                catch (Exception ex)
                {
                    Context.Logger.LogError(ex, "Cannot read stored values from {FilePath}", filePath);
                }
            }

            instance = null;
            return false;
        }
    }
}
