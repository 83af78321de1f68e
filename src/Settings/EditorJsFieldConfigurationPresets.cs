/*
 * Keeps the settings editor's ready-made Editor.js configurations as raw JSON strings keyed by
 * name, with ordinal, case-sensitive lookup, so "basic" does not find Basic. Each value is a JSON
 * object with blockTools and inlineTools arrays, and optionally tunes and per-tool toolSettings.
 * Article enables the full tool set, limits headers to levels 2 and 3 with 2 as the default, and
 * allows three list styles.
 */
namespace ZenriTra.OrchardCore.EditorJs.Settings;

/// <summary>
/// Named Editor.js configurations that the settings editor offers. Each must pass the settings
/// driver's validation.
/// </summary>
public static class EditorJsFieldConfigurationPresets
{
    public static IReadOnlyDictionary<string, string> All { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Basic"] = """
            {
              "blockTools": ["paragraph", "header", "list"],
              "inlineTools": ["bold", "italic", "link"]
            }
            """,
        ["Article"] = """
            {
              "blockTools": ["attaches", "code", "delimiter", "embed", "header", "image", "linkTool", "list", "nestedList",
                "paragraph", "personality", "quote", "raw", "serviceCta", "table", "takeaway", "warning"],
              "inlineTools": ["bold", "inlineCode", "italic", "link", "marker", "underline"],
              "tunes": ["footnotes", "textVariant"],
              "toolSettings": {
                "header": { "defaultLevel": 2, "levels": [2, 3] },
                "list": { "defaultStyle": "unordered", "allowedStyles": ["unordered", "ordered", "checklist"] }
              }
            }
            """
    };
}
