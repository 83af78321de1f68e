/*
 * Carries the content types to search and the free-text query that a search provider filters
 * content items by.
 */
using System;
using System.Collections.Generic;

namespace ZenriTra.OrchardCore.EditorJs.Services;

public sealed class ContentSearchContext
{
    public IEnumerable<string> ContentTypes { get; set; } = Array.Empty<string>();

    public string Query { get; set; } = string.Empty;
}
