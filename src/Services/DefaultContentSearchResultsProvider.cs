/*
 * Finds content items whose latest version belongs to one of the requested content types, and
 * returns them as search results. The search runs in four steps. First the requested type names
 * are cleaned. Then a query is built against the ContentItemIndex and capped at ten items. Next,
 * each item is enriched with whether a published version exists and with its display URL. Finally
 * the results are sorted by display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Records;
using YesSql;
using YesSql.Services;
using ISession = YesSql.ISession;

namespace ZenriTra.OrchardCore.EditorJs.Services;

public sealed class DefaultContentSearchResultsProvider : IContentSearchResultsProvider
{
    private readonly IContentManager _contentManager;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;
    private readonly ISession _session;

    private const int SearchResultCount = 10;

    public DefaultContentSearchResultsProvider(
        IContentManager contentManager,
        IHttpContextAccessor httpContextAccessor,
        LinkGenerator linkGenerator,
        ISession session)
    {
        _contentManager = contentManager;
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
        _session = session;
    }

    public async Task<IEnumerable<ContentSearchResult>> SearchAsync(ContentSearchContext searchContext)
    {
        // Blank or whitespace type names are dropped, and a null ContentTypes collection becomes
        // an empty array.
        var contentTypes = searchContext.ContentTypes
            ?.Where(type => !string.IsNullOrWhiteSpace(type))
            .ToArray()
            ?? Array.Empty<string>();

        // With no usable type the query is never run, so an empty type list yields no results
        // rather than every content item.
        if (contentTypes.Length == 0)
        {
            return Array.Empty<ContentSearchResult>();
        }

        var query = _session.Query<ContentItem, ContentItemIndex>()
            .With<ContentItemIndex>(index => index.ContentType.IsIn(contentTypes) && index.Latest);

        if (!string.IsNullOrWhiteSpace(searchContext.Query))
        {
            // Matches the text as a substring of either the item's display text or its content
            // type name.
            query.With<ContentItemIndex>(index =>
                index.DisplayText.Contains(searchContext.Query) ||
                index.ContentType.Contains(searchContext.Query));
        }

        // The cap is applied in the database before sorting, so only the first ten rows returned
        // are later ordered alphabetically.
        var contentItems = await query.Take(SearchResultCount).ListAsync();
        var results = new List<ContentSearchResult>();

        foreach (var contentItem in contentItems)
        {
            // Both lookups run one after the other for each item, so this loop does two awaited
            // calls per result.
            var hasPublished = await _contentManager.HasPublishedVersionAsync(contentItem);
            var url = await GetDisplayUrlAsync(contentItem);

            results.Add(new ContentSearchResult
            {
                ContentItemId = contentItem.ContentItemId,
                DisplayText = contentItem.DisplayText,
                HasPublished = hasPublished,
                Url = url,
            });
        }

        return results.OrderBy(result => result.DisplayText);
    }

    /// <summary>
    /// Returns an empty string when the item has no display route values, there is no current HTTP
    /// request, or no path can be generated, so Url is never null.
    /// </summary>
    private async Task<string> GetDisplayUrlAsync(ContentItem contentItem)
    {
        var aspect = await _contentManager.PopulateAspectAsync<ContentItemMetadata>(contentItem);
        if (aspect.DisplayRouteValues == null)
        {
            return string.Empty;
        }

        var httpContext = _httpContextAccessor.HttpContext;
        return httpContext == null
            ? string.Empty
            : _linkGenerator.GetPathByRouteValues(httpContext, string.Empty, aspect.DisplayRouteValues) ?? string.Empty;
    }
}

public sealed class ContentSearchResult
{
    public string ContentItemId { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public bool HasPublished { get; set; }

    public string Url { get; set; } = string.Empty;
}
