/*
 * Drives the Editor.js field settings through every registered part-field definition driver.
 * PostAsync posts form values for a field named Body and collects validation errors, and EditAsync
 * builds the editor and returns its view model. The tests cover how valid input is normalised, how
 * each kind of invalid configuration is rejected while the stored settings are kept, the defaults
 * for blank input, and how stored configuration is shown unchanged.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using OrchardCore.ContentManagement.Metadata.Builders;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentTypes.Editors;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Modules;
using ZenriTra.OrchardCore.EditorJs.Settings;
using ZenriTra.OrchardCore.EditorJs.ViewModels;

namespace ZenriTra.OrchardCore.EditorJs.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// Shared stored settings. Tests compare against this exact instance to show that a rejected
    /// post leaves it in place.
    /// </summary>
    private static readonly EditorJsFieldSettings Stored = new() { EditorConfiguration = "{}", LinkableContentTypes = ["Stored"], Placeholder = "Stored" };

    private static ContentPartFieldDefinition Definition(EditorJsFieldSettings? settings = null)
    {
        var definition = new ContentPartFieldDefinition("EditorJsField", "Body");
        // Without settings the bare definition is returned, which lets a test read the editor's
        // default configuration.
        return settings is null ? definition : new ContentPartFieldDefinitionBuilder(definition).WithSettings(settings).Build();
    }

    private static async Task<EditorJsFieldSettingsViewModel> EditAsync(ModuleHost host, ContentPartFieldDefinition definition)
    {
        var results = new List<IDisplayResult?>();
        foreach (var driver in host.Services.GetServices<IContentPartFieldDefinitionDisplayDriver>())
        {
            results.Add(await driver.BuildEditorAsync(definition, new BuildEditorContext()));
        }

        // Exactly one driver must answer for this definition, and every other driver returns null.
        var shape = Assert.IsType<ShapeResult>(Assert.Single(results, result => result is not null));
        Assert.Equal(("EditorJsFieldSettings_Edit", "Content"), (shape.ShapeType, shape.Zone));
        return Assert.IsType<EditorJsFieldSettingsViewModel>(shape.Model);
    }

    private static async Task<(ContentPartFieldDefinition Updated, string[] Errors)> PostAsync(
        ModuleHost host, ContentPartFieldDefinition definition, string? configuration, string? types = null, string? placeholder = null)
    {
        // Keys carry the field name Body as prefix, the same prefix that appears in the error
        // keys.
        var form = new Dictionary<string, StringValues>
        {
            ["Body.EditorConfiguration"] = configuration,
            ["Body.LinkableContentTypes"] = types,
            ["Body.Placeholder"] = placeholder,
        };
        var updater = new FormUpdateModel(host.HttpContext, form);
        var builder = new ContentPartFieldDefinitionBuilder(definition);
        foreach (var driver in host.Services.GetServices<IContentPartFieldDefinitionDisplayDriver>())
        {
            // All drivers update the same builder, so builder.Build() afterwards holds whatever
            // settings the matching driver wrote.
            await driver.UpdateEditorAsync(definition, new UpdatePartFieldEditorContext(builder, updater));
        }

        // Each error is flattened to "key: message", so tests can assert both the field and the
        // text.
        var errors = updater.ModelState.SelectMany(entry => entry.Value!.Errors.Select(error => $"{entry.Key}: {error.ErrorMessage}"));
        return (builder.Build(), errors.ToArray());
    }

    [Fact]
    public async Task SavesSettingsAndShowsThemInTheEditor()
    {
        using var host = TestHost.Start();

        // The types text mixes commas, a semicolon, a newline and an empty entry, and the
        // placeholder has surrounding spaces.
        var (updated, errors) = await PostAsync(host, Definition(Stored), """{"blockTools":["header"],"toolSettings":{"header":{"levels":[2]}}}""", "Article, ;Page\nNews", "  Write here  ");
        var model = await EditAsync(host, updated);

        Assert.Empty(errors);
        // Valid JSON is stored re-serialised with two-space indentation and \n line breaks.
        Assert.Equal("{\n  \"blockTools\": [\n    \"header\"\n  ],\n  \"toolSettings\": {\n    \"header\": {\n      \"levels\": [\n        2\n      ]\n    }\n  }\n}", model.EditorConfiguration);
        // Type names come back one per line, with blank entries dropped.
        Assert.Equal($"Article{Environment.NewLine}Page{Environment.NewLine}News", model.LinkableContentTypes);
        Assert.Equal("Write here", model.Placeholder);
        Assert.Equal(["Basic", "Article"], model.EditorConfigurationPresets.Keys);
    }

    [Theory]
    [InlineData("""{"blockTools":[""", "The Editor.js configuration must be valid JSON.")]
    [InlineData("""["header"]""", "The Editor.js configuration must be a JSON object.")]
    [InlineData("""{"blockTools":["header","video"]}""", "Unsupported Editor.js block tools: video. Supported tools are: ")]
    [InlineData("""{"inlineTools":"bold"}""", "The Editor.js inlineTools value must be a JSON array.")]
    [InlineData("""{"tunes":[null]}""", "The Editor.js tunes value must contain strings only.")]
    [InlineData("""{"toolSettings":{"video":{}}}""", "Unsupported Editor.js tool setting: video.")]
    [InlineData("""{"toolSettings":{"header":true}}""", "The Editor.js toolSettings.header value must be a JSON object.")]
    [InlineData("""{"toolSettings":{"list":{"defaultStyle":"checklist","allowedStyles":[" ordered "]}}}""", "The Editor.js list defaultStyle must be included in toolSettings.list.allowedStyles.")]
    [InlineData("""{"toolSettings":{"list":{"allowedStyles":["dotted"]}}}""", "Unsupported Editor.js list styles: dotted.")]
    [InlineData("""{"toolSettings":{"header":{"levels":[2,7]}}}""", "Unsupported Editor.js header levels: 7.")]
    [InlineData("""{"toolSettings":{"header":{"levels":[2.5]}}}""", "The Editor.js toolSettings.header.levels value must be a number.")]
    [InlineData("""{"toolSettings":{"header":{"defaultLevel":4,"levels":[2,3]}}}""", "The Editor.js header defaultLevel must be included in toolSettings.header.levels.")]
    public async Task KeepsStoredSettingsWhenTheConfigurationIsInvalid(string configuration, string message)
    {
        using var host = TestHost.Start();

        // A valid types list and placeholder are posted alongside the bad configuration, to show
        // that none of the update is applied.
        var (updated, errors) = await PostAsync(host, Definition(Stored), configuration, "Article", "New");

        // StartsWith is used because the unsupported-tools message goes on to list the supported
        // tools. Assert.Single requires exactly one error per case.
        Assert.StartsWith($"Body.EditorConfiguration: {message}", Assert.Single(errors));
        // Assert.Same checks reference equality, so the very stored object must survive.
        Assert.Same(Stored, updated.GetSettings<EditorJsFieldSettings>());
    }

    [Fact]
    public async Task SavesTheDefaultForBlankConfigurationAndNoTypesForAnEmptyField()
    {
        using var host = TestHost.Start();

        // A whitespace-only configuration and an empty types string are posted, and no placeholder
        // is sent.
        var (updated, errors) = await PostAsync(host, Definition(Stored), " ", "");
        var settings = updated.GetSettings<EditorJsFieldSettings>();

        Assert.Empty(errors);
        // The saved default equals what the editor shows for a field with no settings.
        Assert.Equal((await EditAsync(host, Definition())).EditorConfiguration, settings.EditorConfiguration);
        Assert.Equal(["header", "paragraph", "list", "quote", "image", "embed", "table", "code", "warning"],
            JsonNode.Parse(settings.EditorConfiguration)!["blockTools"]!.AsArray().Select(tool => (string?)tool));
        // The empty types string saves an empty list, and the missing placeholder saves as an
        // empty string.
        Assert.Empty(settings.LinkableContentTypes);
        Assert.Equal(string.Empty, settings.Placeholder);
    }

    [Fact]
    public async Task ShowsStoredConfigurationThatNoLongerValidatesAsStored()
    {
        using var host = TestHost.Start();

        // video is not a supported block tool, so this configuration would be rejected on save.
        var model = await EditAsync(host, Definition(new EditorJsFieldSettings { EditorConfiguration = """{"blockTools":["video"]}""" }));

        // The editor shows the stored text exactly, neither reformatted nor replaced by the
        // default.
        Assert.Equal("""{"blockTools":["video"]}""", model.EditorConfiguration);
    }
}
