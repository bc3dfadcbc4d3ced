/*
 * Sets up an edit input from a DTO edit attribute and a user-defined display, registers a source
 * property, and changes the input's type.
 */
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using System.Reflection;

namespace SCM.WMS7.Service.WebUI.Input
{
    public interface IInputService
    {
        void RegisterSource(PropertyInfo propertyInfo);
        void ChangeType();
        void Init(DTOEditAttribute dTOEditAttribute, UdfDisplayForEdit udfDisplayFor);
    }
}
