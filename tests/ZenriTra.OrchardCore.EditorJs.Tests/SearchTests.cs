/*
 * Checks the content search provider against an in-memory store of item versions. Each result is
 * flattened to one "id text published url" string so that whole result lists can be compared in
 * order. Together the tests pin down type filtering, text matching, the ten-item limit, ordering,
 * and the empty URL when there is no request.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.ContentManagement;
using OrchardCore.Modules;
using ZenriTra.OrchardCore.EditorJs.Services;

namespace ZenriTra.OrchardCore.EditorJs.Tests;

public sealed class SearchTests
{
    /// <summary>
    /// s2 appears twice, as an older published version and a latest unpublished one, so a search
    /// must show the latest text while still reporting a published version. s3 is only a draft.
    /// </summary>
    private const string Items = """
        [{"ContentItemId":"s1","ContentType":"Service","DisplayText":"Web design","Latest":true,"Published":true},
         {"ContentItemId":"s2","ContentType":"Service","DisplayText":"Old hosting","Latest":false,"Published":true},
         {"ContentItemId":"s2","ContentType":"Service","DisplayText":"Hosting","Latest":true,"Published":false},
         {"ContentItemId":"s3","ContentType":"Service","DisplayText":"Draft design","Latest":true,"Published":false},
         {"ContentItemId":"a1","ContentType":"Article","DisplayText":"About design","Latest":true,"Published":true},
         {"ContentItemId":"p1","ContentType":"Page","DisplayText":"Design page","Latest":true,"Published":true}]
        """;

    /// <summary>
    /// The null-forgiving operator passes types through exactly as given, null included, so the
    /// null case can be tested.
    /// </summary>
    private static async Task<string[]> SearchAsync(ModuleHost host, IEnumerable<string>? types, string query = "")
    {
        var results = await host.Services.GetRequiredService<IContentSearchResultsProvider>()
            .SearchAsync(new ContentSearchContext { ContentTypes = types!, Query = query });
        return results.Select(result => $"{result.ContentItemId} {result.DisplayText} {result.HasPublished} {result.Url}").ToArray();
    }

    [Fact]
    public async Task FindsLatestItemsOfTypesByText()
    {
        using var host = TestHost.Start(Items);

        // Matching ignores case ("design" finds "Web design"), and results are sorted by display
        // text: About, Draft, Web. s3 reports False because it was never published, and p1 is left
        // out because Page was not requested.
        Assert.Equal(
            ["a1 About design True /Contents/ContentItems/a1", "s3 Draft design False /Contents/ContentItems/s3", "s1 Web design True /Contents/ContentItems/s1"],
            await SearchAsync(host, ["Service", "Article"], "design"));
        // Only s2's latest text "Hosting" matches. Its HasPublished is True because of the older
        // published version.
        Assert.Equal(["s2 Hosting True /Contents/ContentItems/s2"], await SearchAsync(host, ["Service"], "host"));
        // No display text contains "service", so the three Service items can only match through
        // their type name.
        Assert.Equal(3, (await SearchAsync(host, ["Service", "Page"], "service")).Length);
    }

    [Fact]
    public async Task GivesNothingWithoutTypeNames()
    {
        using var host = TestHost.Start(Items);

        Assert.Empty(await SearchAsync(host, null, "design"));
        Assert.Empty(await SearchAsync(host, [], "design"));
        // Blank and null entries count as no type names at all.
        Assert.Empty(await SearchAsync(host, ["", " ", null!], "design"));
    }

    [Fact]
    public async Task GivesAllLatestItemsOfTypesWithoutText()
    {
        using var host = TestHost.Start(Items);

        Assert.Equal(["s3", "s2", "s1"], (await SearchAsync(host, ["Service"])).Select(result => result.Split(' ')[0]));
    }

    [Fact]
    public async Task GivesAtMostTenOfTheItemsInQueryOrder()
    {
        // Display texts run from "News l" for n0 down to "News a" for n11, so text order is the
        // reverse of index order.
        var items = Enumerable.Range(0, 12).Select(index => new ContentItem
        {
            ContentItemId = $"n{index}", ContentType = "News", DisplayText = $"News {(char)('l' - index)}", Latest = true,
        });
        using var host = TestHost.Start(JsonSerializer.Serialize(items));

        var results = await SearchAsync(host, ["News"]);

        // The expected ids are n9 down to n0, so n10 and n11 are dropped even though their texts
        // "News b" and "News a" would sort first.
        Assert.Equal(Enumerable.Range(0, 10).Reverse().Select(index => $"n{index}"), results.Select(result => result.Split(' ')[0]));
    }

    [Fact]
    public async Task GivesNoUrlOutsideARequest()
    {
        using var host = TestHost.Start(Items);
        // Clearing the HttpContext leaves no request to build a URL from, so the result keeps its
        // other fields but has an empty Url.
        host.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = null;

        Assert.Equal(["p1 Design page True "], await SearchAsync(host, ["Page"]));
    }
}
