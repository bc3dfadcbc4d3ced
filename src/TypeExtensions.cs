/*
 * Reflection helpers that look up a type by a rewritten name, map a value back to its public
 * static field name, and test whether a type is a DateTime.
 */
using System;
using Newtonsoft.Json;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public static class TypeExtensions
    {
        /// <summary>
        /// 根据名称获取类型
        /// </summary>
        /// <param name="t">任意类型，可以通过该类的命名空间去获取相应程序集中的类型</param>
        /// <param name="replace">名称中已知(字符串)的替换成未知/可变的名称</param>
        /// <returns>类型</returns>
        public static Type GetSimilarNameType(this Type t, Func<string, string> replace)
        {
            // The lookup is case-insensitive and returns null instead of throwing; for example, a
            // replace that turns "AEditDTO" into "AQueryDTO" searches for Namespace.AQueryDTO in
            // the same assembly.
            return t.Assembly.GetType($"{t.Namespace}.{replace.Invoke(t.Name)}", false, true);
        }

        /// <summary>
        /// 根据值获取元素对应的Field（常量）名称
        /// 先检索对应的集合再返回Field
        /// </summary>
        /// <param name="val"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string GetField(this object val, Type type)
        {
            var fieldInfos = type.GetFields(BindingFlags.Public | BindingFlags.Static);
            var source = Convert.ChangeType(val, val.GetType());
            foreach (var item in fieldInfos)
            {
                // Each public static field is converted to val's runtime type before comparing,
                // and the first match wins. The method returns null when no field matches, and
                // throws if a field value cannot be converted.
                if (source.Equals(Convert.ChangeType(item.GetValue(null), val.GetType())))
                {
                    return item.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// 判断类型是否为DateTime类型(含可空)
        /// </summary>
        public static bool IsDateTime(this Type type)
        {
            return Common.Utility.IsDateTime(type);
        }
    }
}
