// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI), which can't be had: type names as the UDF
// settings store them ("Namespace.Type, Assembly").
namespace Quantum.FrameWorkCore.WebUI
{
    using global::System;
    using global::Quantum.FrameWorkCore.Reflection;
    using global::Quantum.FrameWorkCore.WebUI.AttributeTool;

    public static class Base
    {
        /// <summary>"Namespace.Type, AssemblyName" of the type (no version, culture or key); null for null.</summary>
        public static string GetShortAssemblyQualifiedName(Type type)
        {
            if (type == null)
                return null;
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }

        /// <summary>
        /// The short assembly-qualified name of the entity the DTO is linked to (OraModelAttribute); null
        /// when it is linked to none.
        /// </summary>
        public static string GetOraModelAssemblyByShort(Type dtoType)
        {
            var attr = dtoType?.GetCustomAttributeEx<OraModelAttribute>();
            return attr?.OraModel == null ? null : GetShortAssemblyQualifiedName(attr.OraModel);
        }
    }
}
