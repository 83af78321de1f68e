/*
 * Tests rendering of Editor.js block JSON to HTML through the module's parser, resolved from a
 * host that TestHost starts over two stored Service items: svc1 is published and svc2 is a draft.
 * RenderAsync wraps the given blocks in a document and renders it for an item with id doc. Most
 * expectations are exact strings, so they pin down markup, encoding and line breaks. Unsafe URLs
 * drop either the whole block or only the part that carries them.
 */
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.ContentManagement;
using OrchardCore.Modules;
using ZenriTra.OrchardCore.EditorJs.Parsing;

namespace ZenriTra.OrchardCore.EditorJs.Tests;

public sealed class RenderTests
{
    private const string Services = """
        [{"ContentItemId":"svc1","ContentType":"Service","DisplayText":"Web design","Latest":true,"Published":true},
         {"ContentItemId":"svc2","ContentType":"Service","DisplayText":"Draft service","Latest":true,"Published":false}]
        """;

    private static async Task<string> RenderAsync(string blocks, ModuleHost? host = null)
    {
        // ownHost stays null when a host is passed in, so the using disposes only a host that this
        // method started itself.
        using var ownHost = host is null ? TestHost.Start(Services) : null;
        var parser = (host ?? ownHost!).Services.GetRequiredService<IEditorJsParser>();
        // In this $$ raw string, {{blocks}} is interpolated while single braces stay literal JSON.
        return await parser.RenderHtmlAsync($$"""{"blocks":[{{blocks}}]}""", new ContentItem { ContentItemId = "doc" });
    }

    [Fact]
    public async Task RendersDocument()
    {
        var html = await RenderAsync("""
            {"type":"header","data":{"text":"Intro","level":2}},
            {"type":"paragraph","data":{"text":"Hi <b>there</b><script>alert(1)</script><a href=\"javascript:x()\" onclick=\"x()\">link</a>"}},
            {"type":"list","data":{"style":"checklist","items":["One","Two"]}},
            {"type":"delimiter","data":{}},
            {"type":"quote","data":{"text":"Quoted","caption":"Someone"}},
            {"type":"code","data":{"code":"<b>"}},
            {"type":"warning","data":{"title":"Careful","message":""}},
            {"type":"unknown","data":{"text":"dropped"}}
            """);

        // The paragraph is sanitized: the script, the javascript: href and the onclick are
        // removed, and <b> is kept. Code text is HTML-encoded instead, the empty warning message
        // adds nothing, and the unknown block renders nothing. The closing blank line means the
        // output ends in a newline.
        Assert.Equal("""
            <h2 id="intro">Intro</h2>
            <p>Hi <b>there</b><a>link</a></p>
            <ul class="editorjs-checklist"><li>One</li><li>Two</li></ul>
            <hr>
            <blockquote><p>Quoted</p><footer>Someone</footer></blockquote>
            <pre><code>&lt;b&gt;</code></pre>
            <aside class="editorjs-warning"><strong>Careful</strong></aside>

            """, html);
    }

    /// <summary>
    /// Each row is one block and its complete expected output. A javascript:, protocol-relative or
    /// mailto: URL on a block's main link removes the whole block. A bad secondary URL, such as a
    /// data: preview image or a personality photo and link, removes only that part.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"attaches","data":{"file":{"url":"javascript:alert(1)","name":"a.pdf"}}}""", "")]
    [InlineData("""{"type":"attaches","data":{"file":{"url":"https://example.com/a.pdf","name":"a.pdf"}}}""",
        "<p class=\"editorjs-attachment\"><a href=\"https://example.com/a.pdf\">a.pdf</a></p>\n")]
    [InlineData("""{"type":"linkTool","data":{"link":"//evil.example/x"}}""", "")]
    [InlineData("""{"type":"linkTool","data":{"link":"#top","meta":{"image":{"url":"data:image/png;base64,AA"}}}}""",
        "<div class=\"editorjs-link\"><a href=\"#top\"><strong>#top</strong></a></div>\n")]
    [InlineData("""{"type":"image","data":{"url":"mailto:a@example.com"}}""", "")]
    [InlineData("""{"type":"personality","data":{"name":"Anna","photo":"javascript:x()","link":"//evil.example"}}""",
        "<figure class=\"editorjs-personality\"><figcaption><strong>Anna</strong></figcaption></figure>\n")]
    public async Task DropsUnsafeUrls(string block, string expected)
    {
        Assert.Equal(expected, await RenderAsync(block));
    }

