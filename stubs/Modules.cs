// Stand-in for the Orchard Core host: a module's StartupBase, the services the host provides, a
// request scope over which the module's services run, and the MVC form updater that editors post to.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Patterns;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using OrchardCore.ContentManagement;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.Infrastructure.Html;
using OrchardCore.Media;
using YesSql;

namespace OrchardCore.Modules;

public abstract class StartupBase
{
    public virtual void ConfigureServices(IServiceCollection services)
    {
    }
}

/// <summary>
/// Loads modules through their Startup over the host's services and opens one request scope, whose
/// HttpContext the accessor hands to the modules' services.
/// </summary>
public sealed class ModuleHost : IDisposable
{
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public ModuleHost(InMemoryContentStore store, Action<ILoggingBuilder> configureLogging, params StartupBase[] startups)
    {
        var services = new ServiceCollection();
        services.AddLogging(configureLogging);
        AddHostServices(services, store);
        foreach (var startup in startups)
        {
            startup.ConfigureServices(services);
        }

        _provider = services.BuildServiceProvider();
        _scope = _provider.CreateScope();
        HttpContext = new DefaultHttpContext { RequestServices = _scope.ServiceProvider };
        Services.GetRequiredService<IHttpContextAccessor>().HttpContext = HttpContext;
    }

    public IServiceProvider Services => _scope.ServiceProvider;

    public HttpContext HttpContext { get; }

    /// <summary>What the host provides to its modules.</summary>
    public static void AddHostServices(IServiceCollection services, InMemoryContentStore store)
    {
        services.AddLocalization();
        services.AddWebEncoders();
        services.AddHttpContextAccessor();
        services.AddMvcCore();
        services.AddRouting();
        var displayAction = new { area = "OrchardCore.Contents", controller = "Item", action = "Display" };
        services.AddSingleton<EndpointDataSource>(new DefaultEndpointDataSource(new RouteEndpoint(
            _ => Task.CompletedTask,
            RoutePatternFactory.Parse("Contents/ContentItems/{contentItemId}", displayAction, parameterPolicies: null, requiredValues: displayAction),
            order: 0,
            EndpointMetadataCollection.Empty,
            "Content item display")));
        services.AddSingleton(store);
        services.AddScoped<IContentManager, ContentManager>();
        services.AddScoped<YesSql.ISession, Session>();
        services.AddSingleton<IHtmlSanitizerService, HtmlSanitizerService>();
        services.AddSingleton<IMediaFileStore, MediaFileStore>();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
    }
}

/// <summary>
/// Binds an editor's model from posted form values with MVC's own model binding.
/// </summary>
public sealed class FormUpdateModel : ControllerBase, IUpdateModel
{
    public FormUpdateModel(HttpContext httpContext, IDictionary<string, StringValues> form)
    {
        httpContext.Request.Method = HttpMethods.Post;
        httpContext.Request.ContentType = "application/x-www-form-urlencoded";
        httpContext.Request.Form = new FormCollection(new Dictionary<string, StringValues>(form));
        ControllerContext = new ControllerContext(new ActionContext(httpContext, new RouteData(), new ControllerActionDescriptor()))
        {
            ValueProviderFactories = [new FormValueProviderFactory()],
        };
    }
}
