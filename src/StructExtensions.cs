using System;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 结构体类型扩展方法类
    /// </summary>
    public static class StructExtensions
    {
        /// <summary>
        /// 判断字符串是否存在于目标集合中
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="array">array</param>
        /// <returns>
        ///     <c>true</c> if the specified array contains string; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsIn<T>(this T str, params T[] array) where T : struct
        {
            // Uses default equality of T; an empty array is always false.
            return array.Length != 0 && array.Contains(str);
        }

        /// <summary>
        /// 判断字符串是否不存在于目标集合中
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="array">array</param>
        /// <returns>
        ///     <c>true</c> if the specified array not contains string; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsNotIn<T>(this T str, params T[] array) where T : struct
        {
            // Also true when the array is empty.
            return !str.IsIn(array);
        }
    }
}
