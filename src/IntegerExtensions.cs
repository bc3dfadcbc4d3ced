/*
 * Integer helpers: plain digit formatting, a description lookup over the public static fields of a
 * given type, and ceiling division.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Integer扩展方法
    /// </summary>
    public static class IntegerExtensions
    {
        /// <summary>
        /// int型转化为整数字符串
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static string ToDigit(this int d)
        {
            // Custom format "0" prints the integer without group separators.
            return d.ToString("0");
        }

        /// <summary>
        /// 状态获取数据库（枚举）值的描述
        /// </summary>
        /// <param name="status"></param>
        /// <param name="statusClassType"></param>
        /// <returns></returns>
        public static string GetDescription(this int status, Type statusClassType)
        {
            // Only public static fields are scanned, so a constants class or an enum type both
            // work.
            FieldInfo[] fields = statusClassType.GetFields(BindingFlags.Static | BindingFlags.Public);
            if (fields.Length != 0)
            {
                foreach (FieldInfo field in fields)
                {
                    // Each field value goes through Convert.ToInt32, so every public static field
                    // of the type must convert to int.
                    if (Convert.ToInt32(field.GetValue(null)) == status)
                    {
                        DescriptionAttribute[] attributes =
                            (DescriptionAttribute[]) field.GetCustomAttributes(typeof(DescriptionAttribute), false);
                        // A matching field without a Description does not end the scan; if no
                        // match has one, the number itself is returned.
                        if (attributes != null && attributes.Length > 0)
                            return attributes[0].Description;
                    }
                }
            }
            return status.ToString();
        }

        /// <summary>
        /// 获得两个数相除的向上取整值
        /// </summary>
        /// <param name="dividend">被除数</param>
        /// <param name="divisor">除数</param>
        public static int ToCeiling(this int dividend, int divisor)
        {
            // A zero divisor returns 0 instead of throwing DivideByZeroException.
            if (divisor == 0 || dividend == 0)
                return 0;

            var remainder = dividend % divisor;
            // Example: 7 and 3 give 2 with remainder 1, so 3; 6 and 3 give exactly 2.
            return dividend / divisor + (remainder != 0 ? 1 : 0);
        }
    }
}
