/*
 * Reads a named property through a cached PropertyInfo and turns every "no value" case into null:
 * a null object, an unknown property, a null value, or an empty string in a string-typed property.
 */
using System;
using System.Reflection;
using Quantum.FrameWorkCore.Reflection;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 反射帮助
    /// </summary>
    internal static class ReflectionHelper
    {
        /// <summary>
        /// 改方法用于获取传入的实现类的值
        /// </summary>
        /// <typeparam name="T">泛型condition</typeparam>
        /// <param name="obj">传入的实现类</param>
        /// <param name="propName">属性名称</param>
        /// <returns></returns>
        public static object GetNotNullOrEmptyPropertyValue<T>(T obj, string propName) where T : class
        {
            if (obj == null)
            {
                return null;
            }
            // The lookup uses the static type T, not obj's runtime type, so properties found only
            // on a subclass are missed when T is a base type.
            PropertyInfo info = ReflectionTool.GetPropertyInfoFromCache(typeof(T), propName);
            if (info == null)
            {
                return null;
            }
            object obj2 = info.GetValue(obj);
            if (obj2 == null)
            {
                return null;
            }
            if (Utility.IsString(info.PropertyType) && string.IsNullOrEmpty(Convert.ToString(obj2)))
            {
                return null;
            }
            return obj2;
        }
        
    }
}
