using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.EditorJs.Fields;

/// <summary>
/// The Editor.js rich-text content field.
/// </summary>
public sealed class EditorJsField : ContentField
{
}
