// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: gives
// DTO types, at start-up, the attribute that links each to its entity type (ReflectionTool.RegisterAttribute;
// read back with GetCustomAttributeEx).
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System;
    using global::System.Reflection;
    using global::Quantum.FrameWorkCore.Reflection;

    public static class AttrTool
    {
        /// <summary>
        /// Gives each DTO that <paramref name="register"/> lists an attribute TAttribute built for its entity
        /// type (a constructor taking the entity Type, else a parameterless one with an OraModel property set).
        /// </summary>
        public static void AddAttribute<TContext, TAttribute>(Action<ModelDtoRegistrar<TContext>> register) where TAttribute : Attribute
        {
            if (register == null)
                throw new ArgumentNullException(nameof(register));
            register(new ModelDtoRegistrar<TContext>((model, dto) => ReflectionTool.RegisterAttribute(dto, Build(typeof(TAttribute), model))));
        }

        /// <summary>Gives each DTO that <paramref name="register"/> lists an OraModelAttribute for its entity type.</summary>
        public static void AddOraModelAttribute<TContext>(Action<ModelDtoRegistrar<TContext>> register)
        {
            AddAttribute<TContext, OraModelAttribute>(register);
        }

        private static Attribute Build(Type attributeType, Type model)
        {
            var withType = attributeType.GetConstructor(new[] { typeof(Type) });
            if (withType != null)
                return (Attribute)withType.Invoke(new object[] { model });
            var attribute = (Attribute)Activator.CreateInstance(attributeType);
            var prop = attributeType.GetProperty("OraModel", BindingFlags.Public | BindingFlags.Instance);
            if (prop != null && prop.CanWrite && prop.PropertyType.IsAssignableFrom(typeof(Type)))
                prop.SetValue(attribute, model);
            return attribute;
        }
    }
}
