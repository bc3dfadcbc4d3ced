/*
 * Switches the property's edit control to an integer text input, using the attribute given to
 * Init.
 */
using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace SCM.WMS7.Service.WebUI.Input
{
  public class InputNumberService : InputBaseService
  {
    public override void ChangeType()
    {
      data.CType = DTOEditAttribute.ControlType.TextInt;
    }
  }
}
