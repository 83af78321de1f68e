using Microsoft.Extensions.Logging;
using OrchardCore.ContentManagement;
using OrchardCore.Modules;

namespace ZenriTra.OrchardCore.EditorJs.Tests;

/// <summary>
/// Loads the module through its Startup over the stand-in host, as the example does, and keeps
/// the warnings that are logged.
/// </summary>
internal static class TestHost
{
    public static ModuleHost Start(string contentItems = "[]", List<string>? warnings = null) =>
        new(InMemoryContentStore.Load(contentItems), logging => logging.AddProvider(new WarningCollector(warnings ?? [])), new Startup());

    private sealed class WarningCollector(List<string> warnings) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                warnings.Add(formatter(state, exception));
            }
        }

        public void Dispose()
        {
        }
    }
}
