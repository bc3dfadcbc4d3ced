using System;
using System.ComponentModel;
using Microsoft.OpenApi.Extensions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 枚举扩展方法
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// 枚举转换为字符串（不转换数值）
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static string Code(this Enum e)
        {
            // Returns the member name, not its numeric value.
            return e.ToString();
        }

        /// <summary>
        /// 枚举转换为int32值
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static int Ordinal(this Enum e)
        {
            // Throws OverflowException for enums whose underlying value does not fit in an int.
            return Convert.ToInt32(e);
        }

        /// <summary>
        /// 枚举转换为int32值字符串
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static string OrdinalCode(this Enum e)
        {
            return Convert.ToInt32(e).ToString();
        }

        /// <summary>
        /// 判断字符串是否为枚举中定义的数值
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool IsDefinedCode<T>(this string code) where T : Enum
        {
            int value = 0;
            // Only numeric text counts. "2" is valid when an enum member has value 2, but the
            // member name itself such as "Open" returns false.
            return int.TryParse(code, out value) && !string.IsNullOrEmpty(Enum.GetName(typeof(T), value));
        }

        /// <summary>
        /// 枚举转换为Description(带转换数值的枚举无法取Description)
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public static string Description(this Enum e)
        {
            // Falls back to the member name when the member has no DescriptionAttribute.
            var memberAttributes = e.GetAttributeOfType<DescriptionAttribute>();
            if (memberAttributes == null)
            {
                return e.ToString();
            }
            return memberAttributes.Description;
        }
    }
}
