/*
 * Turns requested enum names into code, name and description records. Each name is resolved by
 * reflection against a fixed namespace in two assemblies. Names that cannot be resolved are
 * dropped, and each member's DescriptionAttribute text, or else its name, becomes the description.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;
using System.Reflection;
using System.ComponentModel;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 枚举管理服务
    /// </summary>
    public class EnumManageService
    {
        /// <summary>
        /// 获取枚举
        /// </summary>
        /// <param name="enumCodes"></param>
        /// <returns></returns>
        public static List<EnumCodeInfoDTO> GetEnums(List<string> enumCodes)
        {
            List<EnumCodeInfoDTO> result = new List<EnumCodeInfoDTO>();
            // enumCodes must not be null. Results keep input order, and a repeated code yields a
            // repeated entry.
            foreach (string enumCode in enumCodes)
            {
                Type enumType = GetEnumType(enumCode);
                // Unknown names and non-enum types are skipped silently, so the result may be
                // shorter than the input.
                if (enumType == null || !enumType.IsEnum)
                {
                    continue;
                }

                EnumCodeInfoDTO enumInfo = new EnumCodeInfoDTO();
                enumInfo.CODE = enumCode;
                enumInfo.DETAILS = new List<EnumCodeDetailInfoDTO>();


                // Enum.GetValues returns members sorted by underlying value, not in declaration
                // order.
                foreach (var item in Enum.GetValues(enumType))
                {
                    #region 获取Description属性
                    string description = null;
                    // The field is looked up by the member's name so its attributes can be read.
                    // Inherited attributes are ignored, and only the first DescriptionAttribute is
                    // used.
                    FieldInfo fieldInfo = enumType.GetField(item.ToString());
                    if (fieldInfo != null)
                    {
                        Object[] objs = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (objs != null && objs.Length > 0)
                        {
                            description = ((DescriptionAttribute)objs[0]).Description;
                        }
                    }
                    // A missing or empty Description falls back to the name; for example, Foo = 3
                    // without the attribute gives both NAME and DESCRIPTION as Foo.
                    if (string.IsNullOrEmpty(description))
                    {
                        description = item.ToString();
                    }
                    #endregion

                    // CODE is the underlying value converted to int, and values outside the int
                    // range make Convert.ToInt32 throw.
                    enumInfo.DETAILS.Add(
                        new EnumCodeDetailInfoDTO
                        {
                            CODE = Convert.ToInt32(item),
                            NAME = item.ToString(),
                            DESCRIPTION = description.R(),
                        });
                }

                result.Add(enumInfo);
            }

            return result;
        }

        private static Type GetEnumType(string enumCode)
        {
            // The lookup is case-insensitive and returns null rather than throwing. The contract
            // assembly is tried before the DTO assembly.
            Type type = Type.GetType($"SCM.WMS7.DTO.Enum.{enumCode},SCM.Contract.WMS7", false, true);

            if (type == null)
            {
                type = Type.GetType($"SCM.WMS7.DTO.Enum.{enumCode},SCM.WMS7.DTO", false, true);
            }

            return type;
        }
    }
}