    [Theory]
    [InlineData("https://www.youtube.com/embed/a", true)]
    [InlineData("https://player.vimeo.com/video/1", true)]
    [InlineData("https://www.youtube-nocookie.com/embed/a", true)]
    [InlineData("http://www.youtube.com/embed/a", false)]
    [InlineData("https://notyoutube.com/embed/a", false)]
    [InlineData("https://evil.example/embed/a", false)]
    public async Task AllowsOnlyYouTubeAndVimeoEmbeds(string url, bool rendered)
    {
        var html = await RenderAsync($$$"""{"type":"embed","data":{"embed":"{{{url}}}"}}""");

        // The test checks only for an iframe whose src is exactly the given URL.
        Assert.Equal(rendered, html.Contains($"<iframe src=\"{url}\""));
    }

    [Fact]
    public async Task GivesHeadingsLevelsAndUniqueAnchors()
    {
        // Levels are kept within 2 to 3, so 1 gives h2, 4 gives h3 and a missing level gives h2.
        // Anchors are lowercase with accents folded and other characters turned into hyphens, so
        // "Café & Bar!" gives cafe-bar. Repeats get -2 and -3, and "!!", which leaves no
        // characters, gives section-2.
        var html = await RenderAsync("""
            {"type":"header","data":{"text":"Café & Bar!","level":1}},
            {"type":"header","data":{"text":"Cafe <i>Bar</i>","level":4}},
            {"type":"header","data":{"text":"cafe bar"}},
            {"type":"header","data":{"text":"!!"}}
            """);

        Assert.Equal("""
            <h2 id="cafe-bar">Café &amp; Bar!</h2>
            <h3 id="cafe-bar-2">Cafe <i>Bar</i></h3>
            <h2 id="cafe-bar-3">cafe bar</h2>
            <h2 id="section-2">!!</h2>

            """, html);
    }

    [Fact]
    public async Task GivesMediaImagesPublicUrlsSrcsetAltAndDimensions()
    {
        // The first image comes from a media path and the second from a file URL, and the second
        // is marked decorative.
        var html = await RenderAsync("""
            {"type":"image","data":{"mediaPath":"a.jpg","caption":"<b>Team & co</b>","width":800,"height":600}},
            {"type":"image","data":{"file":{"url":"/b.jpg"},"alt":"B","decorative":true,"width":800}}
            """);

        // Builds the expected srcset: for each width, such as 640, an entry like
        // "/media/a.jpg?width=640&amp;format=webp&amp;quality=82 640w", joined by a comma and a
        // space.
        var srcset = string.Join(", ", new[] { 640, 960, 1280, 1600 }.Select(width => $"/media/a.jpg?width={width}&amp;format=webp&amp;quality=82 {width}w"));
        // The media path maps under /media/ and gets a srcset, while the file URL is used as given
        // and gets none. Alt comes from the caption with its tags stripped, and decorative forces
        // an empty alt. Only the first image, which has both width and height, gets size
        // attributes.
        Assert.Equal($"""
            <figure class="editorjs-image"><img src="/media/a.jpg" alt="Team &amp; co" loading="lazy" decoding="async" srcset="{srcset}" sizes="(min-width: 900px) 760px, calc(100vw - 40px)" width="800" height="600"><figcaption><b>Team &amp; co</b></figcaption></figure>
            <figure class="editorjs-image"><img src="/b.jpg" alt="" loading="lazy" decoding="async"></figure>

            """, html);
    }

    /// <summary>
    /// svc1 is published, so its display text and routed URL replace the block's own title and url.
    /// svc2 is only a draft and an empty id finds nothing, so both of those keep "Own title" and
    /// /own.
    /// </summary>
    [Theory]
    [InlineData("svc1", "Web design", "/Contents/ContentItems/svc1")]
    [InlineData("svc2", "Own title", "/own")]
    [InlineData("", "Own title", "/own")]
    public async Task ServiceCtaTakesPublishedItemsTitleAndUrl(string contentItemId, string title, string url)
    {
        var html = await RenderAsync($$$"""{"type":"serviceCta","data":{"contentItemId":"{{{contentItemId}}}","title":"Own title","url":"/own","label":"Go","eyebrow":"See"}}""");

        Assert.Equal($"<aside class=\"editorjs-service-cta\"><p>See</p><h2>{title}</h2><a href=\"{url}\">Go <span aria-hidden=\"true\">↗</span></a></aside>\n", html);
    }

