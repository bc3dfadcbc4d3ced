/*
 * Generic counterpart of the non-generic factory that builds only extensions deriving from
 * DTOExtensionAbstract<TModel>. Parameters follow underscores instead of a colon, and there is no
 * alias lookup and no prefix. Property matching, model name resolution and class lookup follow the
 * same steps.
 */
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class DTOExtensionDefaultFactory<TModel> : IDTOExtensionFactory<TModel>
    {
        public virtual List<IDTOExtension<TModel>> CreateInstance<TDTO>(string extensions)
        {
            List<IDTOExtension<TModel>> result = new List<IDTOExtension<TModel>>();
            Type assemblyType = this.GetType();

            var prop = typeof(TDTO).GetProperties();
            foreach (var ext in extensions.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] param = null;
                string name = null;
                // Given "Name_a_b", name is "Name" and param is {"a","b"}. The name is then
                // used below for the property lookup.
                if (ext.Contains("_"))
                {
                    var sp = ext.Split('_');
                    name = sp[0];
                    // An entry containing an underscore splits into at least two segments, so
                    // param always has at least one entry here.
                    param = new string[sp.Length - 1];
                    Array.Copy(sp, 1, param, 0, param.Length);
                }

                // A dot becomes an underscore, so "A.B" looks up property "A_B". Without a dot,
                // name is the entry without its parameters.
                if (ext.Contains("."))
                {
                    name = (name ?? ext).Replace(".", "_");
                }
                else
                    name = name ?? ext;
                // Only non-primitive properties match, so a primitive property with that name is
                // never extended.
                var pr = prop.FirstOrDefault(n => n.Name == name && !n.PropertyType.IsPrimitive);
                if (pr != null)
                {
                    System.Type dtoType = null;
                    var modelName = GetExtendModelName(pr.PropertyType, ref dtoType);
                    // The namespace and assembly come from this.GetType(), so a derived factory
                    // searches its own; case is ignored and a missing class yields null.
                    var type = assemblyType.Assembly.GetType(string.Format("{0}.{1}Extension", assemblyType.Namespace, modelName.MapField(NamedMethod.Title)), false, true);
                    if (type != null)
                    {
                        // The as cast yields null for a class built on another model type, and
                        // such a class is dropped.
                        var instance = System.Activator.CreateInstance(type, pr.PropertyType) as DTOExtensionAbstract<TModel>;
                        if (instance != null)
                        {
                            result.Add(instance);
                            if (dtoType != null)
                            {
                                instance.DtoType = dtoType;
                            }
                            if (param != null)
                            {
                                instance.SetParam(param);
                            }
                        }
                    }
                }
            }
            return result;
        }
        private string GetExtendModelName(Type dtoType, ref Type type)
        {
            if (dtoType.IsGenericType)
            {
                var a = dtoType.GetGenericArguments();
                if (a.Length == 1)
                {
                    dtoType = a[0];
                    type = dtoType;
                }
            }
            // The model name comes from OraModelAttribute on the DTO type when present, else from
            // the DTO type's own name.
            var attr = dtoType.GetCustomAttributeEx<OraModelAttribute>();
            return attr == null ? dtoType.Name : attr.OraModel.Name;
        }
    }
}
