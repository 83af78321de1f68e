// Stand-in for Orchard Core's content management (OrchardCore.ContentManagement): content items, the
// content manager over the in-memory content store, and content field registration.
using System.Text.Json;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace OrchardCore.ContentManagement;

public class ContentItem
{
    public string ContentItemId { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public bool Latest { get; set; }

    public bool Published { get; set; }
}

public abstract class ContentField
{
}

public class ContentItemMetadata
{
    public RouteValueDictionary? DisplayRouteValues { get; set; }
}

public sealed class VersionOptions
{
    private VersionOptions(bool published) => IsPublished = published;

    public static VersionOptions Published { get; } = new(true);

    public bool IsPublished { get; }
}

public interface IContentManager
{
    Task<ContentItem?> GetAsync(string contentItemId, VersionOptions options);

    Task<bool> HasPublishedVersionAsync(ContentItem contentItem);

    Task<TAspect> PopulateAspectAsync<TAspect>(ContentItem contentItem) where TAspect : new();
}

/// <summary>
/// The stored content item versions, in the order they were loaded. One id may have several
/// versions, such as a published one and a newer draft.
/// </summary>
public sealed class InMemoryContentStore
{
    public InMemoryContentStore(IEnumerable<ContentItem> items) => Items = items.ToList();

    public IReadOnlyList<ContentItem> Items { get; }

    public static InMemoryContentStore Load(string json) =>
        new(JsonSerializer.Deserialize<List<ContentItem>>(json) ?? []);
}

public sealed class ContentManager : IContentManager
{
    private readonly InMemoryContentStore _store;

    public ContentManager(InMemoryContentStore store) => _store = store;

    public Task<ContentItem?> GetAsync(string contentItemId, VersionOptions options) =>
        Task.FromResult(_store.Items.FirstOrDefault(item => item.ContentItemId == contentItemId &&
            (options.IsPublished ? item.Published : item.Latest)));

    public Task<bool> HasPublishedVersionAsync(ContentItem contentItem) =>
        Task.FromResult(_store.Items.Any(item => item.ContentItemId == contentItem.ContentItemId && item.Published));

    public Task<TAspect> PopulateAspectAsync<TAspect>(ContentItem contentItem) where TAspect : new()
    {
        var aspect = new TAspect();
        if (aspect is ContentItemMetadata metadata)
        {
            metadata.DisplayRouteValues = new RouteValueDictionary
            {
                ["area"] = "OrchardCore.Contents",
                ["controller"] = "Item",
                ["action"] = "Display",
                ["contentItemId"] = contentItem.ContentItemId,
            };
        }

        return Task.FromResult(aspect);
    }
}

/// <summary>
/// The content field types that modules registered, for the host to read.
/// </summary>
public sealed class ContentOptions
{
    public List<Type> ContentFieldTypes { get; } = [];
}

public static class ContentFieldServiceCollectionExtensions
{
    public static IServiceCollection AddContentField<TField>(this IServiceCollection services) where TField : ContentField =>
        services.Configure<ContentOptions>(options => options.ContentFieldTypes.Add(typeof(TField)));
}
