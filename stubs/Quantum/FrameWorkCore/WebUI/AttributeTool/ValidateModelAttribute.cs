// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: links a
// DTO to the entity type whose rules validate it; given at start-up by AttrTool.AddAttribute.
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ValidateModelAttribute : Attribute
    {
        public ValidateModelAttribute(Type oraModel)
        {
            OraModel = oraModel;
        }

        /// <summary>The entity type.</summary>
        public Type OraModel { get; }
    }
}
