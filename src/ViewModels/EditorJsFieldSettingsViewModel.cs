/*
 * Form model of the field settings editor: posted strings may be null, and the presets map names
 * to configuration JSON.
 */
namespace ZenriTra.OrchardCore.EditorJs.ViewModels;

public sealed class EditorJsFieldSettingsViewModel
{
    public string? EditorConfiguration { get; set; }

    public Dictionary<string, string> EditorConfigurationPresets { get; } = new(StringComparer.Ordinal);

    public string? LinkableContentTypes { get; set; }

    public string? Placeholder { get; set; }
}
