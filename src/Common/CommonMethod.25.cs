/*
 * Static helpers that work on objects by reflection and on plain strings. One group turns a DTO's
 * filled properties into equality search conditions. Another compares two models field by field,
 * and SetValueByWay then applies batch-edit rules to the resulting DifferentFieldValue list.
 * BuildSyncResult and ExecResultMsg translate between exceptions and SyncResult records: the first
 * turns a caught exception into an "N" result, and the second rethrows the first "N" result as a
 * BusinessException. The remaining methods split, slice, join and clean strings, build SQL IN
 * lists, decode Base64 and list the properties that have values.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 获取'直接匹配'类型的模糊搜索.
        /// </summary>
        /// <typeparam name="T">查询条件的类型</typeparam>
        /// <param name="dto">查询条件和Value，对应筛选字段和值, 只有能匹配筛选字段的属性才能纳入查询条件进行自动拼装</param>
        /// <param name="searchParameters">参数, 方便平行条件</param>
        public static SearchParameters ConvertToSearchParameters<T>(T dto, SearchParameters searchParameters = null)
        {
            // A null dto returns searchParameters exactly as passed in, which may itself be null.
            if (dto != null)
            {
                // A new SearchParameters is created only when there is a dto to read from.
                if (searchParameters == null)
                    searchParameters = new SearchParameters();

                // This snapshot is taken before the loop, so a condition the caller already placed
                // on a field wins, and that property of the dto is skipped.
                List<string> searchFields = searchParameters.QueryModel.Items.Select(i => i.Field).ToList();
                // Properties come from the runtime type, so members of a derived dto are included
                // too. For { CODE = "A1", QTY = null, NAME = " " } only CODE = "A1" is added. A
                // value-type property holding 0 is added, because "0" is not blank.
                Array.ForEach(dto.GetType().GetProperties(), p =>
                {
                    object val = p.GetValue(dto);
                    if (val != null && !string.IsNullOrWhiteSpace(val.ToString()) && !searchFields.Contains(p.Name))
                    {
                        // The original object is stored as the value, not its text, and the
                        // comparison is always Equal.
                        searchParameters.QueryModel.Items.Add(new ConditionItem { Field = p.Name, Method = QueryMethod.Equal, Value = val });
                    }
                });

            }

            return searchParameters;
        }

        /// <summary>
        /// 比较两个对象的对应属性值是否相等，如果不相等，则返回差异字段列表
        /// </summary>
        /// <typeparam name="TOld">老数据模型</typeparam>
        /// <typeparam name="TNew">新数据模型</typeparam>
        /// <param name="oldModel">一般指数据库的老数据</param>
        /// <param name="newModel">一般指网格编辑后的新数据或者dto数据</param>
        /// <param name="compareFields">筛选的字段（留空表示所有匹配的属性）</param>
        public static List<DifferentFieldValue> CompareDiffFields<TOld, TNew>(TOld oldModel, TNew newModel, params string[] compareFields)
        {
            // Each entry holds the field name, the old value as text and the new value as text,
            // and is mapped to DifferentFieldValue at the end.
            List<Tuple<string, string, string>> newGridInfos = new List<Tuple<string, string, string>>();

            // Properties are taken from the declared generic types TNew and TOld, not from the
            // runtime objects.
            PropertyInfo[] newItems = ReflectionTool.GetPropertyInfosFromCache(typeof(TNew));

            PropertyInfo[] oldItems = ReflectionTool.GetPropertyInfosFromCache(typeof(TOld));

            object newValue = new object();
            object oldValue = new object();

            // Results come out in the order of the old model's properties, and only names present
            // on both sides are compared.
            foreach (PropertyInfo oldItem in oldItems)
            {
                // Old-side properties of any type outside this list are never compared.
                if (oldItem.PropertyType == typeof(string) || oldItem.PropertyType == typeof(decimal?)
                    || oldItem.PropertyType == typeof(decimal) || oldItem.PropertyType == typeof(int?)
                    || oldItem.PropertyType == typeof(int) || oldItem.PropertyType == typeof(DateTime?)
                    || oldItem.PropertyType == typeof(DateTime) || oldItem.PropertyType == typeof(bool))
                {
                    // A null or empty compareFields means every eligible property; otherwise the
                    // names must match exactly, case included.
                    if (compareFields == null || compareFields.Length == 0 || compareFields.Contains(oldItem.Name))
                    {
                        if (newItems.Select(p => p.Name).ToList().Contains(oldItem.Name))
                        {
                            PropertyInfo newItem = newItems.FirstOrDefault(p => p.Name == oldItem.Name);

                            if (newItem != null)
                            {
                                newValue = newItem.GetValue(newModel);

                                oldValue = oldItem.GetValue(oldModel);

                                // When both values are null, the field counts as unchanged.
                                if (newValue != null || oldValue != null)
                                {
                                    // Decimals are compared as numbers, with null taken as 0. Old
                                    // null against new 0 is therefore no change, and 1.50m against
                                    // 1.5m is equal. If the new side is not a decimal, nothing is
                                    // recorded, because the later branches test the old type.
                                    if (oldItem.PropertyType == typeof(decimal?) || oldItem.PropertyType == typeof(decimal))
                                    {
                                        if (newItem.PropertyType == typeof(decimal?) || newItem.PropertyType == typeof(decimal))
                                        {
                                            decimal newDecimalVal = newValue == null ? 0 : Convert.ToDecimal(newValue);

                                            decimal oldDecimalVal = oldValue == null ? 0 : Convert.ToDecimal(oldValue);

                                            if (newDecimalVal == oldDecimalVal)
                                            {
                                                continue;
                                            }

                                            newGridInfos.Add(new Tuple<string, string, string>(oldItem.Name, oldDecimalVal.ToString(), newDecimalVal.ToString()));

                                            continue;
                                        }
                                    }
                                    // Ints go through Convert.ToDecimal with null taken as 0, so
                                    // null against 0 is not reported.
                                    if (oldItem.PropertyType == typeof(int?) || oldItem.PropertyType == typeof(int))
                                    {
                                        if (newItem.PropertyType == typeof(int?) || newItem.PropertyType == typeof(int))
                                        {
                                            decimal newIntVal = newValue == null ? 0 : Convert.ToDecimal(newValue);

                                            decimal oldIntVal = oldValue == null ? 0 : Convert.ToDecimal(oldValue);

                                            if (newIntVal == oldIntVal)
                                            {
                                                continue;
                                            }

                                            newGridInfos.Add(new Tuple<string, string, string>(oldItem.Name, oldIntVal.ToString(), newIntVal.ToString()));

                                            continue;
                                        }
                                    }
                                    // Dates are compared by their default ToString text, with null
                                    // as empty text. Null against any date is a change, and values
                                    // that render to the same text count as equal.
                                    if (oldItem.PropertyType == typeof(DateTime?) || oldItem.PropertyType == typeof(DateTime))
                                    {
                                        if (newItem.PropertyType == typeof(DateTime?) || newItem.PropertyType == typeof(DateTime))
                                        {
                                            string newDateVal = newValue == null ? string.Empty : newValue.ToString();

                                            string oldDateVal = oldValue == null ? string.Empty : oldValue.ToString();

                                            if (newDateVal == oldDateVal)
                                            {
                                                continue;
                                            }
                                            newGridInfos.Add(new Tuple<string, string, string>(oldItem.Name, oldDateVal.ToString(), newDateVal.ToString()));

                                            continue;
                                        }
                                    }

                                    // The new value is not type-checked here; whatever it holds is
                                    // compared by its ToString text against the old string.
                                    if (oldItem.PropertyType == typeof(string))
                                    {
                                        string newStringVal = newValue == null ? string.Empty : newValue.ToString();
                                        string oldStringVal = oldValue == null ? string.Empty : oldValue.ToString();

                                        // For flag-like fields (names starting IS_ or containing
                                        // EDI_SYNC), an empty side is read as "N" when the other
                                        // side is "N". Old null against new "N" is no change, but
                                        // old null against new "Y" is reported as "" to "Y".
                                        if ("N".Equals(oldStringVal) || "N".Equals(newStringVal))
                                        {
                                            if (oldItem.Name.StartsWith("IS_") || oldItem.Name.Contains("EDI_SYNC"))
                                            {
                                                if (string.IsNullOrEmpty(oldStringVal))
                                                {
                                                    oldStringVal = "N";
                                                }

                                                if (string.IsNullOrEmpty(newStringVal))
                                                {
                                                    newStringVal = "N";
                                                }
                                            }
                                        }

                                        if (newStringVal != oldStringVal)
                                        {
                                            newGridInfos.Add(new Tuple<string, string, string>(oldItem.Name, oldStringVal.ToString(), newStringVal.ToString()));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Converts the collected tuples into the public result type, keeping their order.
            return newGridInfos.Select(d => new DifferentFieldValue { FieldName = d.Item1, OldValue = d.Item2, NewValue = d.Item3 }).ToList();
        }

        /// <summary>
        /// Returns normally for a null list or one with no "N" entries; otherwise throws for the
        /// first failing entry, carrying its message and code.
        /// </summary>
        public static void ExecResultMsg(List<SyncResult> resList)
        {
            if (resList != null)
            {
                var result = resList.Where(s => s.IS_OK == "N").FirstOrDefault();

                if (result != null)
                {
                    throw new BusinessException(result.ERROR_MSG, result.ERROR_MSG_CODE);
                }
            }
        }

        /// <summary>
        /// 批量修改值的方式  批量修改值的方式： 替换(加载原先值后面)  为空替换="" 追加 ,= 替换= 以及不进行替换= noReplace "替换" "为空替换" "追加" "不替换"
        /// </summary>
        public static void SetValueByWay<T>(List<BatchEditRuleDetailQueryDTO> fieldInfoList, List<DifferentFieldValue> differentFields, T DataInfo)
        {
            // Nothing is written unless both the rule list and the difference list have entries.
            if (fieldInfoList != null && fieldInfoList.Count > 0 && differentFields != null && differentFields.Count > 0)
            {
                differentFields.ForEach(f =>
                {
                    // The target property is looked up by FieldName on the runtime type; a
                    // difference with no matching property is ignored.
                    var prop = DataInfo.GetType().GetProperty(f.FieldName);

                    if (prop != null)
                    {
                        // An APPEND rule needs a non-empty SPLIT_CHAR and matches the field by
                        // FIELD_ID or FIELD_NAME. With old "A", new "B" and SPLIT_CHAR "," the
                        // property becomes "A,B"; with an empty old value it becomes just "B". The
                        // value written is a string, so SetValue throws if the property is not a
                        // string.
                        var fieldInfo = fieldInfoList.FirstOrDefault(d => !string.IsNullOrEmpty(d.SPLIT_CHAR)
                        && !string.IsNullOrEmpty(d.SET_VALUE_WAY) && d.SET_VALUE_WAY == "APPEND" && (f.FieldName == d.FIELD_ID || f.FieldName == d.FIELD_NAME));

                        if (fieldInfo != null)
                        {
                            string newValue = string.IsNullOrEmpty(f.OldValue) ? f.NewValue : f.OldValue + fieldInfo.SPLIT_CHAR + f.NewValue;
                            prop.SetValue(DataInfo, newValue);
                        }

                        // This second lookup runs after the append step and independently of it,
                        // picking the first rule with any other non-empty way for the same field.
                        fieldInfo = fieldInfoList.FirstOrDefault(d => !string.IsNullOrEmpty(d.SET_VALUE_WAY) && d.SET_VALUE_WAY != "APPEND"
                        && (f.FieldName == d.FIELD_ID || f.FieldName == d.FIELD_NAME));

                        if (fieldInfo != null)
                        {
                            // Only the case of a value cleared by the new data is written back,
                            // setting the property to that empty or null new value; any other
                            // non-APPEND difference leaves the object as it is.
                            if (string.IsNullOrEmpty(f.NewValue) && !string.IsNullOrEmpty(f.OldValue))
                            {
                                //替换
                                prop.SetValue(DataInfo, f.NewValue);
                            }
                        }
                    }
                });
            }
        }

        #region 字符串处理

        /// <summary>
        /// A null or empty separator list returns the source as the only element.
        /// </summary>
        public static List<string> SplitByString(string sourceStr, List<string> separatorList)
        {
            if (separatorList == null || separatorList.Count == 0)
            {
                return new List<string> { sourceStr };
            }

            // Each separator is applied in turn to every piece left by the previous pass. For
            // "a,b;c" with [",", ";"], pass one gives ["a","b;c"] and pass two gives
            // ["a","b","c"].
            List<string> result = new List<string>();
            List<string> sourceStrList = new List<string> { sourceStr };

            // Counts the passes done so far, so that the last separator's output becomes the
            // result.
            int indexedr = 0;

            foreach (var separator in separatorList)
            {
                List<string> sources = new List<string>();

                foreach (var item in sourceStrList)
                {
                    sources.AddRange(SplitByString(item, separator));
                }

                if ((indexedr + 1) == separatorList.Count())
                {
                    result = sources;
                }
                else
                {
                    indexedr++;

                    sourceStrList = sources;
                }
            }

            return result;
        }

        /// <summary>
        /// A blank or whitespace-only separator returns the source unsplit, so a space cannot be
        /// used as a separator. Otherwise sourceStr must not be null.
        /// </summary>
        public static List<string> SplitByString(string sourceStr, string splitStr)
        {
            if (string.IsNullOrWhiteSpace(splitStr))
            {
                return new List<string> { sourceStr };
            }

            List<string> strList = new List<string>();

            // Pieces that are empty or whitespace are dropped, so "a,,b," split on "," gives
            // ["a","b"].
            while (sourceStr.IndexOf(splitStr) > -1)
            {
                int startIndexr = sourceStr.IndexOf(splitStr);

                string curr = sourceStr.Substring(0, startIndexr);

                if (!string.IsNullOrWhiteSpace(curr))
                {
                    strList.Add(curr);
                }

                // Moves past the separator just found, so the loop ends once no occurrence
                // remains.
                sourceStr = sourceStr.Substring(startIndexr + splitStr.Length);
            }

            // Keeps the text after the last separator, unless it is blank.
            if (!string.IsNullOrWhiteSpace(sourceStr))
            {
                strList.Add(sourceStr);
            }

            return strList;
        }

        /// <summary>
        /// 获取固定分隔符前面或者后面的字符串
        /// </summary>
        /// <param name="sourceStr">字符串</param>
        /// <param name="fixedCharacter">固定分隔符</param>
        /// <param name="isBefor">true 获取前面一段字符串 false 获取后面的一段字符串</param>
        public static string GetPartStringByFixedCharacter(string sourceStr, string fixedCharacter, bool isBefor)
        {
            // A blank separator returns the source unchanged.
            string targetStr = sourceStr;

            if (string.IsNullOrWhiteSpace(fixedCharacter))
            {
                return targetStr;
            }

            //从后面开始得到固定字符
            int startIndexr = isBefor ? targetStr.LastIndexOf(fixedCharacter) : targetStr.IndexOf(fixedCharacter);

            // The "before" part ends at the last occurrence and the "after" part starts after the
            // first one. For "A-B-C" with "-", before gives "A-B" and after gives "B-C"; if the
            // separator is absent, the whole string comes back.
            if (startIndexr > -1)
            {
                targetStr = isBefor ? targetStr.Substring(0, startIndexr) : targetStr.Substring(startIndexr + fixedCharacter.Length);
            }

            return targetStr;
        }

        /// <summary>
        /// 获取固定分隔符前面或者后面的字符串
        /// </summary>
        /// <param name="sourceStr">字符串</param>
        /// <param name="fixedIndex">固定分隔符index</param>
        /// <param name="isBefor">true 获取前面一段字符串 false 获取后面的一段字符串</param>
        public static string GetPartStringByFixedIndex(string sourceStr, int fixedIndex, bool isBefor)
        {
            // A zero or negative index returns the source unchanged.
            string targetStr = sourceStr;

            if (fixedIndex <= 0)
            {
                return targetStr;
            }

            // Strings shorter than fixedIndex are returned whole. Otherwise "before" takes the
            // first fixedIndex characters, while "after" starts at fixedIndex - 1, so that
            // character appears in both parts. For "ABCDE" and 2, before is "AB" and after is
            // "BCDE".
            if (sourceStr.Length >= fixedIndex)
            {
                targetStr = isBefor ? targetStr.Substring(0, fixedIndex) : targetStr.Substring(fixedIndex - 1);
            }

            return targetStr;
        }
        #endregion

        #region 拼接SQL.IN类型的条件参数
        /// <summary>
        /// 拼接IN类型的参数
        /// </summary>
        public static string GetSqlIn(IEnumerable<string> s)
        {
            // Each single quote is doubled before Utility.Flatted is called with "','" (so O'B
            // becomes O''B); this method adds no outer quotes of its own.
            return Utility.Flatted(s?.Select(v => v?.Replace("'", "''")), "','");
        }

        /// <summary>
        /// 拼接IN类型的参数
        /// </summary>
        public static string GetSqlIn(IEnumerable<int> s)
        {
            // The ints are turned into text and sent through the number variant, so they get no
            // quoting; a null sequence throws.
            return GetSqlNumberIn(s.Select(n => n.ToString()));
        }

        /// <summary>
        /// 拼接IN类型的参数
        /// </summary>
        public static string GetSqlNumberIn(IEnumerable<string> s)
        {
            // The values are passed as they stand, with no escaping and no quoting, so callers
            // must supply numeric text.
            return Utility.Flatted(s, ",");
        }
        #endregion

        #region 特出字符串处理
        public static string SpecStrMethod(string sql)
        {
            // Comma-separated pieces have line breaks removed and are trimmed, then joined again,
            // and one trailing semicolon is removed. " a ,\r\n b,c;" becomes "a,b,c". Empty
            // entries between adjacent commas are dropped, but a whitespace-only entry remains, so
            // "a, ,b" gives "a,,b".
            var data = sql.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

            string newStrs = string.Join(",", data.Select(s => s.Replace(Environment.NewLine, string.Empty).Trim()).ToArray()).Replace(Environment.NewLine, string.Empty).Trim();

            if (newStrs.EndsWith(";"))
            {
                newStrs = newStrs.Substring(0, newStrs.Length - 1);
            }

            return newStrs.Trim();
        }
        #endregion

        #region 
        /// <summary>
        /// 根据传入的Exception对象,生成一个SyncResult对象实例
        /// </summary>
        public static SyncResult BuildSyncResult(Exception ex)
        {
            // No exception means success, so the result is IS_OK "Y" with no message.
            if (ex == null)
            {
                return new SyncResult { IS_OK = "Y" };
            }

            else
            {
                // For an exception that is not a BusinessException, the code is null and only the
                // message is kept.
                BusinessException bzEx = ex as BusinessException;

                SyncResult result = new SyncResult
                {
                    IS_OK = "N",
                    ERROR_MSG = ex.Message,
                    ERROR_MSG_CODE = bzEx?.MesssageCode,
                };

                return result;
            }
        }
        #endregion
        #region 连接字符串
        /// <summary>
        /// 连接字符串
        /// </summary>
        public static string ConcatStr(string orgStr, char splitStr, int length, bool isdistinct, params string[] arrystrs)
        {
            // Null or empty items are skipped, and the first non-empty item becomes the start when
            // orgStr is empty. With isdistinct, an item is left out if it already equals one of
            // orgStr's pieces. For "A,B" with ',' and items "B" and "C", the result is "A,B,C".
            if (arrystrs != null && arrystrs.Length > 0)
            {
                foreach (string sstr in arrystrs)
                {
                    if (string.IsNullOrEmpty(sstr))
                        continue;

                    if (string.IsNullOrEmpty(orgStr))
                        orgStr = sstr;
                    else
                    {
                        if (isdistinct)
                        {
                            if (!orgStr.Split(splitStr).Contains(sstr))
                                orgStr = string.Format("{0}{1}{2}", orgStr, splitStr, sstr);
                        }
                        else
                            orgStr = string.Format("{0}{1}{2}", orgStr, splitStr, sstr);
                    }
                }
            }

            // The result is cut to length characters even in the middle of an item, so "A,B,C"
            // with length 4 gives "A,B,". A non-null orgStr with a negative length makes Substring
            // throw.
            if (orgStr != null && orgStr.Length > length)
                orgStr = orgStr.Substring(0, length);

            return orgStr;
        }
        #endregion

        #region Base64解密

        /// <param name="base64Str">密文</param>
        /// <param name="character">指定编码去解密,一般使用UTF-8或者默认</param>
        public static string Base64Decode(string base64Str, string character = "utf-8")
        {
            // Invalid Base64 throws FormatException, and an unknown encoding name makes
            // GetEncoding throw.
            byte[] resultByte = Convert.FromBase64String(base64Str);

            string result = Encoding.GetEncoding(character).GetString(resultByte);

            return result;
        }

        #endregion

        #region 获取对象里的值不为null的属性
        /// <summary>
        /// 获取对象里的值不为NULL的属性
        /// </summary>
        /// <param name="lot">对象</param>
        /// <param name="isIncludeStringEmpty">除去null之外是否包含 string.Empty</param>
        /// <param name="propNames">要取哪些属性名</param>
        public static List<string> GetValueFields<T>(T lot, bool isIncludeStringEmpty = false, params string[] propNames) where T : class
        {
            // A null object yields an empty list.
            var result = new List<string>();

            if (lot != null)
            {
                PropertyInfo[] allProps = lot.GetType().GetProperties();

                // When names are given, the output follows their order, unknown names are ignored,
                // and a repeated name is listed again. Otherwise all properties of the runtime
                // type are used.
                if (propNames != null && propNames.Length > 0)
                {
                    allProps = allProps.Where(w => propNames.Contains(w.Name)).ToArray();
                }
                else
                {
                    propNames = allProps.Select(n => n.Name).ToArray();
                }

                foreach (var propName in propNames)
                {
                    var prop = allProps.FirstOrDefault(n => n.Name == propName);
                    if (prop != null)
                    {
                        var val = prop.GetValue(lot);
                        if (val != null)
                        {
                            // Non-null non-string values are always listed. An empty string is
                            // listed only when isIncludeStringEmpty is true, while a null value
                            // never is.
                            if (Utility.IsString(prop.PropertyType) && string.IsNullOrEmpty(val.ToString()))
                            {   //如果不为null但是是一个空字符串
                                if (isIncludeStringEmpty)
                                {
                                    result.Add(prop.Name);
                                }
                            }
                            else
                            {
                                result.Add(prop.Name);
                            }
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region 获取对象里的值不为null的值
        /// <summary>
        /// 获取对象里的值不为NULL的属性值
        /// </summary>
        /// <param name="lot">对象</param>
        /// <param name="propNames">要取哪些属性名</param>
        public static List<string> GetFieldValues<T>(T lot, params string[] propNames) where T : class
        {
            // The properties are chosen and ordered as in GetValueFields, but this method returns
            // values instead of names.
            var result = new List<string>();
            if (lot != null)
            {
                var allProps = lot.GetType().GetProperties();
                if (propNames != null && propNames.Length > 0)
                {
                    allProps = allProps.Where(w => propNames.Contains(w.Name)).ToArray();
                }
                else
                {
                    propNames = allProps.Select(n => n.Name).ToArray();
                }
                foreach (var propName in propNames)
                {
                    var prop = allProps.FirstOrDefault(n => n.Name == propName);
                    if (prop != null)
                    {
                        var val = prop.GetValue(lot);
                        if (val != null)
                        {
                            // Null values and empty strings are skipped. Other values are kept as
                            // Convert.ToString text, which formats them with the current culture.
                            if (!Utility.IsString(prop.PropertyType) || !string.IsNullOrEmpty(Convert.ToString(val)))
                            {
                                result.Add(Convert.ToString(val));
                            }
                        }
                    }
                }
            }
            return result;
        }
        #endregion

        #region 判断集合对象的某个属性是否存在相同的值
        /// <summary>
        /// 判断集合对象的某个属性是否存在相同的值
        /// </summary>
        public static List<string> CheckObjectIsSameValue<T>(List<T> data, List<string> filedNames) where T : new()
        {
            // A name is returned when its property holds at least two different values across the
            // list. Rows with QTY 1 and 2 list QTY, while all rows at 1 do not. An empty list
            // reports nothing, and a null data or filedNames throws.
            var result = new List<string>();

            // Properties come from the declared type T and are matched by exact name.
            var allprops = typeof(T).GetProperties().Where(n => filedNames.Contains(n.Name)).ToArray();

            foreach (var property in allprops)
            {
                // Grouping uses each value's Equals, so boxed numbers compare by value and null
                // values fall into one group.
                var isexName = data.GroupBy(i => property.GetValue(i))?.Count();

                if (isexName > 1)
                {
                    result.Add(property.Name);
                }
            }

            return result;
        }
        #endregion
    }
}