    [Fact]
    public async Task AddsRequestPathBaseToRootRelativeUrls()
    {
        // This test starts its own host so that PathBase can be set on its HttpContext before
        // rendering; RenderAsync then leaves the host undisposed.
        using var host = TestHost.Start(Services);
        host.HttpContext.Request.PathBase = "/blog";

        var html = await RenderAsync("""
            {"type":"attaches","data":{"file":{"url":"/files/a.pdf"},"title":"A"}},
            {"type":"attaches","data":{"file":{"url":"/blog/files/b.pdf"},"title":"B"}},
            {"type":"attaches","data":{"file":{"url":"https://example.com/c.pdf"},"title":"C"}},
            {"type":"serviceCta","data":{"contentItemId":"svc1","url":"/own","label":"Go","eyebrow":"See"}}
            """, host);

        // Root-relative URLs gain /blog, a URL already under /blog is not prefixed twice, an
        // absolute URL is kept, and the routed content item URL also carries the base.
        Assert.Contains("href=\"/blog/files/a.pdf\"", html);
        Assert.Contains("href=\"/blog/files/b.pdf\"", html);
        Assert.Contains("href=\"https://example.com/c.pdf\"", html);
        Assert.Contains("href=\"/blog/Contents/ContentItems/svc1\"", html);
    }

    [Fact]
    public async Task RendersTablesWithAndWithoutHeadings()
    {
        var html = await RenderAsync("""
            {"type":"table","data":{"withHeadings":true,"caption":"<b>Prices</b>","content":["skipped",["Plan","Price"],["Basic",1]]}},
            {"type":"table","data":{"content":[["a","b"]]}}
            """);

        // With withHeadings, the first array row becomes the thead with scope="col". The non-array
        // "skipped" entry is ignored, the number 1 renders as an empty cell, and caption tags are
        // stripped. Without headings there is no thead or tbody.
        Assert.Equal("""
            <div class="editorjs-table"><table>
            <caption>Prices</caption>
            <thead><tr><th scope="col">Plan</th><th scope="col">Price</th></tr>
            </thead><tbody>
            <tr><td>Basic</td><td></td></tr>
            </tbody>
            </table></div>
            <div class="editorjs-table"><table>
            <tr><td>a</td><td>b</td></tr>
            </table></div>

            """, html);
    }

    [Fact]
    public async Task RendersNestedLists()
    {
        var html = await RenderAsync("""
            {"type":"nestedList","data":{"style":"ordered","items":[{"content":"A","items":[{"content":"A1","items":[]}]},"skipped",{"content":"B"}]}},
            {"type":"nestedList","data":{"items":"none"}}
            """);

        // Non-object items are skipped, and an empty child list adds no inner list. Items that are
        // not an array render nothing, and this output, unlike the other tests' output, has no
        // trailing newline.
        Assert.Equal("<ol><li>A<ol><li>A1</li></ol></li><li>B</li></ol>", html);
    }

    /// <summary>
    /// Blank input and an empty blocks array give empty HTML silently. Blocks of the wrong JSON
    /// kind and truncated JSON also give empty HTML, but log one warning that names the item id.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("  ", false)]
    [InlineData("""{"blocks":[]}""", false)]
    [InlineData("""{"blocks":"none"}""", true)]
    [InlineData("""{"blocks":[{"type":""", true)]
    public async Task GivesNothingForBlankOrMalformedInput(string data, bool warned)
    {
        var warnings = new List<string>();
        // The warnings list goes to TestHost.Start and is compared afterwards with the expected
        // messages.
        using var host = TestHost.Start(warnings: warnings);

        var html = await host.Services.GetRequiredService<IEditorJsParser>().RenderHtmlAsync(data, new ContentItem { ContentItemId = "doc" });

        Assert.Equal(string.Empty, html);
        Assert.Equal(warned ? ["Unable to parse Editor.js content for doc."] : [], warnings);
    }
}
