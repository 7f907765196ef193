/*
 * Keeps settings as one JSON object of named values in a file beside the program. Each read
 * reloads the whole file, and each update reloads it, sets one key and writes the whole object
 * back. A single static lock serializes these calls within the process.
 */
using System.Text.Json;

namespace QXLib;

/// <summary>
/// Settings kept in QXConfig.json beside the program; every QXConfigFile reads and writes the same file.
/// </summary>
public class QXConfigFile
{
    private static readonly object _lockObject = new();
    private static readonly string _path = Path.Combine(AppContext.BaseDirectory, "QXConfig.json");

    public T? GetConfigValue<T>(string key)
    {
        lock (_lockObject)
        {
            // A missing key gives default(T), e.g. null or 0.
            return Read().TryGetValue(key, out var value) ? value.Deserialize<T>() : default;
        }
    }

    public void UpdateConfigValue<T>(string key, T value)
    {
        lock (_lockObject)
        {
            var values = Read();
            values[key] = JsonSerializer.SerializeToElement(value);
            File.WriteAllText(_path, JsonSerializer.Serialize(values));
        }
    }

    private static Dictionary<string, JsonElement> Read()
    {
        // A missing file, or one holding JSON null, gives an empty dictionary, so the first update
        // creates the file.
        return File.Exists(_path)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_path)) ?? []
            : [];
    }
}
