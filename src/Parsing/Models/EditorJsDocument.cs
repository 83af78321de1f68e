/*
 * Holds the top-level Editor.js document as its list of blocks, which may be null.
 */
namespace ZenriTra.OrchardCore.EditorJs.Parsing.Models;

public sealed class EditorJsDocument
{
    public List<EditorJsBlock>? Blocks { get; set; }
}
