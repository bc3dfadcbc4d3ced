/*
 * Input services share this base: Init stores the edit attribute and the display setting that
 * ChangeType and RegisterSource act on, so Init must run first. RegisterSource does nothing unless
 * a subclass overrides it.
 */
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using System.Reflection;

namespace SCM.WMS7.Service.WebUI.Input
{
  public abstract class InputBaseService : IInputService
  {
    protected DTOEditAttribute data;

    protected UdfDisplayForEdit editUdfSetting;

    public void Init(DTOEditAttribute dTOEditAttribute, UdfDisplayForEdit udfDisplayFor)
    {
      data = dTOEditAttribute;
      editUdfSetting = udfDisplayFor;
    }

    public abstract void ChangeType();

    public virtual void RegisterSource(PropertyInfo propertyInfo)
    {
    }
  }
}
