using System.Text.Json;

namespace Crm.RemoteControl.Client;

/// <summary>Small files of this program under LocalApplicationData/VELRILOR/RemoteControl.</summary>
internal static class LocalStore
{
    public static string PathOf(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELRILOR", "RemoteControl", name);

    /// <summary>Null when the file is missing or no longer holds valid JSON.</summary>
    public static T? Read<T>(string name) where T : class
    {
        var path = PathOf(name);
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The file's text, trimmed; null when the file is missing or blank.</summary>
    public static string? ReadText(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } text ? text : null;
    }

    public static void Write<T>(string name, T value) => WriteText(name, JsonSerializer.Serialize(value, JsonSerializerOptions.Web));

    public static void WriteText(string name, string text)
    {
        var path = PathOf(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Deleting a file that is not there, or whose folder was never made, does nothing.</summary>
    public static void Delete(string name)
    {
        var path = PathOf(name);
        if (File.Exists(path)) File.Delete(path);
    }
}
