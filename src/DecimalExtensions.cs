using System;

namespace SCM.WMS7.Service
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// decimal类型数据是否含有小数
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static bool HasDecimals(this decimal d)
        {
            // Math.Round uses banker's rounding, but that does not matter here because any value
            // with a nonzero fraction differs from its rounded value.
            return Math.Round(d) != d;
        }

        /// <summary>
        /// 转换为整数字符串
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static string ToDigit(this decimal d)
        {
            return d.ToString("0");
        }

        /// <summary>
        /// decimal 保留指定小数位数
        /// </summary>
        /// <param name="d"></param>
        /// <param name="digit"></param>
        /// <returns></returns>
        public static decimal ToDigitNum(this decimal d, int digit)
        {
            // Formats to "f{digit}" and parses the text back, so the rounding follows the string
            // formatting rules, not MidpointRounding.ToZero.
            return Convert.ToDecimal(d.ToString(string.Format("f{0}", digit)));
        }

        /// <summary>
        /// decimal 保留指定小数位数(向零舍入)
        /// </summary>
        /// <param name="d"></param>
        /// <param name="digit"></param>
        /// <returns></returns>
        public static decimal ToDigitNumNew(this decimal d, int digit)
        {
            // ToZero truncates toward zero, so 1.239 at 2 digits gives 1.23 and -1.239 gives
            // -1.23.
            return Decimal.Round(d, digit, MidpointRounding.ToZero);
        }

        /// <summary>
        /// 向下舍入 保留位数
        /// </summary>
        /// <param name="d"></param>
        /// <param name="digit"></param>
        /// <returns></returns>
        public static decimal Floor(this decimal d, int digit)
        {
            // A digit of zero or less returns the value unchanged, so 1.7 stays 1.7 and is not
            // floored to 1.
            if (digit <= 0) return d;
            int temp = 1;
            for (int i = 0; i < digit; i++)
            {
                temp = temp * 10;
            }
            // Scales up, floors, and scales back. For 1.239 with 2 digits: floor(123.9)/100 =
            // 1.23.
            return Math.Floor(d * temp) / temp;
        }

        /// <summary>
        /// 向上舍入 保留位数
        /// </summary>
        /// <param name="d"></param>
        /// <param name="digit"></param>
        /// <returns></returns>
        public static decimal Ceiling(this decimal d, int digit)
        {
            // As with Floor, a digit of zero or less returns the value unchanged.
            if (digit <= 0) return d;
            int temp = 1;
            for (int i = 0; i < digit; i++)
            {
                temp *= 10;
            }
            return Math.Ceiling(d * temp) / temp;
        }

        /// <summary>
        /// decimal转成int
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static int ToIntNum(this decimal d)
        {
            // Convert.ToInt32 rounds a midpoint to the even integer, so 2.5 becomes 2 and 3.5
            // becomes 4. It throws when the value is outside the int range.
            return Convert.ToInt32(d);
        }

        /// <summary>
        /// decimal?转成int, null as 0 (a Sum over decimal? gives decimal?)
        /// </summary>
        public static int ToIntNum(this decimal? d)
        {
            return (d ?? 0m).ToIntNum();
        }

        /// <summary>
        /// 转换为唯一值字符串，若无小数部分转换为整数
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        public static string ToUniqueString(this decimal d)
        {
            // Integral values such as 5.00 print as "5". Values with a fraction keep their full
            // decimal text.
            if (Math.Round(d) == d) return d.ToIntNum().ToString();
            else
                return d.ToString();
        }
    }
}
