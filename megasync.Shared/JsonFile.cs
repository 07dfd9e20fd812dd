using System.IO;
using System.Text.Json;

namespace megasync.Shared;

// The stores' one way to read and write their JSON files in the data folder.
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    // A missing or unreadable file gives null.
    public static T Read<T>(string dataDirectory, string fileName) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dataDirectory, fileName)), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Write<T>(string dataDirectory, string fileName, T value)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(Path.Combine(dataDirectory, fileName), JsonSerializer.Serialize(value, Options));
    }
}
