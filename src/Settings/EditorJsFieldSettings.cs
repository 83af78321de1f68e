/*
 * Holds the stored settings of an Editor.js field, each initialised to empty rather than null.
 */
namespace ZenriTra.OrchardCore.EditorJs.Settings;

public sealed class EditorJsFieldSettings
{
    public string EditorConfiguration { get; set; } = string.Empty;

    public string[] LinkableContentTypes { get; set; } = [];

    public string Placeholder { get; set; } = string.Empty;
}
