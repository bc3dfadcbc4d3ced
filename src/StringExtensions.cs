using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// string的扩展方法
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// 判断字符串是否存在于目标集合中
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="array">array</param>
        /// <returns>
        ///     <c>true</c> if the specified array contains string; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsIn(this string str, params string[] array)
        {
            // A null or empty string is never reported as a member, even when the array holds an
            // empty string.
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            // Comparison is ordinal and case-sensitive; a null array throws here rather than
            // returning false.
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
        public static bool IsNotIn(this string str, params string[] array)
        {
            // Also true for null or empty input, since IsIn rejects those first.
            return !str.IsIn(array);
        }


        /// <summary>
        /// 是否为枚举字符串
        /// </summary>
        /// <returns></returns>
        /// <param name="str">Field.</param>
        public static T? ToEnum<T>(this string str) where T : struct
        {
            T result = default;
            // Parsing ignores case and also accepts numeric text, so "3" yields the member with
            // value 3, or an undefined value of T if no member has it.
            return !string.IsNullOrEmpty(str) && Enum.TryParse(str, true, out result) ? result : (T?)null;
        }

        /// <summary>
        /// 是否为枚举字符串
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="str">str</param>
        /// <param name="defaultVal">默认值</param>
        /// <returns></returns>
        public static T ToEnum<T>(this string str, T defaultVal) where T : struct
        {
            return str.ToEnum<T>() ?? defaultVal;
        }

        /// <summary>
        /// 是否为枚举代码字符串
        /// </summary>
        /// <returns></returns>
        /// <param name="str">Field.</param>
        public static T? ToCodeEnum<T>(this string str) where T : struct
        {
            int result = 0;
            // Only integer text is accepted here, so member names like "Active" return null,
            // unlike ToEnum.
            if (string.IsNullOrEmpty(str) || !int.TryParse(str, out result))
            {
                return null;
            }

            T valCode = default;
            // TryParse does not check that the number is a defined member, so any int becomes a
            // value of T.
            return Enum.TryParse(result.ToString(), out valCode) ? valCode : (T?)null;
        }

        /// <summary>
        /// 是否为枚举代码字符串
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="str">str</param>
        /// <param name="defaultVal">默认值</param>
        /// <returns></returns>
        public static T ToCodeEnum<T>(this string str, T defaultVal) where T : struct
        {
            return str.ToCodeEnum<T>() ?? defaultVal;
        }


        /// <summary>
        /// 检测时间格式
        /// </summary>
        public static bool IsTimeFormat(this string str)
        {
            // The pattern is anchored, so the whole text must be a time like "9:30"; for example
            // "abc 12:45 xyz" fails.
            return Regex.IsMatch(str, @"^(?:[01]?\d|2[0-3]):[0-5]\d$");
        }

        /// <summary>
        /// 转时间格式
        /// </summary>
        public static TimeSpan ToTimeFormat(this string str)
        {
            // Expects "H:mm" or "HH:mm"; seconds are always zero, and input without a colon
            // throws.
            return new TimeSpan(int.Parse(str.Split(':')[0]),int.Parse(str.Split(':')[1]),0);
        }


        /// <summary>
        /// 如果包含要裁减的起始字符串，则返回裁减后后的字符串
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="prefix">prefix</param>
        /// <returns>裁剪后的字符串</returns>
        public static string CutoutStart(this string str, string prefix)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return str;
            }

            // StartsWith with a string argument is culture-sensitive; a null str throws here once
            // prefix is non-empty.
            if (!str.StartsWith(prefix))
            {
                return str;
            }

            return str.Substring(prefix.Length);
        }

        /// <summary>
        /// 如果包含要裁减的结束字符串，则返回裁减后后的字符串
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="suffix">suffix</param>
        /// <returns>裁剪后的字符串</returns>
        public static string CutoutEnd(this string str, string suffix)
        {
            if (string.IsNullOrEmpty(suffix))
            {
                return str;
            }

            if (!str.EndsWith(suffix))
            {
                return str;
            }

            // Example: "Order.json" with suffix ".json" gives "Order".
            return str.Substring(0, str.Length - suffix.Length);
        }

        /// <summary>
        /// 按字符数截取字符串
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="totalLength">截取长度，不包含'...'</param>
        /// <returns>截取的字符串</returns>
        public static string Intercept(
            this string str,
            int totalLength)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // No "..." is added; a negative totalLength throws only when the string is longer than
            // zero characters.
            if (str.Length > totalLength)
            {
                str = str.Substring(0, totalLength);
            }

            return str;
        }

        /// <summary>
        /// 转换成pascal类型的字符串，pascal类型即每个单词首字母都大写，之间没有任何连字符或者空格。
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="septer">septer</param>
        public static string ToPascalCase(this string str, string septer = "_")
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // Empty segments are dropped, so "wave__template_" becomes "WaveTemplate"; only each
            // segment's first letter changes, the rest keep their case.
            return str
                .Split(new[] { septer }, StringSplitOptions.RemoveEmptyEntries)
                .Aggregate(new StringBuilder(), (sb, s) => sb.Append(s.ToPascalCase(false)))
                .ToString();
        }

        /// <summary>
        /// 转换成pascal类型的字符串，pascal类型即每个单词首字母都大写，之间没有任何连字符或者空格。
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="invariantCulture">invariantCulture</param>
        private static string ToPascalCase(this string str, bool invariantCulture = true)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return str;
            }

            // A single character goes through string upper-casing so culture rules apply to the
            // whole string.
            return str.Length == 1
                ? invariantCulture ? str.ToUpperInvariant() : str.ToUpper()
                : $"{(invariantCulture ? char.ToUpperInvariant(str[0]) : char.ToUpper(str[0]))}{str.Substring(1)}";
        }

        /// <summary>
        /// 格式化字符串
        /// </summary>
        /// <param name="s">s</param>
        /// <param name="paras">paras</param>
        public static string FormatStr(this string s, params object[] paras)
        {
            return string.Format(s,paras);
        }

        /// <summary>
        /// 把字符串转成Decimal
        /// </summary>
        /// <returns>The decimal.</returns>
        /// <param name="s">S.</param>
        public static decimal ToDecimal(this string s)
        {
            // Returns 0 on failure, so 0 cannot be told apart from unparsable input.
            decimal.TryParse(s, out var val);
            return val;
        }

        /// <summary>
        /// 转换成decimal?，转换失败则返回null
        /// </summary>
        public static decimal? ToDecimalOrDefault(this string s, decimal? defaultVal = null)
        {
            if (decimal.TryParse(s, out var qtyActual))
            {
                return qtyActual;
            }
            return defaultVal;
        }

        /// <summary>
        /// 把字符串转成Decimal
        /// </summary>
        /// <returns>The decimal.</returns>
        /// <param name="s">S.</param>
        /// <param name="defaultValue">defaultValue</param>
        public static decimal ToDecimal(this string s, decimal defaultValue)
        {
            return decimal.TryParse(s, out var val) ? val : defaultValue;
        }

        /// <summary>
        /// 把字符串转成INT
        /// </summary>
        /// <returns>The int.</returns>
        /// <param name="s">S.</param>
        public static int ToInt(this string s)
        {
            // Returns 0 when parsing fails or the value overflows int.
            int.TryParse(s, out var val);
            return val;
        }

        /// <summary>
        /// 转换为整型
        /// </summary>
        /// <param name="s">s</param>
        /// <param name="defaultValue">转换失败的默认值</param>
        public static int ToInt(this string s, int defaultValue)
        {
            return int.TryParse(s, out var val) ? val : defaultValue;
        }
        public static DateTime? ToDateTime(this string s)
        {
            // Never returns null: failure yields DateTime.MinValue.
            DateTime.TryParse(s, out var val);
            return val;
        }

        /// <summary>
        /// 当字符串数组为空或者Length=0的时候，返回一个一个空字符串的一个数组，否则返回原对象
        /// </summary>
        /// <returns>To one empty item when null or empty.</returns>
        /// <param name="arr">Arr.</param>
        public static string[] ToOneEmptyItemWhenNullOrEmpty(this string[] arr)
        {
            if (arr == null || arr.Length == 0)
            {
                return new[] { string.Empty };
            }

            return arr;
        }

        /// <summary>
        /// 替换特殊字符串
        /// </summary>
        /// <param name="originalVal">原始字符串</param>
        /// <param name="replaceVal">要替换成的字符串</param>
        /// <param name="specialVals">特殊字符串数组</param>
        public static string ReplaceString(this string originalVal, string replaceVal, params string[] specialVals)
        {
            // A null specialVals array throws; an empty entry in it makes Replace throw.
            if (specialVals.Length == 0)
            {
                return originalVal;
            }

            foreach (var specialVal in specialVals)
            {
                originalVal = originalVal.Replace(specialVal, replaceVal);
            }

            return originalVal;
        }

        /// <summary>
        /// 是否为Json字符串
        /// </summary>
        /// <param name="text">text</param>
        public static bool IsJson(this string text)
        {
            // Only checks outer brackets, not validity; "." also crosses newlines, so multi-line
            // JSON is matched.
            return Regex.IsMatch(text.Trim(), @"^(\{.*\}|\[.*\])$", RegexOptions.Singleline);
        }

        /// <summary>
        /// 分割后集合是否包含指定值
        /// </summary>
        /// <param name="str">str</param>
        /// <param name="val">val</param>
        /// <param name="separator">分割符</param>
        public static bool SplitContains(this string str, string val, string separator = ",")
        {
            // Matching is exact per item, so "A,B" contains "B" but not " B".
            return str?.Split(separator).Contains(val) == true;
        }

        /// <summary>
        /// 判断是否为Decimal类型
        /// </summary>
        /// <param name="val"></param>
        public static bool IsDecimal(this string val)
        {
            return decimal.TryParse(val, out _);
        }

        /// <summary>
        /// 判断是否为DateTime类型
        /// </summary>
        /// <param name="val"></param>
        public static bool IsDateTime(this string val)
        {
            return DateTime.TryParse(val, out _);
        }

        /// <summary>
        /// 判断是否为Int类型
        /// </summary>
        /// <param name="val"></param>
        public static bool IsInt(this string val)
        {
            return int.TryParse(val, out _);
        }

        /// <summary>
        /// 追加字符串值，返回追加后的字符串
        /// </summary>
        /// <param name="str">需习惯的字符串值</param>
        /// <param name="append">追加的值</param>
        /// <param name="appendDelimiter">追加字符的分隔符</param>
        public static string Append(this string str, string append, char appendDelimiter = ',')
        {
            return Append(str, append, appendDelimiter, false);
        }


        /// <summary>
        /// 从集合中移除目标字符串
        /// </summary>
        /// <param name="str">字符串</param>
        /// <param name="remove">移除的字符串</param>
        /// <param name="appendDelimiter">字符串分隔符</param>
        /// <param name="isUnique">是否去重</param>
        /// <returns>移除后的字符串</returns>
        public static string RemoveAppend(this string str, string remove, char appendDelimiter = ',', bool isUnique = false)
        {
            if (string.IsNullOrEmpty(remove))
            {
                return str;
            }
            else
            {
                // Only the first occurrence of remove is taken out when the list holds duplicates.
                List<string> cols = string.IsNullOrEmpty(str) ? new List<string>() : str.Split(appendDelimiter).ToList();
                if (cols.Contains(remove))
                {
                    cols.Remove(remove);
                }

                // Returns null, not an empty string, when nothing remains.
                if (cols.Count == 0)
                {
                    return null;
                }

                if (isUnique)
                {
                    // Sorting uses the current culture's string comparison.
                    cols = cols.Distinct().OrderBy(n => n).ToList();
                }

                return string.Join(appendDelimiter, cols);

            }
        }

        /// <summary>
        /// 追加字符串值，返回追加并去重后的字符串（按字母排序）
        /// </summary>
        /// <param name="str">需习惯的字符串值</param>
        /// <param name="append">追加的值</param>
        /// <param name="appendDelimiter">追加字符的分隔符</param>
        public static string UniqueAppend(this string str, string append, char appendDelimiter = ',')
        {
            return Append(str, append, appendDelimiter, true);
        }

        /// <summary>
        /// 追加字符串值，返回追加并去重后的字符串（按字母排序）
        /// </summary>
        /// <param name="str">需习惯的字符串值</param>
        /// <param name="appends">追加的值集合</param>
        /// <param name="appendDelimiter">追加字符的分隔符</param>
        public static string UniqueAppend(this string str, IEnumerable<string> appends, char appendDelimiter = ',')
        {
            return Append(str, appends, appendDelimiter, true);
        }

        /// <summary>
        /// 字符串追加
        /// </summary>
        /// <param name="str"></param>
        /// <param name="append"></param>
        /// <param name="appendDelimiter">串联的分隔符</param>
        /// <param name="isUnique">去重</param>
        private static string Append(string str, string append, char appendDelimiter, bool isUnique)
        {
            if (string.IsNullOrEmpty(append))
            {
                return str;
            }

            // A null or empty str starts an empty list, so appending "A" gives "A" with no leading
            // delimiter.
            var cols = string.IsNullOrEmpty(str) ? new List<string>() : str.Split(appendDelimiter).ToList();
            cols.Add(append);

            if (isUnique)
            {
                // Example: "C,A" plus "A" gives "A,C".
                cols = cols.Distinct().OrderBy(n => n).ToList();
            }

            return string.Join(appendDelimiter, cols);
        }

        /// <summary>
        /// 字符串追加
        /// </summary>
        /// <param name="str"></param>
        /// <param name="appends"></param>
        /// <param name="appendDelimiter">串联的分隔符</param>
        /// <param name="isUnique">去重</param>
        private static string Append(string str, IEnumerable<string> appends, char appendDelimiter, bool isUnique)
        {
            // Count() enumerates the sequence once more before AddRange enumerates it again.
            if (appends == null || appends.Count() == 0)
            {
                return str;
            }

            var cols = string.IsNullOrEmpty(str) ? new List<string>() : str.Split(appendDelimiter).ToList();
            cols.AddRange(appends);

            if (isUnique)
            {
                cols = cols.Distinct().OrderBy(n => n).ToList();
            }

            return string.Join(appendDelimiter, cols);
        }

        /// <summary>
        /// 从字符串中移除指定项
        /// </summary>
        /// <param name="str"></param>
        /// <param name="removes"></param>
        /// <param name="delimiter">串联的分隔符</param>
        public static string Cutout(this string str, IEnumerable<string> removes, char delimiter = ',')
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // Empty segments survive, so ",A" minus "A" gives "".
            var cols = str.Split(delimiter).Where(n => !removes.Contains(n)).ToList();

            return string.Join(delimiter, cols);
        }

        #region 扩展方法

        /// <summary>
        /// 把对象转换成字符串,如果参数为日期，则会用'-'分割日期,用":"分割时间
        /// </summary>
        /// <param name="obj">被格式化对象</param>
        public static string ToStringVal(this object obj)
        {
            if (obj == null)
            {
                return null;
            }

            // Dates use the project's own ToDateTime formatting; every other type goes through
            // Convert.ToString with the current culture.
            if (obj.GetType().IsDateTime())
            {
                return Convert.ToDateTime(obj).ToDateTime();
            }

            return Convert.ToString(obj);
        }

        #endregion

        /// <summary>
        /// 将字符串反序列化为对象
        /// </summary>
        /// <typeparam name="T">泛型</typeparam>
        /// <param name="input">input</param>
        public static T ToExtractJsonObject<T>(this string input)
        {
            // Whole-string JSON is parsed directly; otherwise the first bracketed block found in
            // the surrounding text is extracted.
            if (input.IsValidJson())
            {
                return JsonConvert.DeserializeObject<T>(input);
            }

            var objectStartIndex = input.IndexOf('{');
            var arrayStartIndex = input.IndexOf('[');
            if (objectStartIndex == -1 && arrayStartIndex == -1)
            {
                return default;
            }

            //记录对象和数组开始和结束的数量，用来判断结束的时机
            var objectCount = 0;
            var arrayCount = 0;
            int startIndex;
            int endIndex;
            //如果对象的起始下标在数组的起始下标之前，那么开始匹配对象的结束符
            if (IsObjectBeforeArray(objectStartIndex, arrayStartIndex))
            {
                startIndex = objectStartIndex;
                // Scanning starts just after the opening brace with the depth already at one.
                endIndex = GetEndIndex(input, ref objectCount, '{', '}', objectStartIndex + 1);
            }
            else
            {
                startIndex = arrayStartIndex;
                endIndex = GetEndIndex(input, ref arrayCount, '[', ']', arrayStartIndex + 1);
            }

            //括号完全闭合时才进行解析
            if (objectCount == 0 && arrayCount == 0)
            {
                // endIndex is one past the closing bracket, so the substring includes both
                // brackets. Brackets inside string literals are still counted.
                return JsonConvert.DeserializeObject<T>(input.Substring(startIndex, endIndex - startIndex));
            }

            // Returns default when the brackets never close before the end of the text.
            return default;
        }



        /// <summary>
        /// 判断{是否位于[之前
        /// </summary>
        private static bool IsObjectBeforeArray(int startIndex, int arrayStartIndex)
        {
            return startIndex != -1 && (arrayStartIndex == -1 || startIndex < arrayStartIndex);
        }

        /// <summary>
        /// 根据堆栈计数策略方案计算结束符下标
        /// </summary>
        /// <param name="input">input</param>
        /// <param name="count">count</param>
        /// <param name="incChar">incChar</param>
        /// <param name="decChar">decChar</param>
        /// <param name="startIndex">startIndex</param>
        private static int GetEndIndex(string input, ref int count, char incChar, char decChar, int startIndex)
        {
            count++;
            var endIndex = startIndex;
            // Stops after the character that brings the depth back to zero; only the one bracket
            // kind is counted.
            for (; count > 0 && endIndex < input.Length; endIndex++)
            {
                if (input[endIndex] == incChar)
                {
                    count++;
                }
                else if (input[endIndex] == decChar)
                {
                    count--;
                }
            }

            return endIndex;
        }

        /// <summary>
        /// 获取字段值
        /// </summary>
        /// <param name="fieldName">字段名称</param>
        /// <param name="type">字段所在的类型</param>
        /// <returns></returns>
        public static string GetFieldValue(this string fieldName, Type type)
        {
            var fieldInfo = type.GetField(fieldName);
            // An unknown name is returned unchanged instead of failing.
            if (fieldInfo == null)
                return fieldName;
            // Reads a static field, so the value comes from null as the target.
            return Convert.ToString(fieldInfo.GetValue(null));
        }

        /// <summary>
        /// 将字符串转换为比例
        /// </summary>
        /// <param name="val">值值</param>
        /// <param name="defaultRatio">异常时候返回的比例:0%</param>
        /// <param name="includeZero">
        /// <para>是否包含0，要是包含0的话，如果执行失败或者转出来的值为0返回defaultRatio</para>
        /// <para>默认值为<c><see langword="true"/></c></para>
        /// </param>
        /// <returns>是否包含0，要是包含0的话，如果执行失败或者转出来的值为0返回defaultRatio</returns>
        public static decimal ConvertToRatio(this string val, decimal defaultRatio = 0, bool includeZero = true)
        {
            // Unparsable text also yields defaultRatio. Example: "0.25" gives 0.25, "1.5" gives
            // defaultRatio.
            var result = val.ToDecimal(defaultRatio);
            //比例不正常返回默认值
            if (result < 0 || result > 1)
            {
                return defaultRatio;
            }

            //不包含0，并且为0的时候返回默认值
            if (!includeZero && result == 0)
            {
                return defaultRatio;
            }

            return result;
        }

        /// <summary>
        /// Guards a caller-supplied SQL text before it runs as a query (GetDataTableBySql): only one
        /// SELECT statement passes - no ';' and none of the data- or schema-changing keywords.
        /// </summary>
        public static void CheckSql(this string sql)
        {
            var text = (sql ?? string.Empty).Trim();
            if (!Regex.IsMatch(text, @"^select\b", RegexOptions.IgnoreCase)
                || text.Contains(";")
                || Regex.IsMatch(text, @"\b(insert|update|delete|drop|alter|create|truncate|grant|revoke|call|exec|execute)\b", RegexOptions.IgnoreCase))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("SQL") + ":" + sql);
            }
        }
    }
}
