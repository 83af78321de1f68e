/*
 * Registers the Editor.js field type with the host, together with three scoped services: the
 * settings driver for the field definition editor, the parser that renders documents, and the
 * content search provider. ModuleHost calls ConfigureServices before it builds its service
 * provider, so these registrations must all happen here.
 */
using Microsoft.Extensions.DependencyInjection;
using OrchardCore.ContentManagement;
using OrchardCore.ContentTypes.Editors;
using OrchardCore.Modules;
using ZenriTra.OrchardCore.EditorJs.Fields;
using ZenriTra.OrchardCore.EditorJs.Parsing;
using ZenriTra.OrchardCore.EditorJs.Services;
using ZenriTra.OrchardCore.EditorJs.Settings;

namespace ZenriTra.OrchardCore.EditorJs;

public sealed class Startup : StartupBase
{
    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddContentField<EditorJsField>();
        services.AddScoped<IContentPartFieldDefinitionDisplayDriver, EditorJsFieldSettingsDriver>();
        services.AddScoped<IEditorJsParser, DefaultEditorJsParser>();
        services.AddScoped<IContentSearchResultsProvider, DefaultContentSearchResultsProvider>();
    }
}
