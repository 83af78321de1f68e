/*
 * Searches stored content items of the given types for the query text.
 */
namespace ZenriTra.OrchardCore.EditorJs.Services;

public interface IContentSearchResultsProvider
{
    Task<IEnumerable<ContentSearchResult>> SearchAsync(ContentSearchContext searchContext);
}
