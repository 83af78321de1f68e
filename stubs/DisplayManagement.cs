// Stand-in for Orchard Core's display management as the content field settings editors use it:
// field definitions and their builder, the field definition display drivers, editor contexts,
// shape results, the model updater and model errors.
using Microsoft.AspNetCore.Mvc.ModelBinding;
using OrchardCore.ContentManagement.Metadata.Builders;
using OrchardCore.ContentManagement.Metadata.Models;
using OrchardCore.DisplayManagement.Handlers;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Views;

namespace OrchardCore.ContentManagement.Metadata.Models
{
    /// <summary>A field of a content part: its field type, its name and its stored settings.</summary>
    public sealed class ContentPartFieldDefinition
    {
        public ContentPartFieldDefinition(string fieldTypeName, string name, IReadOnlyDictionary<Type, object>? settings = null)
        {
            FieldTypeName = fieldTypeName;
            Name = name;
            Settings = settings ?? new Dictionary<Type, object>();
        }

        public string FieldTypeName { get; }

        public string Name { get; }

        public IReadOnlyDictionary<Type, object> Settings { get; }

        /// <summary>
        /// This stub hands back the stored settings object itself, found by its type, or else a new
        /// T, whereas Orchard Core reads the settings from the field's JSON and deserializes a new
        /// instance.
        /// </summary>
        public T GetSettings<T>() where T : new() => Settings.TryGetValue(typeof(T), out var settings) ? (T)settings : new T();
    }
}

namespace OrchardCore.ContentManagement.Metadata.Builders
{
    public sealed class ContentPartFieldDefinitionBuilder
    {
        private readonly ContentPartFieldDefinition _definition;
        private readonly Dictionary<Type, object> _settings;

        public ContentPartFieldDefinitionBuilder(ContentPartFieldDefinition definition)
        {
            _definition = definition;
            _settings = new Dictionary<Type, object>(definition.Settings);
        }

        public ContentPartFieldDefinitionBuilder WithSettings<T>(T settings) where T : notnull
        {
            _settings[typeof(T)] = settings;
            return this;
        }

        public ContentPartFieldDefinition Build() => new(_definition.FieldTypeName, _definition.Name, _settings);
    }
}

namespace OrchardCore.DisplayManagement.ModelBinding
{
    public interface IUpdateModel
    {
        Task<bool> TryUpdateModelAsync<TModel>(TModel model, string prefix) where TModel : class;

        ModelStateDictionary ModelState { get; }
    }
}

namespace OrchardCore.Mvc.ModelBinding
{
    public static class ModelStateDictionaryExtensions
    {
        public static void AddModelError(this ModelStateDictionary modelState, string prefix, string key, string errorMessage) =>
            modelState.AddModelError(ModelNames.CreatePropertyModelName(prefix, key), errorMessage);
    }
}

namespace OrchardCore.DisplayManagement.Handlers
{
    public class BuildEditorContext
    {
    }
}

namespace OrchardCore.DisplayManagement.Views
{
    public interface IDisplayResult
    {
    }

    /// <summary>A shape to display: its type, its location and its model.</summary>
    public sealed class ShapeResult : IDisplayResult
    {
        public ShapeResult(string shapeType, object model)
        {
            ShapeType = shapeType;
            Model = model;
        }

        public string ShapeType { get; }

        public object Model { get; }

        public string? Zone { get; private set; }

        public ShapeResult Location(string zone)
        {
            Zone = zone;
            return this;
        }
    }
}

namespace OrchardCore.ContentTypes.Editors
{
    public sealed class UpdatePartFieldEditorContext : BuildEditorContext
    {
        public UpdatePartFieldEditorContext(ContentPartFieldDefinitionBuilder builder, IUpdateModel updater)
        {
            Builder = builder;
            Updater = updater;
        }

        public ContentPartFieldDefinitionBuilder Builder { get; }

        public IUpdateModel Updater { get; }
    }

    /// <summary>What the host calls to build or update a field definition's settings editor.</summary>
    public interface IContentPartFieldDefinitionDisplayDriver
    {
        /// <summary>Gives null when the field is not of the driver's field type.</summary>
        Task<IDisplayResult?> BuildEditorAsync(ContentPartFieldDefinition definition, BuildEditorContext context);

        /// <summary>Gives null when the field is not of the driver's field type.</summary>
        Task<IDisplayResult?> UpdateEditorAsync(ContentPartFieldDefinition definition, UpdatePartFieldEditorContext context);
    }

    public abstract class ContentPartFieldDefinitionDisplayDriver<TField> : IContentPartFieldDefinitionDisplayDriver
    {
        /// <summary>The form prefix of the editor's values: the field's name.</summary>
        public string Prefix { get; set; } = string.Empty;

        public virtual IDisplayResult Edit(ContentPartFieldDefinition partFieldDefinition, BuildEditorContext context) => null!;

        public virtual Task<IDisplayResult> EditAsync(ContentPartFieldDefinition partFieldDefinition, BuildEditorContext context) =>
            Task.FromResult(Edit(partFieldDefinition, context));

        public virtual Task<IDisplayResult> UpdateAsync(ContentPartFieldDefinition partFieldDefinition, UpdatePartFieldEditorContext context) =>
            EditAsync(partFieldDefinition, context);

        /// <summary>
        /// This stub creates the model and runs initialize at once, whereas Orchard Core's
        /// Initialize defers building the shape and running initialize until the result is applied.
        /// </summary>
        protected ShapeResult Initialize<TModel>(string shapeType, Action<TModel> initialize) where TModel : new()
        {
            var model = new TModel();
            initialize(model);
            return new ShapeResult(shapeType, model!);
        }

        async Task<IDisplayResult?> IContentPartFieldDefinitionDisplayDriver.BuildEditorAsync(ContentPartFieldDefinition definition, BuildEditorContext context) =>
            Answers(definition) ? await EditAsync(definition, context) : null;

        async Task<IDisplayResult?> IContentPartFieldDefinitionDisplayDriver.UpdateEditorAsync(ContentPartFieldDefinition definition, UpdatePartFieldEditorContext context) =>
            Answers(definition) ? await UpdateAsync(definition, context) : null;

        private bool Answers(ContentPartFieldDefinition definition)
        {
            if (definition.FieldTypeName != typeof(TField).Name)
            {
                return false;
            }

            Prefix = definition.Name;
            return true;
        }
    }
}
