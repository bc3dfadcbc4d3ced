/*
 * Helpers for splitting delimited text, checking strings and collections for emptiness, comparing
 * strings, normalizing Y/N flags and replacing characters in box barcodes. Each method stands
 * alone, and the three split helpers return an empty result for null input instead of failing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 字符串类扩展操作
    /// </summary>
    public static class StringHelper
    {
        /// <summary>
        /// 将字符串以特定字符分割转化为字符链表集合
        /// </summary>
        /// <param name="str">源字符串</param>
        /// <param name="speater">分割符</param>
        /// <returns></returns>
        public static List<string> GetStrList(string str, char speater)
        {
            if (str == null)
            {
                return new List<string>();
            }
            else
            {
                List<string> strList = new List<string>();
                string[] strs = str.Split(speater);
                foreach (string s in strs)
                {
                    // Empty pieces are skipped before trimming, so whitespace-only pieces still
                    // come out as empty strings: " a, ,b" with ',' gives "a", "", "b".
                    if (!string.IsNullOrEmpty(s))
                    {
                        strList.Add(s.Trim());
                    }
                }
                return strList;
            }
        }

        /// <summary>
        /// 将字符串以特定字符分割转化为字符分割结果
        /// </summary>
        /// <param name="str">源字符串</param>
        /// <param name="speater">分割符</param>
        /// <returns></returns>
        public static string[] GetStrArray(string str, char speater)
        {
            if (str == null)
            {
                return new string[0];
            }
            else
            {
                // Unlike GetStrList, this keeps empty entries and surrounding spaces: "a,,b" gives
                // "a", "", "b".
                return str.Split(speater);
            }
        }

        /// <summary>
        /// 将字符串以特定字符分割转化为字符分割结果
        /// </summary>
        /// <param name="str">源字符串</param>
        /// <param name="strSpeater">分割符</param>
        /// <returns></returns>
        public static string GetStrFirst(string str, string strSpeater)
        {
            if (str == null)
            {
                return "";
            }
            else
            {
                // The cut is at the first occurrence: "AB - CD - E" with "-" gives "AB".
                int index = str.IndexOf(strSpeater);
                if (index > -1)
                {
                    return str.Substring(0, index).Trim();
                }
                else
                {
                    // Without the separator, the string comes back as it is and is not trimmed.
                    return str;
                }

            }
        }

        public static bool IsEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool IsNotEmpty(string str)
        {
            return !string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// 两个字符串相等
        /// </summary>
        public static bool IsEquals(string a, string b)
        {
            // The comparison is ordinal and case-sensitive, and two nulls count as equal.
            return string.Equals(a, b);
        }

        public static bool IsEmpty(this IList list)
        {
            // Null counts as empty, so callers need no separate null check.
            if (list == null || list.Count < 1)
            {
                return true;
            }
            return false;
        }

        public static bool IsEmpty(this IDictionary dic)
        {
            if (dic == null || dic.Count < 1 || dic.Keys.Count < 1)
            {
                return true;
            }

            return false;
        }

        public  static  string ToEmptyConvert(this string dic)
        {
            // Only the exact value "Y" maps to "Y"; null, empty, "y" and every other value map to
            // "N".
            if (!dic.IsEmpty())
            {
                if (!"Y".Equals(dic))
                    return "N";
                else return "Y";
            }
            else
            {
                return "N";
            }
        }

        #region 替换非法字符 只用于个人收货箱子条码上

        /// <summary>
        /// 替换非法字符 只用于个人收货箱子条码上
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string ReplaceStr(this string str)
        {
            // Each listed character is replaced by "-" in turn: "A/B.C#1" becomes "A-B-C-1".
            var illegalChars = new[] { "'", ";", ":", "/", "?", "<", ">", ".", "#", "%", "^", "@", "(", ")", "*", "~", "`", "$" };
            foreach (var c in illegalChars)
            {
                str = str.Replace(c, "-");
            }
            return str;
        }
        #endregion
    }
}
