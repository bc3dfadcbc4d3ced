/*
 * Changes a DTO property's edit-control metadata from user-defined display settings. ConvertInput
 * finds the type's OraModel attribute, loads the cached edit settings for that model and matches
 * the property by name. When the setting's DisplayType has an input service, that service gets the
 * property's DTOEditAttribute, changes its control type and, for dropdowns, registers a value
 * source. Without a usable setting, ReloadCache drops cached attributes that no longer match what
 * the property declares.
 */
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.UDF;
using SCM.WMS7.Service.WebUI.Input;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.WebUI
{
  public class DTOEditAttributeService
  {
    private List<UdfDisplayForEdit> udfDisplayFors;

    private Dictionary<string, IInputService> inputFactory;

    public DTOEditAttributeService()
    {
      Init();
    }

    private void Init()
    {
      // Keys must equal DisplayType exactly; any other display type leaves the property unchanged.
      inputFactory = new Dictionary<string, IInputService>
      {
        {
          "Number",
          new InputNumberService()
        },
        {
          "Date",
          new InputDateService()
        },
        {
          "Dropdownlist",
          new InputDropdownlistService()
        }
      };
    }

    public void ConvertInput(System.Type t, PropertyInfo propertyInfo)
    {
      // Types without the OraModel attribute are not touched.
      OraModelAttribute customAttributeEx = t.GetCustomAttributeEx<OraModelAttribute>();
      if (customAttributeEx == null)
      {
        return;
      }
      // Reloads the settings list into the shared field on every call.
      GetUdfEditInCache(customAttributeEx);
      UdfDisplayForEdit udfDisplayForEdit = udfDisplayFors.FirstOrDefault((UdfDisplayForEdit f) => f.PropName == propertyInfo.Name);
      // With no setting or a blank DisplayType, overrides that earlier calls left in the cache are
      // undone.
      if ((udfDisplayForEdit == null) || (udfDisplayForEdit != null && string.IsNullOrEmpty(udfDisplayForEdit.DisplayType)))
      {
        ReloadCache(propertyInfo);
        return;
      }
      if (!inputFactory.ContainsKey(udfDisplayForEdit.DisplayType))
      {
        return;
      }
      IInputService inputService = inputFactory[udfDisplayForEdit.DisplayType];
      // The same service instance serves every property with this DisplayType; Init replaces its
      // state, then ChangeType and RegisterSource act on it.
      inputService.Init(GetDTOEditAttribute(propertyInfo), udfDisplayForEdit);
      inputService.ChangeType();
      inputService.RegisterSource(propertyInfo);
    }

    private void ReloadCache(PropertyInfo propertyInfo)
    {
      DTOEditAttribute dTOEditAttribute = GetDTOEditAttribute(propertyInfo);
      DTOEditAttribute customAttribute = propertyInfo.GetCustomAttribute<DTOEditAttribute>();
      // Compares the attribute read through GetCustomAttributeEx with the one declared on the
      // property, and drops the entry when the control types differ.
      if (dTOEditAttribute != null && customAttribute.CType != dTOEditAttribute.CType)
      {
        RemoveCache(propertyInfo, "DTOEditAttribute");
      }
      ConvertValueAttribute convertValueAttribute = GetConvertValueAttribute(propertyInfo);
      ConvertValueAttribute customAttribute2 = propertyInfo.GetCustomAttribute<ConvertValueAttribute>();
      // A conversion attribute found while the property declares none is removed from the cache.
      if (convertValueAttribute != null && customAttribute2 == null)
      {
        RemoveCache(propertyInfo, "ConvertValueAttribute");
      }
    }

    private static void RemoveCache(PropertyInfo propertyInfo, string key)
    {
      // The key joins the declaring type name, the property name and the suffix; class Foo with
      // property Bar gives "FooBarDTOEditAttribute", the same format InputDropdownlistService
      // writes.
      string key2 = propertyInfo.DeclaringType != null ? $"{propertyInfo.DeclaringType.Name}{propertyInfo.Name}{key}" : $"{propertyInfo.Name}{key}";
      // TryRemove is a no-op for a missing key.
      ReflectionTool.cacheConvertValue.TryRemove(key2, out var _);
    }

    private static ConvertValueAttribute GetConvertValueAttribute(PropertyInfo propertyInfo)
    {
      return propertyInfo.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
    }

    private static DTOEditAttribute GetDTOEditAttribute(PropertyInfo propertyInfo)
    {
      return propertyInfo.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
    }

    private void GetUdfEditInCache(OraModelAttribute attrOraModel)
    {
      udfDisplayFors = UdfDisplayForEditSet.GetUdfEditInCache(Quantum.FrameWorkCore.WebUI.Base.GetShortAssemblyQualifiedName(attrOraModel.OraModel));
    }
  }
}
