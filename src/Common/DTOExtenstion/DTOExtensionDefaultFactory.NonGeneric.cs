/*
 * Turns a comma-separated list of extension names into extension instances for the properties of
 * TDTO. Each entry is split into a name and optional parameters, normalised, resolved through
 * aliases and matched to a non-primitive property. The property's element type or own type,
 * through its OraModelAttribute when present, names a class "<model>Extension" in this factory's
 * namespace. Found classes are created with the property type, then given their element type,
 * parameters and prefix.
 */
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class DTOExtensionDefaultFactory : IDTOExtensionFactory
    {
        /// <summary>
        /// Maps an alias to the property name it stands for; it is created on the first
        /// AddAliasName call.
        /// </summary>
        private Dictionary<string, string> aliasNames = null;
        public void AddAliasName(string name, string aliasName)
        {
            if (aliasNames == null)
            {
                aliasNames = new Dictionary<string, string>();
            }
            if (aliasNames.ContainsKey(name))
            {
                return;
            }
            // Keys are aliases; Dictionary.Add throws when the same alias is added twice.
            aliasNames.Add(aliasName, name);
        }
        public virtual List<IDTOExtension> CreateInstance<TDTO>(string extensions)
        {
            List<IDTOExtension> result = new List<IDTOExtension>();
            var assemblyType = this.GetType();
            var prop = typeof(TDTO).GetProperties();
            foreach (var ext in extensions.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] param = null;
                string name = null;
                // For "Items:a_b", name becomes "Items" and param becomes {"a","b"}; an entry with
                // more than one colon keeps param null.
                if (ext.Contains(":"))
                {
                    var sp = ext.Split(':');
                    name = sp[0];
                    if (sp.Length == 2)
                    {
                        sp = sp[1].Split('_');
                        param = new string[sp.Length];
                        sp.CopyTo(param, 0);
                    }
                }
                else
                {
                    name = ext;
                }


                if (name.Contains("."))
                {
                    name = name.Replace(".", "_");
                }

                // Aliases are applied after the dot replacement, so alias keys must use
                // underscores.
                if (aliasNames != null && aliasNames.ContainsKey(name))
                {
                    name = aliasNames[name];
                }

                var pr = prop.FirstOrDefault(n => n.Name == name && !n.PropertyType.IsPrimitive);
                if (pr != null)
                {
                    System.Type dtoType = null;
                    var modelName = GetExtendModelName(pr.PropertyType, ref dtoType);
                    // The lookup ignores case and returns null instead of throwing when no class
                    // matches, so unknown names are skipped.
                    var type = assemblyType.Assembly.GetType(string.Format("{0}.{1}Extension", assemblyType.Namespace, modelName.MapField(NamedMethod.Title)), false, true);
                    if (type != null)
                    {
                        // The class needs a constructor taking a Type; it receives the property
                        // type, for example List<X> for a list property.
                        var instance = Activator.CreateInstance(type, pr.PropertyType) as IDTOExtension;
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
                            var prs = pr.GetCustomAttributes(typeof(PrefixAttribute), true);
                            // The prefix is copied only when exactly one PrefixAttribute is found.
                            if (prs != null && prs.Length == 1)
                            {
                                instance.Prefix = (prs[0] as PrefixAttribute).Prefix;
                            }
                        }
                    }
                }
            }
            return result;
        }
        private string GetExtendModelName(Type dtoType, ref Type type)
        {
            // For List<X>, X supplies the name and is written to type; a non-generic or
            // multi-argument type is used as is and type stays null.
            if (dtoType.IsGenericType)
            {
                var a = dtoType.GetGenericArguments();
                if (a.Length == 1)
                {
                    dtoType = a[0];
                    type = dtoType;
                }
            }
            var attr = TypeDescriptor.GetAttributes(dtoType)[typeof(OraModelAttribute)];
            return attr == null ? dtoType.Name : ((OraModelAttribute)attr).OraModel.Name;
        }
    }
}
