/*
 * Reflection-driven copying and defaulting of entity properties, plus decimal arithmetic helpers
 * that treat null as a neutral value. The property helpers match properties by name, or by name
 * pattern, at run time. MapLotAttribute and MapProperties copy values between two objects.
 * UpdateQty, SetDefaultQty, SetEmptyToNull and ConvertNULL change one object in place, choosing
 * properties by name fragments and type. GroupData collapses rows that share a key built from
 * chosen fields and sums decimal columns into one row per key. The only state kept across calls is
 * the dictionary a caller passes to GetDecReduceOnce.
 */
using System.Diagnostics.CodeAnalysis;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CommonEntity.SysDataEntity;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query.Common;
using SCM.WMS7.DTO.Query.Datamoving;
using SCM.WMS7.DTO.Query.Productinfo;
using SCM.WMS7.DTO.Query.Warehouse;
using SCM.WMS7.DTO.RuleModel;
using SCM.WMS7.Service.DataBase;
using SCM.WMS7.Service.Inbound;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Fills t2 from t1 without overwriting: a value is copied only when t2's property is null
        /// or whitespace and t1's is not. A null t2 is replaced by a new instance, so callers must
        /// use the returned object.
        /// </summary>
        public static T2 MapLotAttribute<T1, T2>(T1 t1, T2 t2) where T2 : new()
        {
            var inventorySkus = typeof(T1).GetProperties();
            var toInventorySkus = typeof(T2).GetProperties();
            if (t2 == null)
                t2 = new T2();
            foreach (var item in inventorySkus)
            {
                var itemName = item.Name;
                // Source properties whose names contain FROM_LOT_ATTR are never copied.
                if (itemName.Contains("FROM_LOT_ATTR"))
                    continue;
                // The target is the first property whose name is a substring of the source name,
                // so a source named A_LOT_ATTR1 would land in a target named LOT_ATTR1.
                var inventorySkuTo = toInventorySkus.FirstOrDefault(f => itemName.Contains(f.Name));
                if (inventorySkuTo != null)
                {
                    // Blankness is judged on ToString, so a non-string target such as a decimal 0
                    // reads as "0" and is kept.
                    if (inventorySkuTo.GetValue(t2, null) != null && inventorySkuTo.GetValue(t2, null)?.ToString().Trim() != "")
                        continue;
                    if (item.GetValue(t1, null) != null && item.GetValue(t1, null)?.ToString().Trim() != "")
                        inventorySkuTo.SetValue(t2, item.GetValue(t1, null));
                }
            }
            return t2;
        }

        /// <summary>
        /// 赋值
        /// </summary>          
        /// <typeparam name="TSource"></typeparam>
        /// <typeparam name="TTarget"></typeparam>
        /// <param name="sourceData"></param>
        /// <param name="targetData"></param>
        /// <param name="convertFields">key:Source,value:Target</param>
        /// <returns></returns>
        public static TTarget MapProperties<TSource, TTarget>(TSource sourceData,
            TTarget targetData, IDictionary<string, string> convertFields = null, bool setNullValue = true) where TTarget : new()
        {
            // A null target is replaced by a new instance, so callers must use the returned object
            // rather than their own reference.
            if (targetData == null)
            {
                targetData = new TTarget();
            }

            PropertyInfo[] sourceProperties = typeof(TSource).GetProperties();
            PropertyInfo[] targetProperties = typeof(TTarget).GetProperties();

            // With a map, only source properties named as keys are visited; map keys with no
            // matching source property are never used.
            if (convertFields != null && convertFields.Count > 0)
                sourceProperties = sourceProperties.Where(p => convertFields.Keys.Contains(p.Name)).ToArray();

            if (sourceProperties != null && sourceProperties.Length > 0)
            {
                foreach (PropertyInfo sourceProperty in sourceProperties)
                {
                    PropertyInfo targetProperty = null;

                    if (convertFields != null && convertFields.Count > 0)
                    {
                        // The target name comes from the map value, e.g. {"QTY":"PLAN_QTY"} copies
                        // source QTY into target PLAN_QTY; without a map, names must match
                        // exactly.
                        targetProperty = targetProperties.FirstOrDefault(p => convertFields[sourceProperty.Name] == p.Name);
                    }
                    else
                        targetProperty = targetProperties.FirstOrDefault(p => sourceProperty.Name == p.Name);

                    if (targetProperty != null)
                    {
                        var val = sourceProperty.GetValue(sourceData, null);
                        // When setNullValue is true every value is copied, nulls included;
                        // otherwise null values and values whose ToString is empty leave the
                        // target untouched.
                        if (setNullValue)
                            targetProperty.SetValue(targetData, val);
                        else if (val != null && !string.IsNullOrEmpty(val.ToString()))
                            targetProperty.SetValue(targetData, val);
                    }
                }
            }

            return targetData;
        }

        /// <summary>
        /// 设置字段数量
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t1"></param>
        /// <param name="qty"></param>
        /// <param name="KeywordFields"></param>
        public static void UpdateQty<T>(T t1, decimal qty, params string[] KeywordFields)
        {
            if (t1 == null)
                return;
            // Picks properties whose names start or end with any keyword, minus four
            // receipt-detail quantity names, e.g. keyword QTY selects RECEIVED_QTY and QTY_EACH
            // but not INBOUND_QTY. Every match is overwritten with qty whatever it held.
            var propertys = typeof(T).GetProperties().Where(w => KeywordFields.Any(a =>
                   (w.Name.StartsWith(a) || w.Name.EndsWith(a)) && w.Name != "INBOUND_QTY" && w.Name != "BEFORE_RECEIPT_QTY" // 特殊处理收货单明细中的字段，避免误更新字段
                   && w.Name != "INBOUND_QTY_DISPLAY" && w.Name != "ITF_INBOUND_QTY_DISPLAY")).ToArray();
            foreach (var property in propertys)
            {
                property.SetValue(t1, qty);
            }
        }

        /// <summary>
        /// 设置字段数量,当为null时设置成qty
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="t1"></param>
        /// <param name="qty"></param>
        /// <param name="KeywordFields"></param>
        public static void SetDefaultQty<T>(T t1, decimal qty, params string[] KeywordFields)
        {
            if (t1 == null)
                return;
            // Selection is the same as in UpdateQty, and each selected property is set to qty
            // regardless of its current value.
            var propertys = typeof(T).GetProperties().Where(w => KeywordFields.Any(a =>
                   (w.Name.StartsWith(a) || w.Name.EndsWith(a)) && w.Name != "INBOUND_QTY" && w.Name != "BEFORE_RECEIPT_QTY"
                   && w.Name != "INBOUND_QTY_DISPLAY" && w.Name != "ITF_INBOUND_QTY_DISPLAY")).ToArray();
            foreach (var property in propertys)
            {
                property.SetValue(t1, qty);
            }
        }

        /// <summary>
        /// Turns empty or whitespace-only string properties into null, skipping names listed in
        /// notFields; properties of other types are not touched.
        /// </summary>
        public static void SetEmptyToNull<T>(T t1, params string[] notFields)
        {
            if (t1 == null)
                return;
            var propertys = typeof(T).GetProperties().Where(w => w.PropertyType == typeof(string)).ToList();
            if (notFields.Length != 0)
            {
                propertys = propertys.Where(w => !notFields.Contains(w.Name)).ToList();
            }
            foreach (var property in propertys)
            {
                if (property.GetValue(t1, null) != null && property.GetValue(t1, null).ToString().Trim() == "")
                {
                    property.SetValue(t1, null);
                }
            }
        }

        public static T ConvertNULL<T>(T model, bool isInputLpnCase = true, bool autoConvertAllownull = false)
        {
            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            foreach (var property in properties)
            {
                // Properties marked AllowNull are left exactly as given, unless autoConvertAllownull.
                if (!autoConvertAllownull && property.GetCustomAttribute<AllowNullAttribute>() != null)
                {
                    continue;
                }

                // The following checks are not exclusive, so one property can be handled by
                // several of them. An int or int? whose name contains STATUS becomes 10 when it is
                // null or 0.
                if (property.PropertyType == typeof(int?) || property.PropertyType == typeof(int))
                {
                    if (property.Name.Contains("STATUS"))
                    {
                        var status = property.GetValue(model, null);
                        if (status == null || status.ToString() == "0")
                        {
                            property.SetValue(model, 10);
                        }
                    }
                }
                // Only a decimal? can read as null here, so a plain decimal property is never
                // changed.
                if (property.PropertyType == typeof(decimal?) || property.PropertyType == typeof(decimal))
                {
                    if (property.GetValue(model, null) == null)
                    {
                        property.SetValue(model, decimal.Zero);
                    }
                }

                // Flag-like string properties default to "N" only when null; an empty string is
                // kept.
                if (property.Name.StartsWith("IS_") || property.Name.Contains("EDI_SYNC"))
                {
                    if (property.PropertyType == typeof(string) && property.GetValue(model, null) == null)
                    {
                        property.SetValue(model, "N");
                    }
                }

                // LPN and case identifiers that are null or empty become "N/A" unless the caller
                // turns this off with isInputLpnCase.
                if (isInputLpnCase)
                {
                    if (property.Name.Contains("LPN_ID") && property.PropertyType == typeof(string))
                    {
                        var res = property.GetValue(model, null);
                        if (res == null || string.IsNullOrEmpty(res.ToString()))
                        {
                            property.SetValue(model, "N/A");
                        }
                    }
                    if (property.Name.Contains("CASE_ID") && property.PropertyType == typeof(string))
                    {
                        var res = property.GetValue(model, null);
                        if (res == null || string.IsNullOrEmpty(res.ToString()))
                        {
                            property.SetValue(model, "N/A");
                        }
                    }
                }
                // A null SKU_PROPERTY string becomes an empty string; an empty value stays as it
                // is.
                if (property.Name.Contains("SKU_PROPERTY") && property.PropertyType == typeof(string))
                {
                    var res = property.GetValue(model, null);
                    if (res == null || string.IsNullOrEmpty(res.ToString()))
                    {
                        property.SetValue(model, "");
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// 根据开始时间与结束时间去获得执行状态
        /// </summary>
        /// <param name="executeBeginDate"></param>
        /// <param name="executeEndDate"></param>
        /// <returns></returns>
        public static int GetProcessStatus(DateTime? executeBeginDate, DateTime? executeEndDate)
        {
            // The end date is checked first, so (null, someDate) gives Complete even without a
            // begin date.
            if (executeEndDate.HasValue)
                return ProcessStatus.Complete;
            if (executeBeginDate.HasValue)
                return ProcessStatus.Processing;
            return ProcessStatus.New;
        }

        /// <summary>
        /// 对集合类型分组后的属性值进行合并，解决合并WMS中存在相同储位、托盘、LOT、SKU明细记录，需要统计到一条记录上的交易情况
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <param name="groupFieldIds"></param>
        /// <param name="sumFieldIds"></param>
        /// <returns></returns>
        public static List<T> GroupData<T>(List<T> data, List<string> groupFieldIds, List<string> sumFieldIds = null) where T : class
        {
            // When there is nothing to group, the input list itself is returned, not a new list.
            if (data == null || data.Count == 0 || groupFieldIds == null || !groupFieldIds.Any())
                return data;

            List<T> result = new List<T>();
            var fields = groupFieldIds.ToArray();
            // The group key is what UtilityService.ResolveKeywordFields yields for the group
            // fields on each row. GroupBy keeps groups in order of first appearance.
            foreach (var lst in data.GroupBy(s => UtilityService.ResolveKeywordFields(fields, s)))
            {
                T rd = lst.First();
                // The first row of each group, mapped to a T, supplies every value that is not
                // summed.
                T t = WmsAutoMapper.Mapper.Map<T, T>(rd);
                if (sumFieldIds != null)
                {
                    foreach (var f in sumFieldIds)
                    {
                        var prop = typeof(T).GetProperty(f);
                        // Only names that exist on T and pass IsDecimal are summed; other names
                        // are ignored. For example, two rows with the same key and QTY 2 and 3
                        // give one row with QTY 5.
                        if (prop != null && prop.PropertyType.IsDecimal())
                        {
                            prop.SetValue(t, lst.Sum(s => (decimal)prop.GetValue(s)), null);
                        }
                    }
                }
                result.Add(t);
            }
            data = result;

            return data;
        }
        /// <summary>
        /// 对象上该属性的值不为空（非 null，也非空字符串）
        /// </summary>
        public static bool IsNotEmpty(object obj, System.Reflection.PropertyInfo property)
        {
            // Only a zero-length string counts as empty; whitespace strings and values such as 0
            // count as filled.
            var value = property.GetValue(obj);
            return value != null && !(value is string s && s.Length == 0);
        }

        /// <summary>
        /// 采用replace 替换allowquery的方式，解决LPN_ID=N/A情况下databasesave中使用sqlbulkcopy存储LPN_ID=N/A错误
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static bool CheckIsNull(string Value)
        {
            // Returns true for null or empty input, "N/A", numeric text that parses to zero (e.g.
            // "0.00"), and date-like text that parses to DateTime.MinValue (e.g. "0001-01-01").
            // Both parses use the current culture, and "1" gives false.
            decimal isZero = -1;
            DateTime isMin = DateTime.MinValue;
            if (string.IsNullOrEmpty(Value) || Value.Equals("N/A")
                || ((Value.Contains("00") || Value.Contains("0")) && decimal.TryParse(Value, out isZero) && isZero == 0)
                || ((Value.Contains("-") || Value.Contains("/") || Value.Contains(":")) && DateTime.TryParse(Value, out isMin) && isMin == DateTime.MinValue))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 防止.Value报错
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime GetDateTimeValue(DateTime? value)
        {
            // A null input yields default(DateTime), which equals DateTime.MinValue.
            if (value.HasValue)
            {
                return Convert.ToDateTime(value);
            }
            else
            {
                return new DateTime();
            }
        }
        /// <summary>
        /// 转换包装数量为null情况下的值
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static decimal ConverPackQty(decimal? val)
        {
            // 若包装数量为null则返回1， 用于前台计算相关
            return ((val == 0 || val == null) ? 1 : val.Value);
        }

        /// <summary>
        /// 防止.Value报错
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal GetDecValue(decimal? value)
        {
            if (value.HasValue)
            {
                return value.Value;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// 防止相加报错
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static decimal GetDecPlus(params decimal?[] values)
        {
            // Nulls count as zero, and an empty argument list yields 0.
            decimal resultDec = 0;
            foreach (var value in values)
            {
                resultDec += Convert.ToDecimal(value ?? 0);
            }
            return resultDec;
        }

        /// <summary>
        /// 防止相减报错
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static decimal GetDecReduce(params decimal?[] values)
        {
            // Subtracts every later value from the first; a null first value converts to 0. E.g.
            // (10, null, 3) gives 7.
            decimal resultDec = values.Any() ? Convert.ToDecimal(values[0]) : 0;
            for (int i = 1; i < values.Length; i++)
            {
                resultDec -= Convert.ToDecimal(values[i] ?? 0);
            }
            return resultDec;
        }

        /// <summary>
        /// Takes a total off a value once across the values that share a key: each value gives up at
        /// most its own amount, and what taken already holds for the key is not taken again. For
        /// example, a total of 4 over two values of 3 under one key leaves 0, then 2.
        /// </summary>
        public static decimal GetDecReduceOnce(Dictionary<string, decimal> taken, string key, decimal? value, decimal? total)
        {
            // The running amount for the key is kept in the caller's dictionary, so the same
            // dictionary must be passed for every value in one pass. The take is clamped to at
            // least 0; a null total therefore takes nothing and returns the value unchanged. Trace
            // with total 4 and values 3, 3: the first call takes 3 and returns 0, the second takes
            // 1 and returns 2.
            taken.TryGetValue(key, out decimal done);
            decimal take = Math.Max(0m, Math.Min(GetDecValue(total) - done, GetDecValue(value)));
            taken[key] = done + take;
            return GetDecReduce(value, take);
        }

        /// <summary>
        ///字符串防转泛型报错
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal ConverDecimal(string value, decimal decValue = 0)
        {
            // TryParse writes its out value in both outcomes, so unparseable or null text yields 0
            // whatever decValue was passed.
            decimal.TryParse(value, out decValue);
            return decValue;
        }

        /// <summary>
        /// 防止相除报错
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static decimal GetDecDivide(params decimal?[] values)
        {
            // Zero or null divisors are treated as 1 and so skipped, e.g. (10, 0, 2) gives 5. A
            // null first value gives 0.
            decimal resultDec = values.Any() ? Convert.ToDecimal(values[0]) : 0;
            for (int i = 1; i < values.Length; i++)
            {
                resultDec /= Convert.ToDecimal(values[i] == 0 || values[i] == null ? 1 : values[i]);
            }
            return resultDec;
        }

        /// <summary>
        /// 防止相乘报错
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static decimal GetDecMultiply(params decimal?[] values)
        {
            // Null factors count as 0, unlike in division, so any null later value makes the
            // product 0. An empty list also gives 0.
            decimal resultDec = values.Any() ? Convert.ToDecimal(values[0]) : 0;
            for (int i = 1; i < values.Length; i++)
            {
                resultDec *= Convert.ToDecimal(values[i] ?? 0);
            }
            return resultDec;
        }

        /// <summary>
        /// 将";"分隔的spotCheckResult拆分(例如：C:1;W:1) 
        /// </summary>
        /// <param name="samplingResult">分隔的spotCheckResult</param>
        /// <param name="exceptionType">取某一个代表的异常值</param>
        public static decimal GetSamplingExceptionQty(string samplingResult, string exceptionType)
        {
            // Sums the quantities of every segment whose type equals exceptionType exactly, so
            // "C:1;W:2;C:3" with "C" gives 4.
            decimal returnQty = 0;
            if (string.IsNullOrEmpty(samplingResult))
            {
                return returnQty;
            }

            string[] allTypeQty = samplingResult.Split(';');
            foreach (var typeQty in allTypeQty)
            {
                string[] typeAndQty = typeQty.Split(':');
                // Segments without exactly one colon are skipped, and an unparseable quantity adds
                // 0.
                if (typeAndQty.Length == 2 && exceptionType == typeAndQty[0])
                {
                    decimal spotQty = 0;
                    decimal.TryParse(typeAndQty[1], out spotQty);
                    returnQty = GetDecPlus(returnQty, spotQty);
                }
            }
            return returnQty;
        }
    }
}
