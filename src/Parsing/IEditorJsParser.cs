/*
 * Defines the contract that turns Editor.js JSON into HTML for a given content item.
 */
using OrchardCore.ContentManagement;

namespace ZenriTra.OrchardCore.EditorJs.Parsing;

public interface IEditorJsParser
{
    Task<string> RenderHtmlAsync(string data, ContentItem contentItem);
}
