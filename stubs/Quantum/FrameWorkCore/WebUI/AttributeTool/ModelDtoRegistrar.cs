// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: gives
// DTO types, at start-up, the attribute that links each to its entity type (ReflectionTool.RegisterAttribute;
// read back with GetCustomAttributeEx).
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.Reflection;

    /// <summary>Lists entity/DTO pairs of one database context for AttrTool.</summary>
    public sealed class ModelDtoRegistrar<TContext>
    {
        private readonly Action<Type, Type> add;

        public ModelDtoRegistrar(Action<Type, Type> add)
        {
            this.add = add;
        }

        /// <summary>Links <typeparamref name="TDto"/> to the entity <typeparamref name="TModel"/>.</summary>
        public ModelDtoRegistrar<TContext> AddModelDto<TModel, TDto>()
        {
            add(typeof(TModel), typeof(TDto));
            return this;
        }

        /// <summary>Links both DTOs (for example the edit and the batch-edit DTO) to the entity <typeparamref name="TModel"/>.</summary>
        public ModelDtoRegistrar<TContext> AddModelDto<TModel, TDto, TDto2>()
        {
            add(typeof(TModel), typeof(TDto));
            add(typeof(TModel), typeof(TDto2));
            return this;
        }
    }
}
