/*
 * Turns an Editor.js JSON document into one HTML string. RenderHtmlAsync deserializes the JSON,
 * walks the blocks in order and passes each one to RenderBlockAsync, which picks a renderer by
 * block type; every renderer appends to the same shared StringBuilder. Text that may carry markup
 * goes through the injected HTML sanitizer, while attribute values and plain text are
 * HTML-encoded. Link and image URLs must pass IsSafeUrl, or the host allow-list for embeds, and
 * then get the request path base added. A heading-slug dictionary is created per call and passed
 * through so that repeated headings get distinct anchors.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriTra.OrchardCore.EditorJs.Parsing.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using OrchardCore.Infrastructure.Html;
using OrchardCore.ContentManagement;
using OrchardCore.Media;

namespace ZenriTra.OrchardCore.EditorJs.Parsing;

public sealed partial class DefaultEditorJsParser : IEditorJsParser
{
    /// <summary>
    /// Web defaults make property-name matching case-insensitive, so "Blocks" and "blocks" both
    /// bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Widths in pixels for srcset candidates. They are used only for images taken from the media
    /// store, and each width becomes one "url?width=…&amp;format=webp&amp;quality=82 {w}w" entry.
    /// </summary>
    private static readonly int[] ResponsiveImageWidths = [640, 960, 1280, 1600];
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly HtmlEncoder _htmlEncoder;
    private readonly IHtmlSanitizerService _htmlSanitizer;
    private readonly IMediaFileStore _mediaFileStore;
    private readonly IContentManager _contentManager;
    private readonly LinkGenerator _linkGenerator;
    private readonly ILogger<DefaultEditorJsParser> _logger;

    public DefaultEditorJsParser(
        IHttpContextAccessor httpContextAccessor,
        HtmlEncoder htmlEncoder,
        IHtmlSanitizerService htmlSanitizer,
        IMediaFileStore mediaFileStore,
        IContentManager contentManager,
        LinkGenerator linkGenerator,
        ILogger<DefaultEditorJsParser> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _htmlEncoder = htmlEncoder;
        _htmlSanitizer = htmlSanitizer;
        _mediaFileStore = mediaFileStore;
        _contentManager = contentManager;
        _linkGenerator = linkGenerator;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty string for blank input, for a document with no blocks and for JSON that
    /// fails to deserialize. contentItem is used only to log the failing item's id. Exceptions
    /// other than JsonException, such as those from the sanitizer or the content manager, propagate
    /// to the caller.
    /// </summary>
    public async Task<string> RenderHtmlAsync(string data, ContentItem contentItem)
    {
        if (string.IsNullOrWhiteSpace(data))
        {
            return string.Empty;
        }

        try
        {
            var document = JsonSerializer.Deserialize<EditorJsDocument>(data, JsonOptions);
            if (document?.Blocks is not { Count: > 0 })
            {
                return string.Empty;
            }

            var html = new StringBuilder();
            // Counts how often each heading slug has been seen. It lives only for this call, so
            // anchor numbering starts fresh for every document.
            var headingIds = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var block in document.Blocks)
            {
                // Blocks are awaited one after another, so the output order matches the block
                // order even though they share one builder.
                await RenderBlockAsync(html, block, headingIds);
            }

            return html.ToString();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Unable to parse Editor.js content for {ContentItemId}.", contentItem.ContentItemId);
            return string.Empty;
        }
    }

    private async Task RenderBlockAsync(StringBuilder html, EditorJsBlock block, IDictionary<string, int> headingIds)
    {
        // Type names match exactly and case-sensitively, and a type with no case here adds nothing
        // to the output.
        switch (block.Type)
        {
            case "attaches":
                RenderAttachment(html, block);
                break;
            case "code":
                RenderCode(html, block);
                break;
            case "delimiter":
                html.AppendLine("<hr>");
                break;
            case "embed":
                RenderEmbed(html, block);
                break;
            case "header":
                RenderHeading(html, block, headingIds);
                break;
            case "image":
                RenderImage(html, block);
                break;
            case "linkTool":
                RenderLinkTool(html, block);
                break;
            case "list":
                RenderList(html, block);
                break;
            case "nestedList":
                RenderNestedList(html, block);
                break;
            case "paragraph":
                RenderParagraph(html, block);
                break;
            case "personality":
                RenderPersonality(html, block);
                break;
            case "quote":
                RenderQuote(html, block);
                break;
            case "raw":
                // Raw blocks are written only after the sanitizer has processed them, so whatever
                // it removes does not reach the page.
                html.AppendLine(SafeHtml(block.GetString("html")));
                break;
            case "serviceCta":
                await RenderServiceCtaAsync(html, block);
                break;
            case "table":
                RenderTable(html, block);
                break;
            case "takeaway":
                RenderTakeaway(html, block);
                break;
            case "warning":
                RenderWarning(html, block);
                break;
        }
    }

    /// <summary>
    /// Skips the block when the file URL is missing or fails IsSafeUrl. The link text falls back
    /// from the title to the file name and then to the URL itself.
    /// </summary>
    private void RenderAttachment(StringBuilder html, EditorJsBlock block)
    {
        var url = block.GetObjectString("file", "url");
        if (string.IsNullOrWhiteSpace(url) || !IsSafeUrl(url))
        {
            return;
        }

        var title = block.GetString("title");
        if (string.IsNullOrWhiteSpace(title))
        {
            title = block.GetObjectString("file", "name");
        }

        // The path base is added only to root-relative URLs; see AddPathBase. Both the href and
        // the text are encoded.
        html.Append("<p class=\"editorjs-attachment\"><a href=\"")
            .Append(_htmlEncoder.Encode(AddPathBase(_httpContextAccessor.HttpContext?.Request.PathBase.Value, url)))
            .Append("\">")
            .Append(_htmlEncoder.Encode(string.IsNullOrWhiteSpace(title) ? url : title))
            .Append("</a></p>")
            .AppendLine();
    }

    private void RenderCode(StringBuilder html, EditorJsBlock block)
    {
        // The code is encoded rather than sanitized, so any markup in the source shows literally
        // inside the pre block.
        html.Append("<pre><code>")
            .Append(_htmlEncoder.Encode(block.GetString("code")))
            .AppendLine("</code></pre>");
    }

    /// <summary>
    /// Writes an iframe only for https URLs on the YouTube or Vimeo hosts that IsAllowedEmbedUrl
    /// accepts. Any other embed URL produces nothing.
    /// </summary>
    private void RenderEmbed(StringBuilder html, EditorJsBlock block)
    {
        var embedUrl = block.GetString("embed");
        if (string.IsNullOrWhiteSpace(embedUrl))
        {
            return;
        }

        if (!IsAllowedEmbedUrl(embedUrl))
        {
            return;
        }

        // The caption stays sanitized markup inside the figcaption. Its tag-stripped text becomes
        // the iframe title, which is encoded again, with fixed fallback text when it is blank.
        var caption = SafeHtml(block.GetString("caption"));
        var title = StripTags(caption);
        html.Append("<figure class=\"editorjs-embed\">")
            .Append("<iframe src=\"")
            .Append(_htmlEncoder.Encode(embedUrl))
            .Append("\" title=\"")
            .Append(_htmlEncoder.Encode(string.IsNullOrWhiteSpace(title) ? "Beágyazott videó" : title))
            .Append("\" loading=\"lazy\" referrerpolicy=\"strict-origin-when-cross-origin\" allow=\"accelerometer; autoplay; clipboard-write; encrypted-media; gyroscope; picture-in-picture; web-share\" allowfullscreen></iframe>");

        if (!string.IsNullOrWhiteSpace(caption))
        {
            html.Append("<figcaption>")
                .Append(caption)
                .Append("</figcaption>");
        }

        html.AppendLine("</figure>");
    }

    private void RenderHeading(StringBuilder html, EditorJsBlock block, IDictionary<string, int> headingIds)
    {
        // A missing level defaults to 2, and out-of-range values are clamped: 1 becomes 2 and 4
        // becomes 3.
        var level = Math.Clamp(block.GetInt32("level", 2), 2, 3);
        var text = SafeHtml(block.GetString("text"));
        var plainText = StripTags(text);
        var id = Slugify(plainText);
        // Heading text with no letters or digits, such as "!!!", gives an empty slug, so
        // "section-N" is used instead. N is the number of distinct slugs seen so far plus one.
        if (string.IsNullOrWhiteSpace(id))
        {
            id = $"section-{headingIds.Count + 1}";
        }

        // First occurrence keeps the bare slug; later ones are numbered. For example, three
        // "Intro" headings yield "intro", "intro-2" and "intro-3".
        headingIds.TryGetValue(id, out var existingCount);
        headingIds[id] = existingCount + 1;
        var anchor = existingCount == 0 ? id : $"{id}-{existingCount + 1}";

        // The id is encoded, while the heading text is already sanitized markup and is appended as
        // it is.
        html.Append("<h").Append(level).Append(" id=\"").Append(_htmlEncoder.Encode(anchor)).Append("\">")
            .Append(text)
            .Append("</h").Append(level).AppendLine(">");
    }

    private void RenderImage(StringBuilder html, EditorJsBlock block)
    {
        // The URL source is tried in order: mediaPath mapped to a public URL, then "url", then
        // file.url. Only the first source enables srcset below.
        var mediaPath = block.GetString("mediaPath");
        var url = !string.IsNullOrWhiteSpace(mediaPath)
            ? _mediaFileStore.MapPathToPublicUrl(mediaPath)
            : block.GetString("url");

        if (string.IsNullOrWhiteSpace(url))
        {
            url = block.GetObjectString("file", "url");
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase.Value;

        // The safety check runs on the unprefixed URL; the path base is added only after it
        // passes.
        if (!IsSafeUrl(url))
        {
            return;
        }

        url = AddPathBase(pathBase, url);

        var encodedUrl = _htmlEncoder.Encode(url);
        var caption = SafeHtml(block.GetString("caption"));
        var credit = SafeHtml(block.GetString("credit"));
        var decorative = block.GetBoolean("decorative");
        // A decorative image gets an empty alt. Otherwise a blank alt falls back to the caption's
        // plain text.
        var alt = decorative ? string.Empty : block.GetString("alt");

        if (string.IsNullOrWhiteSpace(alt) && !decorative)
        {
            alt = StripTags(caption);
        }

        var width = block.GetInt32("width");
        var height = block.GetInt32("height");
        var stretched = block.GetBoolean("stretched");

        // The wide modifier class is added only for stretched images. The alt is tag-stripped and
        // then encoded, so markup in it never reaches the attribute.
        html.Append("<figure class=\"editorjs-image")
            .Append(stretched ? " editorjs-image--wide" : string.Empty)
            .Append("\"><img src=\"")
            .Append(encodedUrl)
            .Append("\" alt=\"")
            .Append(_htmlEncoder.Encode(StripTags(alt)))
            .Append("\" loading=\"lazy\" decoding=\"async\"");

        if (!string.IsNullOrWhiteSpace(mediaPath))
        {
            // The URL here already carries the path base. For "/media/a.jpg" and width 640, the
            // candidate is "/media/a.jpg?width=640&format=webp&quality=82 640w".
            var srcset = ResponsiveImageWidths.Select(size =>
                $"{_htmlEncoder.Encode(AddImageParameters(url, size))} {size}w");
            html.Append(" srcset=\"")
                .Append(string.Join(", ", srcset))
                .Append("\" sizes=\"(min-width: 900px) 760px, calc(100vw - 40px)\"");
        }

        // Dimensions are written only when both are positive, so a single known side is dropped.
        if (width > 0 && height > 0)
        {
            html.Append(" width=\"")
                .Append(width)
                .Append("\" height=\"")
                .Append(height)
                .Append('"');
        }

        html.Append('>');

        // A figcaption is written when either the caption or the credit is present, and the credit
        // sits in its own span after the caption.
        if (!string.IsNullOrWhiteSpace(caption) || !string.IsNullOrWhiteSpace(credit))
        {
            html.Append("<figcaption>").Append(caption);
            if (!string.IsNullOrWhiteSpace(credit))
            {
                html.Append("<span class=\"editorjs-image__credit\">")
                    .Append(credit)
                    .Append("</span>");
            }

            html.Append("</figcaption>");
        }

        html.AppendLine("</figure>");
    }

    private void RenderLinkTool(StringBuilder html, EditorJsBlock block)
    {
        // The link must pass IsSafeUrl, or the block produces nothing. The meta image is optional
        // and is checked separately.
        var link = block.GetString("link");
        if (string.IsNullOrWhiteSpace(link) || !IsSafeUrl(link))
        {
            return;
        }

        // The meta title and description are encoded rather than sanitized, so markup in them
        // shows as text. A blank title falls back to the link.
        var title = GetNestedString(block, "meta", "title");
        var description = GetNestedString(block, "meta", "description");
        var image = GetNestedString(block, "meta", "image", "url");
        var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase.Value;

        html.Append("<div class=\"editorjs-link\"><a href=\"")
            .Append(_htmlEncoder.Encode(AddPathBase(pathBase, link)))
            .Append("\">");

        if (!string.IsNullOrWhiteSpace(image) && IsSafeUrl(image))
        {
            html.Append("<img src=\"")
                .Append(_htmlEncoder.Encode(AddPathBase(pathBase, image)))
                .Append("\" alt=\"\">");
        }

        html.Append("<strong>")
            .Append(_htmlEncoder.Encode(string.IsNullOrWhiteSpace(title) ? link : title))
            .Append("</strong>");

        if (!string.IsNullOrWhiteSpace(description))
        {
            html.Append("<span>")
                .Append(_htmlEncoder.Encode(description))
                .Append("</span>");
        }

        html.AppendLine("</a></div>");
    }

    private void RenderList(StringBuilder html, EditorJsBlock block)
    {
        var style = block.GetString("style");
        // Only the "ordered" style gives an ol. Any other value, including "checklist" or a
        // missing style, gives a ul, and checklist only adds a class.
        var tag = string.Equals(style, "ordered", StringComparison.OrdinalIgnoreCase) ? "ol" : "ul";
        html.Append('<').Append(tag);
        if (string.Equals(style, "checklist", StringComparison.OrdinalIgnoreCase))
        {
            html.Append(" class=\"editorjs-checklist\"");
        }

        html.Append('>');

        // Each item is sanitized on its own and wrapped in an li.
        foreach (var item in block.GetStringArray("items"))
        {
            html.Append("<li>").Append(SafeHtml(item)).Append("</li>");
        }

        html.Append("</").Append(tag).AppendLine(">");
    }

    private void RenderNestedList(StringBuilder html, EditorJsBlock block)
    {
        var style = block.GetString("style");
        var tag = string.Equals(style, "ordered", StringComparison.OrdinalIgnoreCase) ? "ol" : "ul";
        // Produces nothing unless "items" exists and is a JSON array. Nested levels reuse the
        // top-level tag.
        if (!block.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        RenderNestedListItems(html, tag, items);
    }

    private void RenderParagraph(StringBuilder html, EditorJsBlock block)
    {
        var text = block.GetString("text");
        // A blank paragraph becomes a bare line break instead of an empty p element.
        html.Append(string.IsNullOrWhiteSpace(text) ? "<br>" : "<p>" + SafeHtml(text) + "</p>").AppendLine();
    }

    private void RenderQuote(StringBuilder html, EditorJsBlock block)
    {
        // The blockquote is always written, even when the text is empty, and the caption becomes a
        // footer only when present.
        html.Append("<blockquote><p>").Append(SafeHtml(block.GetString("text"))).Append("</p>");
        var caption = block.GetString("caption");
        if (!string.IsNullOrWhiteSpace(caption))
        {
            html.Append("<footer>").Append(SafeHtml(caption)).Append("</footer>");
        }

        html.AppendLine("</blockquote>");
    }

    private void RenderPersonality(StringBuilder html, EditorJsBlock block)
    {
        var name = block.GetString("name");
        // The block is skipped without a name. The photo and link are each checked with IsSafeUrl
        // on their own, so one can appear without the other.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var photo = block.GetString("photo");
        var link = block.GetString("link");
        var description = block.GetString("description");
        html.Append("<figure class=\"editorjs-personality\">");
        var pathBase = _httpContextAccessor.HttpContext?.Request.PathBase.Value;
        var hasPhoto = !string.IsNullOrWhiteSpace(photo) && IsSafeUrl(photo);
        var hasLink = !string.IsNullOrWhiteSpace(link) && IsSafeUrl(link);
        if (hasPhoto)
        {
            // The name is tag-stripped and encoded both as the photo's alt and as the caption
            // text. The link wraps only the name.
            html.Append("<img src=\"").Append(_htmlEncoder.Encode(AddPathBase(pathBase, photo))).Append("\" alt=\"")
                .Append(_htmlEncoder.Encode(StripTags(name))).Append("\">");
        }

        html.Append("<figcaption><strong>");
        if (hasLink)
        {
            html.Append("<a href=\"").Append(_htmlEncoder.Encode(AddPathBase(pathBase, link))).Append("\">");
        }

        html.Append(_htmlEncoder.Encode(StripTags(name)));
        if (hasLink)
        {
            html.Append("</a>");
        }

        html.Append("</strong>");
        if (!string.IsNullOrWhiteSpace(description))
        {
            // The description is sanitized markup, unlike the encoded name.
            html.Append("<p>").Append(SafeHtml(description)).Append("</p>");
        }

        html.AppendLine("</figcaption></figure>");
    }

    private void RenderTable(StringBuilder html, EditorJsBlock block)
    {
        // Skips the block unless "content" is an array. The caption is reduced to plain text and
        // then encoded.
        if (!block.TryGetProperty("content", out var rows) || rows.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var withHeadings = block.GetBoolean("withHeadings");
        var headingRendered = false;
        var rowIndex = 0;

        html.AppendLine("<div class=\"editorjs-table\"><table>");

        var caption = StripTags(block.GetString("caption"));
        if (!string.IsNullOrWhiteSpace(caption))
        {
            html.Append("<caption>").Append(_htmlEncoder.Encode(caption)).AppendLine("</caption>");
        }

        foreach (var row in rows.EnumerateArray())
        {
            // Non-array rows are skipped before rowIndex is incremented, so the first array row is
            // the one that becomes the header.
            if (row.ValueKind != JsonValueKind.Array) continue;
            if (withHeadings && rowIndex == 0)
            {
                // tbody is opened only after a header row and closed only when one was written.
                // Without headings, rows sit directly in the table.
                html.Append("<thead>");
                RenderTableRow(html, row, "th");
                html.AppendLine("</thead><tbody>");
                headingRendered = true;
            }
            else
            {
                RenderTableRow(html, row, "td");
            }

            rowIndex++;
        }

        if (headingRendered)
        {
            html.AppendLine("</tbody>");
        }

        html.AppendLine("</table></div>");
    }

    private async Task RenderServiceCtaAsync(StringBuilder html, EditorJsBlock block)
    {
        // The block's own title and url are the fallback. A published content item found by id
        // replaces the title with its DisplayText, and the url with its display route when the
        // link generator returns a path.
        var contentItemId = block.GetString("contentItemId");
        var title = block.GetString("title");
        var url = block.GetString("url");

        if (!string.IsNullOrWhiteSpace(contentItemId))
        {
            var service = await _contentManager.GetAsync(contentItemId, VersionOptions.Published);
            if (service is not null)
            {
                title = service.DisplayText;
                var metadata = await _contentManager.PopulateAspectAsync<ContentItemMetadata>(service);
                if (metadata.DisplayRouteValues is not null && _httpContextAccessor.HttpContext is not null)
                {
                    // The route name is empty, so the route values alone pick the route, and a
                    // null result keeps the block url. Because the HttpContext is passed, the
                    // generated path carries the request path base, which AddPathBase then leaves
                    // unchanged.
                    url = _linkGenerator.GetPathByRouteValues(
                        _httpContextAccessor.HttpContext,
                        string.Empty,
                        metadata.DisplayRouteValues) ?? url;
                }
            }
        }

        // Nothing is written unless a title and a URL that passes IsSafeUrl remain after the
        // lookup.
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(url) || !IsSafeUrl(url))
        {
            return;
        }

        var label = block.GetString("label");
        var eyebrow = block.GetString("eyebrow");

        // The eyebrow and label fall back to fixed texts, and every value here is encoded.
        html.Append("<aside class=\"editorjs-service-cta\">")
            .Append("<p>").Append(_htmlEncoder.Encode(string.IsNullOrWhiteSpace(eyebrow) ? "Kapcsolódó szolgáltatás" : eyebrow)).Append("</p>")
            .Append("<h2>").Append(_htmlEncoder.Encode(title)).Append("</h2>")
            .Append("<a href=\"")
            .Append(_htmlEncoder.Encode(AddPathBase(_httpContextAccessor.HttpContext?.Request.PathBase.Value, url)))
            .Append("\">")
            .Append(_htmlEncoder.Encode(string.IsNullOrWhiteSpace(label) ? "Megnézem a részleteket" : label))
            .AppendLine(" <span aria-hidden=\"true\">↗</span></a></aside>");
    }

    private void RenderTakeaway(StringBuilder html, EditorJsBlock block)
    {
        // Both fields are sanitized before the emptiness check, so content that sanitizes to
        // whitespace skips the whole block.
        var title = SafeHtml(block.GetString("title"));
        var message = SafeHtml(block.GetString("message"));
        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        html.Append("<aside class=\"editorjs-takeaway\">");
        if (!string.IsNullOrWhiteSpace(title))
        {
            html.Append("<strong>").Append(title).Append("</strong>");
        }

        if (!string.IsNullOrWhiteSpace(message))
        {
            html.Append("<p>").Append(message).Append("</p>");
        }
        html.AppendLine("</aside>");
    }

    private void RenderWarning(StringBuilder html, EditorJsBlock block)
    {
        // The warning aside is written even when both the title and the message are blank.
        html.Append("<aside class=\"editorjs-warning\">");
        var title = block.GetString("title");
        if (!string.IsNullOrWhiteSpace(title))
        {
            html.Append("<strong>").Append(SafeHtml(title)).Append("</strong>");
        }

        var message = block.GetString("message");
        if (!string.IsNullOrWhiteSpace(message))
        {
            html.Append("<p>").Append(SafeHtml(message)).Append("</p>");
        }
        html.AppendLine("</aside>");
    }

    /// <summary>
    /// Recurses once per nesting level, so depth follows the input. Each child list goes inside its
    /// parent's li, before the closing tag.
    /// </summary>
    private void RenderNestedListItems(StringBuilder html, string tag, JsonElement items)
    {
        html.Append('<').Append(tag).Append('>');
        foreach (var item in items.EnumerateArray())
        {
            // Non-object entries are skipped; an object without "content" still gets an empty li.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var content = item.TryGetProperty("content", out var contentElement)
                ? EditorJsBlock.GetString(contentElement)
                : string.Empty;
            html.Append("<li>").Append(SafeHtml(content));
            // Empty child arrays are skipped so that no empty list element is written.
            if (item.TryGetProperty("items", out var childItems) &&
                childItems.ValueKind == JsonValueKind.Array &&
                childItems.GetArrayLength() > 0)
            {
                RenderNestedListItems(html, tag, childItems);
            }
            html.Append("</li>");
        }

        html.Append("</").Append(tag).Append('>');
    }

    /// <summary>
    /// The number of cells per row is taken as it is, without padding. Header cells get
    /// scope="col", and each cell's content is sanitized.
    /// </summary>
    private void RenderTableRow(StringBuilder html, JsonElement row, string cellTag)
    {
        html.Append("<tr>");
        foreach (var cell in row.EnumerateArray())
        {
            html.Append('<').Append(cellTag);
            if (cellTag == "th")
            {
                html.Append(" scope=\"col\"");
            }

            html.Append('>').Append(SafeHtml(EditorJsBlock.GetString(cell))).Append("</").Append(cellTag).Append('>');
        }

        html.AppendLine("</tr>");
    }

    /// <summary>
    /// Two-level lookup; it hands straight over to the block's own object accessor.
    /// </summary>
    private static string GetNestedString(EditorJsBlock block, string propertyName, string nestedPropertyName)
    {
        return block.GetObjectString(propertyName, nestedPropertyName);
    }

    /// <summary>
    /// Returns empty unless the first two levels are JSON objects and the last property exists. For
    /// example, meta.image.url fails when image is a string.
    /// </summary>
    private static string GetNestedString(EditorJsBlock block, string propertyName, string nestedPropertyName, string secondNestedPropertyName)
    {
        return block.TryGetProperty(propertyName, out var element) && element.ValueKind == JsonValueKind.Object &&
            element.TryGetProperty(nestedPropertyName, out var firstNested) && firstNested.ValueKind == JsonValueKind.Object &&
            firstNested.TryGetProperty(secondNestedPropertyName, out var nested)
            ? EditorJsBlock.GetString(nested)
            : string.Empty;
    }

    /// <summary>
    /// Prefixes only root-relative URLs. With pathBase "/blog", "/media/a.jpg" becomes
    /// "/blog/media/a.jpg". Absolute http(s) URLs, "#x", relative paths and URLs that already start
    /// with "/blog" are returned unchanged.
    /// </summary>
    private static string AddPathBase(string? pathBase, string url)
    {
        if (string.IsNullOrEmpty(pathBase) ||
            url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase) ||
            !url.StartsWith('/'))
        {
            return url;
        }

        return pathBase + url;
    }

    private string SafeHtml(string? html)
    {
        // A null input becomes an empty string before sanitizing.
        return _htmlSanitizer.Sanitize(html ?? string.Empty);
    }

    private static bool IsSafeUrl(string url)
    {
        // Protocol-relative "//host/x" is rejected, while root-relative paths and fragments are
        // accepted. Any other URL must be absolute http or https, so "mailto:" and "images/a.jpg"
        // both return false.
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith("//", StringComparison.Ordinal))
        {
            return false;
        }

        if (url.StartsWith('/') || url.StartsWith('#'))
        {
            return true;
        }

        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private static bool IsAllowedEmbedUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        var host = uri.Host;
        return host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("youtube-nocookie.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".youtube-nocookie.com", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("vimeo.com", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".vimeo.com", StringComparison.OrdinalIgnoreCase);
    }

    private static string AddImageParameters(string url, int width)
    {
        // QueryHelpers encodes the values and joins with '&' when the URL already has a query
        // string.
        return QueryHelpers.AddQueryString(url, new Dictionary<string, string?>
        {
            ["width"] = width.ToString(CultureInfo.InvariantCulture),
            ["format"] = "webp",
            ["quality"] = "82"
        });
    }

    private static string Slugify(string value)
    {
        // FormD splits accented letters into a base letter plus combining marks, which are then
        // dropped. "Café Menu!" becomes "cafe-menu-", and after collapsing and trimming,
        // "cafe-menu".
        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-');
            }
        }

        return HyphenRunsRegex().Replace(builder.ToString(), "-").Trim('-');
    }

    /// <summary>
    /// Removes everything from each '&lt;' to the next '&gt;' and decodes the entities left, so the
    /// text is encoded only once where it is written. Text after a '&lt;' that is never closed is
    /// dropped.
    /// </summary>
    private static string StripTags(string html)
    {
        // Null or empty input returns empty, so GetString results can be passed straight in.
        if (string.IsNullOrEmpty(html))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(html.Length);
        var insideTag = false;
        foreach (var character in html)
        {
            switch (character)
            {
                case '<':
                    insideTag = true;
                    continue;
                case '>':
                    insideTag = false;
                    continue;
            }

            if (!insideTag)
            {
                builder.Append(character);
            }
        }

        // Decoding runs after the tags are removed, so "&lt;b&gt;" survives as the literal text
        // "<b>", which the callers then encode.
        return WebUtility.HtmlDecode(builder.ToString());
    }

    /// <summary>
    /// Matches runs of one or more hyphens so that Slugify can collapse them into one.
    /// </summary>
    [GeneratedRegex("-+")]
    private static partial Regex HyphenRunsRegex();
}
