// The example host: it loads the module through its Startup over the stand-in host (stubs/) and
// runs one of the module's jobs (shared/jobs.md).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using OrchardCore.ContentManagement;
using OrchardCore.ContentManagement.Metadata.Builders;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentTypes.Editors;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Modules;
using ZenriTra.OrchardCore.EditorJs;
using ZenriTra.OrchardCore.EditorJs.Parsing;
using ZenriTra.OrchardCore.EditorJs.Services;

// Only render and search read a content-items file, and only when given at least three arguments;
// anything else starts on an empty store. For example, "search items.json" with no types falls
// through to the usage text without reading items.json.
var store = args is ["render" or "search", var contentItemsPath, _, ..]
    ? InMemoryContentStore.Load(File.ReadAllText(contentItemsPath))
    : new InMemoryContentStore([]);
// Every log level, down to Trace, goes to standard error, which keeps standard output for the
// command's result.
using var host = new ModuleHost(
    store,
    logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace),
    new Startup());
// Services resolve from the host's single request scope, so scoped services are shared across the
// whole run.
var services = host.Services;

switch (args)
{
    case ["render", _, var documentPath]:
        // The document file's name without its extension becomes the item id, so docs/about.json
        // gives about.
        var contentItem = new ContentItem { ContentItemId = Path.GetFileNameWithoutExtension(documentPath) };
        Console.Write(await services.GetRequiredService<IEditorJsParser>().RenderHtmlAsync(File.ReadAllText(documentPath), contentItem));
        return 0;

    case ["search", _, var types, ..]:
        // Types are split on commas with spaces trimmed, so "Service, Page" gives Service and
        // Page; with no fourth argument the query is empty.
        var results = await services.GetRequiredService<IContentSearchResultsProvider>().SearchAsync(new ContentSearchContext
        {
            ContentTypes = types.Split(',', StringSplitOptions.TrimEntries),
            Query = args.Length > 3 ? args[3] : string.Empty,
        });
        foreach (var result in results)
        {
            Console.WriteLine($"{result.ContentItemId}\t{result.DisplayText}\t{(result.HasPublished ? "published" : "draft")}\t{result.Url}");
        }

        return 0;

    case ["settings"]:
        await PrintEditorAsync(NewFieldDefinition());
        return 0;

    case ["settings", var configurationPath, ..]:
        var definition = NewFieldDefinition();
        // Form keys join the field name and a property, as in Body.Placeholder, to match the
        // Prefix that a driver takes from the definition's name. Missing optional arguments post
        // empty strings.
        var updater = new FormUpdateModel(host.HttpContext, new Dictionary<string, StringValues>
        {
            [$"{definition.Name}.EditorConfiguration"] = File.ReadAllText(configurationPath),
            [$"{definition.Name}.LinkableContentTypes"] = args.Length > 2 ? args[2] : string.Empty,
            [$"{definition.Name}.Placeholder"] = args.Length > 3 ? args[3] : string.Empty,
        });
        // The builder starts from a copy of the definition's settings; drivers record their new
        // settings on it, and the definition itself stays unchanged.
        var builder = new ContentPartFieldDefinitionBuilder(definition);
        // Every registered field-definition driver is called; a driver whose field type does not
        // match returns null without reading the form.
        foreach (var driver in services.GetServices<IContentPartFieldDefinitionDisplayDriver>())
        {
            await driver.UpdateEditorAsync(definition, new UpdatePartFieldEditorContext(builder, updater));
        }

        // Binding and validation errors collect in the updater's ModelState; if there are any,
        // each message is printed and the run exits with 1 before anything is built.
        if (!updater.ModelState.IsValid)
        {
            foreach (var (key, entry) in updater.ModelState)
            {
                foreach (var error in entry.Errors)
                {
                    Console.WriteLine($"model error {key}: {error.ErrorMessage}");
                }
            }

            return 1;
        }

        var updated = builder.Build();
        foreach (var settings in updated.Settings.Values)
        {
            Console.WriteLine($"saved {settings.GetType().Name}");
            Print(settings);
        }

        // Rebuilding the editor from the updated definition shows the values as the editor would
        // load them again.
        await PrintEditorAsync(updated);
        return 0;

    default:
        Console.Error.WriteLine("""
            usage: render <content-items.json> <document.json>
                   search <content-items.json> <Type[,Type...]> [text]
                   settings [<configuration.json> [linkable types] [placeholder]]
            """);
        return 2;
}

// An Editor.js field with nothing stored, of the field type that the module registered.
ContentPartFieldDefinition NewFieldDefinition() =>
    new(services.GetRequiredService<IOptions<ContentOptions>>().Value.ContentFieldTypes.Single().Name, "Body");

async Task PrintEditorAsync(ContentPartFieldDefinition definition)
{
    foreach (var driver in services.GetServices<IContentPartFieldDefinitionDisplayDriver>())
    {
        if (await driver.BuildEditorAsync(definition, new BuildEditorContext()) is ShapeResult shape)
        {
            Console.WriteLine($"shape {shape.ShapeType} in {shape.Zone}");
            Print(shape.Model);
        }
    }
}

// Prints each public property by reflection: a string dictionary as one "[key] value" line per
// pair, a string array as one item per line, and anything else through WriteLine(object).
static void Print(object model)
{
    foreach (var property in model.GetType().GetProperties())
    {
        Console.WriteLine($"{property.Name}:");
        Console.WriteLine(property.GetValue(model) switch
        {
            IDictionary<string, string> pairs => string.Join(Environment.NewLine, pairs.Select(pair => $"[{pair.Key}] {pair.Value}")),
            string[] values => string.Join(Environment.NewLine, values),
            var value => value,
        });
    }
}
