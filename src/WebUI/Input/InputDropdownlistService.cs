/*
 * Makes a property's edit control a dropdown list and makes its value conversion use the display
 * setting's DropdownlistSource. RegisterSource changes the cache only when the source differs.
 */
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System.Reflection;
using SCM.Contract.ConvertValue.Configration;
namespace SCM.WMS7.Service.WebUI.Input
{
  public class InputDropdownlistService : InputBaseService
  {
    public override void ChangeType()
    {
      data.CType = DTOEditAttribute.ControlType.DropDownList;
    }

    public override void RegisterSource(PropertyInfo propertyInfo)
    {
      ConvertValueAttribute convertValueAttribute = GetConvertValueAttribute(propertyInfo);
      if (convertValueAttribute != null)
      {
        // Reads the private _invokeParams field through reflection. When its text equals the
        // configured source, the conversion already fits and the cache is left as is.
        object value = ((object)convertValueAttribute).GetType().GetField("_invokeParams", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(convertValueAttribute);
        if (value != null && editUdfSetting.DropdownlistSource == value.ToString())
        {
          return;
        }
      }
      // Reached when there is no attribute, no readable parameter or a different source.
      ReloadConvertAttribute(propertyInfo);
    }

    private void ReloadConvertAttribute(PropertyInfo propertyInfo)
    {
      string cacheKey = ((propertyInfo.DeclaringType != null) ? $"{propertyInfo.DeclaringType.Name}{propertyInfo.Name}ConvertValueAttribute" : $"{propertyInfo.Name}ConvertValueAttribute");
      // Key format matches DTOEditAttributeService.RemoveCache. The update delegate replaces
      // an entry already in the cache, so both existing and missing keys get the new source.
      ConvertValueAttribute convertValueAttribute = new ConvertValueAttribute(typeof(IPrivateSysCodeConvert), editUdfSetting.DropdownlistSource);
      ReflectionTool.cacheConvertValue.AddOrUpdate(cacheKey, convertValueAttribute, (string key, System.Attribute attr) => convertValueAttribute);
    }

    private static ConvertValueAttribute GetConvertValueAttribute(PropertyInfo propertyInfo)
    {
      return propertyInfo.GetCustomAttributeEx<ConvertValueAttribute>();
    }
  }
}
