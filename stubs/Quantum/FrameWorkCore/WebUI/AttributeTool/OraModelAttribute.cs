// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: links a
// DTO to the table (entity type) it shows; given at start-up by AttrTool.AddOraModelAttribute.
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class OraModelAttribute : Attribute
    {
        public OraModelAttribute(Type oraModel)
        {
            OraModel = oraModel;
        }

        /// <summary>The entity type.</summary>
        public Type OraModel { get; }
    }
}
