using System.Text.Encodings.Web;
using System.Text.Json;

namespace Crm.RemoteControl.Assistant;

/// <summary>Results and arguments of the assistant's tool calls.</summary>
public static class AssistantTools
{
    /// <summary>Leaves quotes and accents readable: the JSON goes to a model, never into a page.</summary>
    internal static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>An MCP tool result whose one text content is the value's JSON.</summary>
    public static object Text(object value)
        => new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(value, Json) } } };

    /// <summary>A non-empty string argument of at most maxLength characters.</summary>
    public static string Required(JsonElement args, string name, int maxLength)
    {
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty(name, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } text && text.Length <= maxLength)
            return text;
        throw new ArgumentException($"{name} must be a non-empty string of at most {maxLength} characters.");
    }
}
