// Stand-in for Orchard Core's content item index (OrchardCore.ContentManagement.Records): one row a
// stored content item version, which the YesSql stand-in queries.
namespace OrchardCore.ContentManagement.Records;

public sealed class ContentItemIndex
{
    public string ContentItemId { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public string DisplayText { get; set; } = string.Empty;

    public bool Latest { get; set; }

    public bool Published { get; set; }
}
