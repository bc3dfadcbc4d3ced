/*
 * Type tests on reflected properties, used to decide how a property's value should be handled.
 * Each test returns false for a null property instead of throwing. The decimal, DateTime and int
 * tests accept both the plain type and its nullable form.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SCM.WMS7.Service.Common.Extensions
{
    public static class PropertyInfoExtensions
    {
        /// <summary>
        /// 判断属性类型是否为列表
        /// </summary>
        /// <returns>true:是列表;false:不是列表</returns>
        public static bool IsCollection(this PropertyInfo property)
        {
            // Only a property declared exactly as List<T> counts. Arrays, IEnumerable<T>,
            // HashSet<T>, and a non-generic class deriving from List<T> all return false.
            return property != null && property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>);
        }

        /// <summary>
        /// 判断属性类型是否为字符串
        /// </summary>
        /// <returns>true:是字符串;false:不是字符串</returns>
        public static bool IsString(this PropertyInfo property)
        {
            // Only an exact string type matches; a property of type object holding a string
            // returns false.
            return property != null && property.PropertyType == typeof(string);
        }

        /// <summary>
        /// 判断属性类型是否为小数类型
        /// </summary>
        /// <returns>true:是小数类型;false:不是小数类型</returns>
        public static bool IsDecimal(this PropertyInfo property)
        {
            // Matches decimal and decimal? only; double, float and other numeric types return
            // false.
            return property != null && (property.PropertyType == typeof(decimal) || property.PropertyType == typeof(decimal?));
        }

        /// <summary>
        /// 判断属性类型是否为DateTime类型
        /// </summary>
        /// <returns>true:是DateTime类型;false:不是DateTime类型</returns>
        public static bool IsDateTime(this PropertyInfo property)
        {
            // Matches DateTime and DateTime? only; DateTimeOffset returns false.
            return property != null && (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?));
        }

        /// <summary>
        /// 判断属性类型是否为整数类型
        /// </summary>
        /// <returns>true:是整数类型;false:不是整数类型</returns>
        public static bool IsInt(this PropertyInfo property)
        {
            // Matches int and int? only; long, short and byte return false.
            return property != null && (property.PropertyType == typeof(int) || property.PropertyType == typeof(int?));
        }
    }
}
