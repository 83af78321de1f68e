/*
 * Wraps one Editor.js block's type and raw JSON data, and reads typed values out of the data
 * without throwing when the JSON has the wrong shape. Every reader goes through TryGetProperty,
 * which first checks that the data is an object. Each reader then checks the JSON kind of the
 * value before converting it.
 */
using System.Text.Json;

namespace ZenriTra.OrchardCore.EditorJs.Parsing.Models;

/// <summary>
/// One Editor.js block. The readers look into the block's data object; a missing property, or one
/// of another JSON kind, gives an empty string, 0 (or the given default), false, or no items.
/// </summary>
public sealed class EditorJsBlock
{
    public string? Type { get; set; }

    public JsonElement Data { get; set; }

    public bool TryGetProperty(string name, out JsonElement value)
    {
        value = default;
        // A block without data leaves Data as an undefined JsonElement, and
        // JsonElement.TryGetProperty throws on anything but an object, so the kind check must come
        // first.
        return Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out value);
    }

    public string GetString(string name)
    {
        return TryGetProperty(name, out var value) ? GetString(value) : string.Empty;
    }

    public string GetObjectString(string objectName, string name)
    {
        return TryGetProperty(objectName, out var value) && value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty(name, out var nested)
            ? GetString(nested)
            : string.Empty;
    }

    public int GetInt32(string name) => GetInt32(name, 0);

    public int GetInt32(string name, int defaultValue)
    {
        // A number with a fraction, such as 2.5, or one outside the Int32 range also fails
        // TryGetInt32 and gives the default.
        return TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var number)
            ? number
            : defaultValue;
    }

    public bool GetBoolean(string name)
    {
        // Only a JSON true counts, so the string "true" or the number 1 gives false.
        return TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }

    public string[] GetStringArray(string name)
    {
        // Items that are not strings are skipped rather than turned into empty strings, so
        // ["a",1,"b"] gives a and b.
        return TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(GetString).ToArray()
            : [];
    }

    public static string GetString(JsonElement element)
    {
        return element.ValueKind == JsonValueKind.String ? element.GetString() ?? string.Empty : string.Empty;
    }
}
