// Stand-in for the maker's framework (Quantum.FrameWorkCore.WebUI.AttributeTool), which can't be had: how a
// DTO property is edited on screen (the kind of input control).
namespace Quantum.FrameWorkCore.WebUI.AttributeTool
{
    using global::System;

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class DTOEditAttribute : Attribute
    {
        public enum ControlType
        {
            Text,
            TextInt,
            TextDecimal,
            Date,
            DateTime,
            DropDownList,
            CheckBox
        }

        public DTOEditAttribute()
        {
        }

        public DTOEditAttribute(ControlType cType)
        {
            CType = cType;
        }

        public ControlType CType { get; set; }

        /// <summary>The group the field is shown in on the edit form.</summary>
        public string GroupName { get; set; }
    }
}
