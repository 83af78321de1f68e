// Stand-in for Orchard Core's HTML sanitizer service; it hands on to the HtmlSanitizer package.
using Ganss.Xss;

namespace OrchardCore.Infrastructure.Html;

public interface IHtmlSanitizerService
{
    string Sanitize(string html);
}

public sealed class HtmlSanitizerService : IHtmlSanitizerService
{
    private readonly HtmlSanitizer _sanitizer = new();

    public string Sanitize(string html) => _sanitizer.Sanitize(html);
}
