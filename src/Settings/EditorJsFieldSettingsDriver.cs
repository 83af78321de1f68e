/*
 * Builds and saves the settings editor for an EditorJsField definition. Edit fills a view model
 * with the stored Editor.js JSON configuration (re-indented), the named presets, the linkable
 * content types joined one per line, and the placeholder. UpdateAsync binds the posted form and
 * normalizes the configuration. Normalizing means parsing it as a JSON object, checking it against
 * fixed, case-sensitive allow-lists of tools, list styles and header levels, and writing it back
 * indented. The validation helpers throw InvalidOperationException with user-facing text, which
 * UpdateAsync turns into model errors. When that happens, the new settings are not written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenriTra.OrchardCore.EditorJs.Fields;
using ZenriTra.OrchardCore.EditorJs.ViewModels;
using Microsoft.Extensions.Localization;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.ContentTypes.Editors;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.Views;
using OrchardCore.Modules;
using OrchardCore.Mvc.ModelBinding;

namespace ZenriTra.OrchardCore.EditorJs.Settings;

public sealed class EditorJsFieldSettingsDriver : ContentPartFieldDefinitionDisplayDriver<EditorJsField>
{
    /// <summary>
    /// Fallback used whenever the stored or posted configuration is blank. Every tool, style and
    /// level in it is in the allow-lists below, so normalizing it succeeds.
    /// </summary>
    private const string DefaultEditorConfiguration =
        "{\n  \"blockTools\": [\n    \"header\",\n    \"paragraph\",\n    \"list\",\n    \"quote\",\n    \"image\",\n    \"embed\",\n    \"table\",\n    \"code\",\n    \"warning\"\n  ],\n  \"inlineTools\": [\n    \"bold\",\n    \"italic\",\n    \"underline\",\n    \"link\"\n  ],\n  \"toolSettings\": {\n    \"header\": {\n      \"defaultLevel\": 2,\n      \"levels\": [\n        2,\n        3,\n        4\n      ]\n    },\n    \"list\": {\n      \"defaultStyle\": \"unordered\",\n      \"allowedStyles\": [\n        \"unordered\",\n        \"ordered\"\n      ]\n    }\n  }\n}";

    /// <summary>
    /// Used by ToJsonString so that both the displayed and the saved configuration are multi-line.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Allowed entries of "blockTools", and also allowed keys of "toolSettings". Ordinal comparison
    /// makes the check case-sensitive, so "Header" is rejected.
    /// </summary>
    private static readonly HashSet<string> SupportedBlockTools = new(StringComparer.Ordinal)
    {
        "attaches",
        "code",
        "delimiter",
        "embed",
        "header",
        "image",
        "linkTool",
        "list",
        "nestedList",
        "paragraph",
        "personality",
        "quote",
        "raw",
        "serviceCta",
        "table",
        "takeaway",
        "warning"
    };

    /// <summary>
    /// Allowed entries of "inlineTools". These are also accepted as "toolSettings" keys.
    /// </summary>
    private static readonly HashSet<string> SupportedInlineTools = new(StringComparer.Ordinal)
    {
        "bold",
        "inlineCode",
        "italic",
        "link",
        "marker",
        "underline"
    };

    /// <summary>
    /// Allowed entries of "tunes". These are also accepted as "toolSettings" keys.
    /// </summary>
    private static readonly HashSet<string> SupportedTunes = new(StringComparer.Ordinal)
    {
        "footnotes",
        "textVariant"
    };

    /// <summary>
    /// Allowed values for the list tool's "allowedStyles" entries and its "defaultStyle".
    /// </summary>
    private static readonly HashSet<string> SupportedListStyles = new(StringComparer.Ordinal)
    {
        "checklist",
        "ordered",
        "unordered"
    };

    /// <summary>
    /// Used only to turn validation messages into model errors in UpdateAsync.
    /// </summary>
    private readonly IStringLocalizer S;

    public EditorJsFieldSettingsDriver(IStringLocalizer<EditorJsFieldSettingsDriver> stringLocalizer)
    {
        S = stringLocalizer;
    }

    public override IDisplayResult Edit(ContentPartFieldDefinition partFieldDefinition, BuildEditorContext context)
    {
        return Initialize<EditorJsFieldSettingsViewModel>("EditorJsFieldSettings_Edit", model =>
        {
            var settings = partFieldDefinition.GetSettings<EditorJsFieldSettings>();
            // A stored configuration that no longer parses or validates is shown verbatim, so the
            // admin can correct it instead of getting an error.
            model.EditorConfiguration = FormatEditorConfiguration(settings.EditorConfiguration);

            // Presets go through NormalizeEditorConfiguration directly, without the verbatim
            // fallback used for the stored configuration.
            foreach (var (name, configuration) in GetPresetConfigurations())
            {
                model.EditorConfigurationPresets.Add(name, configuration);
            }

            // Joined with newlines to match UpdateAsync, which splits on newlines, commas and
            // semicolons.
            model.LinkableContentTypes = string.Join(Environment.NewLine, settings.LinkableContentTypes);
            model.Placeholder = settings.Placeholder;
        }).Location("Content");
    }

    public override async Task<IDisplayResult> UpdateAsync(ContentPartFieldDefinition partFieldDefinition, UpdatePartFieldEditorContext context)
    {
        var editorConfiguration = string.Empty;
        var model = new EditorJsFieldSettingsViewModel();
        // The bind result is not checked. Unbound properties keep their defaults, including a null
        // configuration, which becomes the default JSON.
        await context.Updater.TryUpdateModelAsync(model, Prefix);

        try
        {
            // A blank posted configuration is replaced by the default, so saving an empty box
            // stores the default JSON.
            editorConfiguration = NormalizeEditorConfiguration(model.EditorConfiguration);
        }
        catch (InvalidOperationException exception)
        {
            // The exception text is used as the localizer key. If no translation has that exact
            // text, the key itself is shown, so interpolated messages still display.
            context.Updater.ModelState.AddModelError(Prefix, nameof(model.EditorConfiguration), S[exception.Message]);

            // Returns before WithSettings, so the previously saved settings stay in place.
            return await EditAsync(partFieldDefinition, context);
        }
        catch (JsonException)
        {
            // Raised by JsonNode.Parse for malformed text, such as a trailing comma or unquoted
            // keys.
            context.Updater.ModelState.AddModelError(Prefix, nameof(model.EditorConfiguration), S["The Editor.js configuration must be valid JSON."]);

            return await EditAsync(partFieldDefinition, context);
        }

        // Example: "Article, BlogPost\r\n\r\nPage" splits into ["Article", "BlogPost", "Page"],
        // with empty pieces dropped and whitespace trimmed. A null value gives an empty array.
        context.Builder.WithSettings(new EditorJsFieldSettings
        {
            EditorConfiguration = editorConfiguration,
            LinkableContentTypes = model.LinkableContentTypes
                ?.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [],
            Placeholder = model.Placeholder?.Trim() ?? string.Empty
        });

        return await EditAsync(partFieldDefinition, context);
    }

    /// <summary>
    /// Produces display text only and never throws. Blank input gives the raw default, and text
    /// that fails normalization is returned unchanged.
    /// </summary>
    private static string FormatEditorConfiguration(string configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration))
        {
            return DefaultEditorConfiguration;
        }

        try
        {
            return NormalizeEditorConfiguration(configuration);
        }
        catch
        {
            return configuration;
        }
    }

    /// <summary>
    /// Throws JsonException for malformed JSON, and InvalidOperationException for a non-object root
    /// or a failed rule. Both "[]" and the literal "null" fail the object check, because the cast
    /// or the parse yields null.
    /// </summary>
    private static string NormalizeEditorConfiguration(string? configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration))
        {
            configuration = DefaultEditorConfiguration;
        }

        var configurationNode = JsonNode.Parse(configuration) as JsonObject;
        if (configurationNode is null)
        {
            throw new InvalidOperationException("The Editor.js configuration must be a JSON object.");
        }

        // Validation runs before serialization, so only accepted configurations are returned.
        ValidateEditorConfiguration(configurationNode);

        return configurationNode.ToJsonString(IndentedJsonOptions);
    }

    private static void ValidateEditorConfiguration(JsonObject configuration)
    {
        // A missing or JSON-null "blockTools" is skipped. A non-array value, or a non-string
        // entry, throws from GetStringArray.
        if (configuration.TryGetPropertyValue("blockTools", out var blockToolsNode) && blockToolsNode is not null)
        {
            var unsupportedBlockTools = GetStringArray(blockToolsNode, "blockTools")
                .Where(tool => !SupportedBlockTools.Contains(tool))
                .ToArray();

            if (unsupportedBlockTools.Length > 0)
            {
                throw new InvalidOperationException($"Unsupported Editor.js block tools: {string.Join(", ", unsupportedBlockTools)}. " +
                    $"Supported tools are: {string.Join(", ", SupportedBlockTools.Order())}.");
            }
        }

        // "inlineTools" and "tunes" are optional and follow the same rules as "blockTools".
        ValidateStringArray(configuration, "inlineTools", SupportedInlineTools, label: "inline tools");
        ValidateStringArray(configuration, "tunes", SupportedTunes, label: "tunes");

        // With no "toolSettings" (or a JSON-null one), nothing further is checked.
        if (!configuration.TryGetPropertyValue("toolSettings", out var toolSettingsNode) || toolSettingsNode is null)
        {
            return;
        }

        if (toolSettingsNode is not JsonObject toolSettings)
        {
            throw new InvalidOperationException("The Editor.js toolSettings value must be a JSON object.");
        }

        // Every key must be a known block tool, inline tool or tune, and every value must be an
        // object. Only "list" and "header" get deeper checks; settings for other tools are
        // accepted with any content.
        foreach (var (toolName, toolSettingNode) in toolSettings)
        {
            if (!SupportedBlockTools.Contains(toolName) &&
                !SupportedInlineTools.Contains(toolName) &&
                !SupportedTunes.Contains(toolName))
            {
                throw new InvalidOperationException($"Unsupported Editor.js tool setting: {toolName}. " +
                    $"Supported tools are: {string.Join(", ", SupportedBlockTools.Concat(SupportedInlineTools).Concat(SupportedTunes).Order())}.");
            }

            if (toolSettingNode is not JsonObject toolConfiguration)
            {
                throw new InvalidOperationException($"The Editor.js toolSettings.{toolName} value must be a JSON object.");
            }

            if (toolName == "list")
            {
                ValidateListToolSettings(toolConfiguration);
            }
            else if (toolName == "header")
            {
                ValidateHeaderToolSettings(toolConfiguration);
            }
        }
    }

    /// <summary>
    /// Keys are compared ordinally, and ToDictionary throws on a duplicate key. Because
    /// NormalizeEditorConfiguration is called here, a preset that fails validation throws while the
    /// editor is being built.
    /// </summary>
    private static Dictionary<string, string> GetPresetConfigurations()
    {
        return EditorJsFieldConfigurationPresets.All
            .ToDictionary(
                preset => preset.Key,
                preset => NormalizeEditorConfiguration(preset.Value),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Shared check for an optional string-array property. Absent or null is accepted. Otherwise
    /// every non-blank entry, after trimming, must be in supportedValues, and all offenders are
    /// listed together in one message.
    /// </summary>
    private static void ValidateStringArray(JsonObject configuration, string propertyName, HashSet<string> supportedValues, string label)
    {
        if (!configuration.TryGetPropertyValue(propertyName, out var arrayNode) || arrayNode is null)
        {
            return;
        }

        var unsupportedValues = GetStringArray(arrayNode, propertyName)
            .Where(value => !supportedValues.Contains(value))
            .ToArray();

        if (unsupportedValues.Length > 0)
        {
            throw new InvalidOperationException($"Unsupported Editor.js {label}: {string.Join(", ", unsupportedValues)}. " +
                $"Supported values are: {string.Join(", ", supportedValues.Order())}.");
        }
    }

    /// <summary>
    /// "allowedStyles" is read first so that "defaultStyle" can be checked against it. For example,
    /// allowedStyles ["ordered"] with defaultStyle "unordered" passes the allow-list but fails the
    /// membership rule. An empty or all-blank allowedStyles removes the membership rule.
    /// </summary>
    private static void ValidateListToolSettings(JsonObject toolConfiguration)
    {
        string[]? configuredStyles = null;

        if (toolConfiguration.TryGetPropertyValue("allowedStyles", out var allowedStylesNode) && allowedStylesNode is not null)
        {
            configuredStyles = GetStringArray(allowedStylesNode, "toolSettings.list.allowedStyles");

            var unsupportedStyles = configuredStyles
                .Where(style => !SupportedListStyles.Contains(style))
                .ToArray();

            if (unsupportedStyles.Length > 0)
            {
                throw new InvalidOperationException($"Unsupported Editor.js list styles: {string.Join(", ", unsupportedStyles)}. " +
                    $"Supported styles are: {string.Join(", ", SupportedListStyles.Order())}.");
            }
        }

        if (toolConfiguration.TryGetPropertyValue("defaultStyle", out var defaultStyleNode) && defaultStyleNode is not null)
        {
            // A number or boolean here is rejected before GetValue<string> is called.
            if (defaultStyleNode.GetValueKind() != JsonValueKind.String)
            {
                throw new InvalidOperationException("The Editor.js toolSettings.list.defaultStyle value must be a string.");
            }

            // Unlike array entries, this value is not trimmed, so " ordered " is rejected.
            var defaultStyle = defaultStyleNode.GetValue<string>();
            if (!SupportedListStyles.Contains(defaultStyle))
            {
                throw new InvalidOperationException($"Unsupported Editor.js list defaultStyle: {defaultStyle}. " +
                    $"Supported styles are: {string.Join(", ", SupportedListStyles.Order())}.");
            }

            if (configuredStyles is { Length: > 0 } && !configuredStyles.Contains(defaultStyle, StringComparer.Ordinal))
            {
                throw new InvalidOperationException("The Editor.js list defaultStyle must be included in toolSettings.list.allowedStyles.");
            }
        }
    }

    /// <summary>
    /// Levels must lie between 1 and 6. For example, levels [0, 7] reports "0, 7". Levels [2, 3, 4]
    /// with defaultLevel 5 passes the range check but fails the membership check.
    /// </summary>
    private static void ValidateHeaderToolSettings(JsonObject toolConfiguration)
    {
        int[]? configuredLevels = null;

        if (toolConfiguration.TryGetPropertyValue("levels", out var levelsNode) && levelsNode is not null)
        {
            configuredLevels = GetInt32Array(levelsNode, "toolSettings.header.levels");

            var unsupportedLevels = configuredLevels.Where(level => level is < 1 or > 6).ToArray();
            if (unsupportedLevels.Length > 0)
            {
                throw new InvalidOperationException($"Unsupported Editor.js header levels: {string.Join(", ", unsupportedLevels)}. " +
                    "Supported levels are: 1, 2, 3, 4, 5, 6.");
            }
        }

        if (toolConfiguration.TryGetPropertyValue("defaultLevel", out var defaultLevelNode) && defaultLevelNode is not null)
        {
            var defaultLevel = GetInt32(defaultLevelNode, "toolSettings.header.defaultLevel");

            if (defaultLevel is < 1 or > 6)
            {
                throw new InvalidOperationException("The Editor.js header defaultLevel must be between 1 and 6.");
            }

            // An absent or empty "levels" array leaves only the range check on defaultLevel.
            if (configuredLevels is { Length: > 0 } && !configuredLevels.Contains(defaultLevel))
            {
                throw new InvalidOperationException("The Editor.js header defaultLevel must be included in toolSettings.header.levels.");
            }
        }
    }

    /// <summary>
    /// Example: ["bold", "  ", " link "] gives ["bold", "link"]: blank entries are dropped and the
    /// rest are trimmed. A non-array value, or a null or non-string entry, throws with the property
    /// path in the message.
    /// </summary>
    private static string[] GetStringArray(JsonNode node, string propertyName)
    {
        if (node is not JsonArray array)
        {
            throw new InvalidOperationException($"The Editor.js {propertyName} value must be a JSON array.");
        }

        var values = new List<string>();

        foreach (var item in array)
        {
            if (item is null || item.GetValueKind() != JsonValueKind.String)
            {
                throw new InvalidOperationException($"The Editor.js {propertyName} value must contain strings only.");
            }

            var value = item.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value.Trim());
            }
        }

        return values.ToArray();
    }

    private static int[] GetInt32Array(JsonNode node, string propertyName)
    {
        if (node is not JsonArray array)
        {
            throw new InvalidOperationException($"The Editor.js {propertyName} value must be a JSON array.");
        }

        var values = new List<int>();

        foreach (var item in array)
        {
            // Null entries are caught here because GetInt32 calls GetValueKind on its node.
            if (item is null)
            {
                throw new InvalidOperationException($"The Editor.js {propertyName} value must contain numbers only.");
            }

            values.Add(GetInt32(item, propertyName));
        }

        return values.ToArray();
    }

    private static int GetInt32(JsonNode node, string propertyName)
    {
        // Only JSON numbers that fit in an int are accepted. 2.5, 3000000000 and the string "3"
        // all throw.
        if (node.GetValueKind() == JsonValueKind.Number && node.AsValue().TryGetValue<int>(out var value))
        {
            return value;
        }

        throw new InvalidOperationException($"The Editor.js {propertyName} value must be a number.");
    }
}
