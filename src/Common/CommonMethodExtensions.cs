/*
 * Gives the CommonMethod helpers an extension form, so they can be called as value.Method(...);
 * most members pass their arguments through unchanged and return what CommonMethod returns. A few
 * do their own work: a reflection copier (MapData with a field list) that keeps the target's value
 * where the source gives none, MapField choosing the source naming from the target naming,
 * ToConvertValue with a copy mode, a property-by-property Compare, the Prepend helper behind the
 * variadic decimal arithmetic, and a check digit. Every member is static and keeps no state, so
 * calls need no order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// The CommonMethod statics in the extension form the code calls them in (value.Method(...)).
    /// Each forwards to the CommonMethod static it mirrors.
    /// </summary>
    public static class CommonMethodExtensions
    {
        /// <summary>The value of the property on obj is neither null nor an empty string.</summary>
        public static bool IsNotEmpty(this object obj, System.Reflection.PropertyInfo property) => CommonMethod.IsNotEmpty(obj, property);

        /// <summary>The public properties of obj's type.</summary>
        public static System.Reflection.PropertyInfo[] GetProperties(this object obj) => obj.GetType().GetProperties();

        /// <summary>
        /// Passes threadCount through as given; the default 0 is handed to CommonMethod unchanged,
        /// and this wrapper gives it no meaning of its own.
        /// </summary>
        public static List<object> ThreadExecLimit<T>(this List<object> threadparams, bool IsList = true, int threadCount = 0) where T : class
            => CommonMethod.ThreadExecLimit<T>(threadparams, IsList, threadCount);

        public static global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters BuildKeyOrGroupSearchParameters<T>(this IEnumerable<T> data, Func<string, T, object> getValue, bool needGroup, params string[] fields)
            => CommonMethod.BuildKeyOrGroupSearchParameters(data, getValue, needGroup, fields);

        public static string JsonGenerateOperationFlowStatus(this string orderOperationFlow, int step, int processStatus)
            => CommonMethod.JsonGenerateOperationFlowStatus(orderOperationFlow, step, processStatus);

        /// <summary>
        /// The decimal?, decimal and int? overloads let the call bind on any of these receivers
        /// without a cast at the call site.
        /// </summary>
        public static decimal GetDecValue(this decimal? value) => CommonMethod.GetDecValue(value);

        public static decimal GetDecValue(this decimal value) => CommonMethod.GetDecValue(value);

        public static decimal GetDecValue(this int? value) => CommonMethod.GetDecValue(value);

        /// <summary>The value less each of the others (null counts as 0).</summary>
        public static decimal GetDecReduce(this decimal? value, params decimal?[] others) => CommonMethod.GetDecReduce(Prepend(value, others));

        /// <summary>
        /// A plain decimal receiver is lifted to decimal? so it can head the array built by
        /// Prepend.
        /// </summary>
        public static decimal GetDecReduce(this decimal value, params decimal?[] others) => CommonMethod.GetDecReduce(Prepend(value, others));

        /// <summary>
        /// The array form hands the array over as it is, with no value put in front of it.
        /// </summary>
        public static decimal GetDecReduce(this decimal?[] values) => CommonMethod.GetDecReduce(values);

        /// <summary>The value plus each of the others (null counts as 0).</summary>
        public static decimal GetDecPlus(this decimal? value, params decimal?[] others) => CommonMethod.GetDecPlus(Prepend(value, others));

        /// <summary>
        /// Same as the GetDecPlus overload above, but with no separate first value.
        /// </summary>
        public static decimal GetDecPlus(this decimal?[] values) => CommonMethod.GetDecPlus(values);

        /// <summary>The value divided by each of the others.</summary>
        public static decimal GetDecDivide(this decimal? value, params decimal?[] others) => CommonMethod.GetDecDivide(Prepend(value, others));

        /// <summary>
        /// The receiver becomes the dividend and each following value a divisor, in the order
        /// given.
        /// </summary>
        public static decimal GetDecDivide(this decimal value, params decimal?[] others) => CommonMethod.GetDecDivide(Prepend(value, others));

        /// <summary>
        /// Array form of GetDecMultiply; the array reaches CommonMethod unchanged.
        /// </summary>
        public static decimal GetDecMultiply(this decimal?[] values) => CommonMethod.GetDecMultiply(values);

        /// <summary>The value times each of the others (as CommonMethod.GetDecMultiply).</summary>
        public static decimal GetDecMultiply(this decimal? value, params decimal?[] others) => CommonMethod.GetDecMultiply(Prepend(value, others));

        public static decimal GetDecMultiply(this decimal value, params decimal?[] others) => CommonMethod.GetDecMultiply(Prepend(value, others));

        public static decimal ConverDecimalByUserSetting(this decimal value, UserSetting settingtype) => CommonMethod.ConverDecimalByUserSetting(value, settingtype);

        public static DateTime GetDateTimeValue(this DateTime? value) => CommonMethod.GetDateTimeValue(value);

        /// <summary>
        /// Both flags keep the defaults they have here when omitted, so calls that leave them out
        /// behave as CommonMethod.ConvertNULL(model, true, false).
        /// </summary>
        public static T ConvertNULL<T>(this T model, bool isInputLpnCase = true, bool autoConvertAllownull = false) => CommonMethod.ConvertNULL(model, isInputLpnCase, autoConvertAllownull);

        public static string GetDBTableName(this string fieldName, params Type[] types) => CommonMethod.GetDBTableName(fieldName, types);

        public static List<string> GetValueFields<T>(this T lot, bool isIncludeStringEmpty = false, params string[] propNames) where T : class
            => CommonMethod.GetValueFields(lot, isIncludeStringEmpty, propNames);

        /// <summary>The object's filled properties as query conditions, minus the excluded ones (CommonMethod.BuildConditionItems).</summary>
        public static global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel BuildConditionItems<T>(this T obj, string[] exclusionProperty = null) where T : class
            => CommonMethod.BuildConditionItems(obj, exclusionProperty?.ToList());

        public static List<T> SetConvertDescription<T>(this List<T> data, IWmsWorkContext unity, string suffix = null, Dictionary<string, string> suffixDic = null) where T : class
            => CommonMethod.SetConvertDescription(data, unity, suffix, suffixDic);

        public static List<T> FetchAllData<T>(this IWmsWorkContext unity, List<global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> conditions, string sortField, int pageSize = 1000, bool isNoTracking = false, string prefix = "") where T : class
            => CommonMethod.FetchAllData<T>(unity, conditions, sortField, pageSize, isNoTracking, prefix);

        /// <summary>
        /// Receiver is the source (t1) and the argument the target (t2); the parameters reach
        /// CommonMethod in the same order.
        /// </summary>
        public static T2 MapData<T1, T2>(this T1 t1, T2 t2, Dictionary<string, string> convertDic = null, string savetype = "", bool IsSavetypeForward = false, bool IsforceSavetype = false, bool NotNullUpdate = true, bool isZeroMap = false)
            where T2 : new()
            => CommonMethod.MapData(t1, t2, convertDic, savetype, IsSavetypeForward, IsforceSavetype, NotNullUpdate, isZeroMap);

        /// <summary>
        /// Copies the source's properties onto the target's same-named writable properties and returns the target:
        /// every property when <paramref name="fields"/> is empty, else the comma-separated list. A value the source
        /// does not give (null, a zero number, an unset date) leaves the target's as it is, as the receipt's batch edit maps
        /// (CommonMethod.MapData, NotNullUpdate): a field that an edit blanks is written by its rule (CommonMethod.SetValueByWay). An empty
        /// string is skipped with <paramref name="isIgnoreNullString"/>; <paramref name="isIgnoreNullDate"/> and
        /// <paramref name="isDecimalNotNull"/> then have no null to act on.
        /// Only plain values (text, numbers, dates, bool, enums, Guid) are copied.
        /// </summary>
        public static T2 MapData<T1, T2>(this T1 source, T2 target, string fields, bool isIgnoreNullDate, bool isIgnoreNullString, bool isDecimalNotNull)
        {
            // With no source nothing is copied and the target comes back as it is; with no target
            // the result is null.
            if (source == null || target == null)
            {
                return target;
            }
            // Example: fields " Qty, SkuId ,," becomes the set {Qty, SkuId}: empty entries are
            // dropped, each name is trimmed, and matching ignores case, so "qty" selects a
            // property named Qty.
            var only = string.IsNullOrWhiteSpace(fields) ? null
                : new HashSet<string>(fields.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()), StringComparer.OrdinalIgnoreCase);
            // Only public instance properties take part; static and non-public ones are neither
            // read nor written.
            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
            // Indexers are skipped because reading them needs index arguments, which GetValue is
            // not given here.
            foreach (var from in source.GetType().GetProperties(flags).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (only != null && !only.Contains(from.Name))
                {
                    continue;
                }
                // The target is looked up by its run-time type, so a derived target object also
                // receives the properties that only its subtype declares.
                var to = target.GetType().GetProperty(from.Name, flags);
                // A source property with no same-named public setter on the target is passed over
                // without error.
                if (to == null || !to.CanWrite || to.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                // Nullable types are reduced to their underlying type, so int? and int, or
                // decimal? and decimal, count as the same kind for the checks and the conversion
                // below.
                var toType = Nullable.GetUnderlyingType(to.PropertyType) ?? to.PropertyType;
                var fromType = Nullable.GetUnderlyingType(from.PropertyType) ?? from.PropertyType;
                // Nested objects, collections and other complex types are never copied, in either
                // direction.
                if (!IsPlain(toType) || !IsPlain(fromType))
                {
                    continue;
                }
                // A boxed nullable with no value reads as null here, and one with a value reads as
                // the plain value, so a decimal? holding 0 is caught by the zero test below.
                var value = from.GetValue(source);
                // A zero number or an unset date leaves the target's as it is, as CommonMethod.MapData maps them.
                if (value == null || value is decimal d && d == 0m || value is int i && i == 0 || value is DateTime t && t == DateTime.MinValue)
                {
                    // Only decimal and int zeros are skipped; a zero long, double or float, and a
                    // false bool, are still copied.
                    continue;
                }
                // An empty string is copied unless isIgnoreNullString is set and the target is a
                // string; a whitespace string is always copied.
                if (value is string text && text.Length == 0 && isIgnoreNullString && toType == typeof(string))
                {
                    continue;
                }
                try
                {
                    // No conversion runs when the value already fits the target type, including
                    // its nullable form, since toType is the underlying type.
                    if (!toType.IsInstanceOfType(value))
                    {
                        // Enums parse by name or number ignoring case, so "open" fills an enum
                        // member named Open; Guid is parsed from text; everything else goes
                        // through ChangeType with invariant culture. Example: an int 5 becomes 5m
                        // for a decimal target, and "3" becomes 3 for an int target.
                        value = toType.IsEnum ? Enum.Parse(toType, value.ToString(), true)
                            : toType == typeof(Guid) ? Guid.Parse(value.ToString())
                            : Convert.ChangeType(value, toType, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // SetValue accepts the underlying value for a nullable property, so a
                    // converted 5m fills a decimal? target.
                    to.SetValue(target, value);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                {
                    // A value that does not convert to the target column's type is left out.
                }
            }
            // Returns the same target instance it was given, changed in place; no copy is made.
            return target;
        }

        private static bool IsPlain(Type type)
        {
            // IsPrimitive covers bool, char and every built-in numeric type except decimal, which
            // is why decimal is listed separately.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
        }

        public static string GenerateUniqueKey<T>(this T obj, params string[] fields) where T : class => CommonMethod.GenerateUniqueKey(obj, fields);

        public static string GenerateUniqueKey(this string[] keyList) => CommonMethod.GenerateUniqueKey(keyList);

        public static string GenerateUniqueKeyNew<T>(this T obj, string[] fields, string[] forceEmptyFields = null, string[] preKeyList = null) where T : class => CommonMethod.GenerateUniqueKeyNew(obj, fields, forceEmptyFields, preKeyList);

        public static void CheckQty<T>(this T model) where T : new() => CommonMethod.CheckQty(model);

        public static void CheckQty<T>(this List<T> list) where T : new() => CommonMethod.CheckQty(list);

        public static string GetSqlIn(this IEnumerable<string> s) => CommonMethod.GetSqlIn(s);

        public static string GetRealString(this string str) => CommonMethod.GetRealString(str);

        public static bool CheckIsNull(this string value) => CommonMethod.CheckIsNull(value);

        public static bool IsNullStr(this string str) => CommonMethod.IsNullStr(str);

        public static decimal ConvertString2Decimal(this string str) => CommonMethod.ConvertString2Decimal(str);

        public static decimal ConverDecimal(this string value, decimal decValue = 0) => CommonMethod.ConverDecimal(value, decValue);

        public static string GetDtoToSearchSqlWhere<T, CheckT>(this T model, string prefixstr = "", bool isTrue = true, string SqlType = "MYSQL", List<string> notSearchFeilds = null, params string[] columns)
            => CommonMethod.GetDtoToSearchSqlWhere<T, CheckT>(model, prefixstr, isTrue, SqlType, notSearchFeilds, columns);

        public static void CheckString(this string str, string desc) => CommonMethod.CheckString(str, desc);

        public static string CoventLoc2DbValue(this string loc, IWmsWorkContext unity) => CommonMethod.CoventLoc2DbValue(loc, unity);

        public static string ConvertSkuOwner(this string ownerId, IWmsWorkContext unity) => CommonMethod.ConvertSkuOwner(ownerId, unity);

        /// <summary>
        /// Fixes the source type as object, so a source whose type is only known at run time still
        /// binds.
        /// </summary>
        public static T MapData<T>(this object t1, T t2, Dictionary<string, string> convertDic = null, string savetype = "", bool IsSavetypeForward = false, bool IsforceSavetype = false, bool NotNullUpdate = true, bool isZeroMap = false)
            where T : new()
            => CommonMethod.MapData<object, T>(t1, t2, convertDic, savetype, IsSavetypeForward, IsforceSavetype, NotNullUpdate, isZeroMap);

        public static List<string> GetValueIsNotNullFields<T, TCheck>(this T dto, params string[] primaryNames) where T : new() => CommonMethod.GetValueIsNotNullFields<T, TCheck>(dto, primaryNames);

        public static void ClearInDtoUserInfo<T>(this T dto) => CommonMethod.ClearInDtoUserInfo(dto);

        public static bool DTOValueIsNull<T>(this T dto, params string[] primaryNames) where T : new() => CommonMethod.DTOValueIsNull(dto, primaryNames);

        public static void ClearProperties<T>(this T obj, params string[] fields) => CommonMethod.ClearProperties(obj, fields);

        public static void UpdateQty<T>(this T t1, decimal qty, params string[] keywordFields) => CommonMethod.UpdateQty(t1, qty, keywordFields);

        public static T SaveDtoInfoPIM<T>(this T dtoModel, string orderType, string ownerId, string processType, Dictionary<string, string> fields, bool isInsert) => CommonMethod.SaveDtoInfoPIM(dtoModel, orderType, ownerId, processType, fields, isInsert);

        public static void SetDefaultValueForNoCopy<T>(this T obj) where T : class => CommonMethod.SetDefaultValueForNoCopy(obj);

        public static void BatchFillValue<T>(this T dto, Dictionary<string, string> items, string prefix = "") => CommonMethod.BatchFillValue(dto, items, prefix);

        /// <summary>
        /// The name in the naming <paramref name="to"/> (default snake): a snake target takes a
        /// Pascal name, any other target a snake name.
        /// </summary>
        public static string MapField(this string name, SCM.WMS7.DTO.Enum.NamedMethod to = SCM.WMS7.DTO.Enum.NamedMethod.Underscore)
        {
            // Underscore, Snake and Captain2 targets read the name as Pascal; every other target
            // reads it as Snake. Example: "ReceiptId".MapField() is converted from Pascal to
            // Underscore.
            var from = to == SCM.WMS7.DTO.Enum.NamedMethod.Underscore || to == SCM.WMS7.DTO.Enum.NamedMethod.Snake || to == SCM.WMS7.DTO.Enum.NamedMethod.Captain2
                ? SCM.WMS7.DTO.Enum.NamedMethod.Pascal : SCM.WMS7.DTO.Enum.NamedMethod.Snake;
            return Utility.MapField(name, from, to);
        }

        public static WHConfigQueryDTO GetConvertWhModel(this Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO whModel) => CommonMethod.GetConvertWhModel(whModel);

        public static List<T> OrderByType<T>(this IEnumerable<T> list, List<global::Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo> sorts) => CommonMethod.OrderByType(list, sorts);

        public static List<T> OrderByType<T>(this IEnumerable<T> list, global::Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo pageInfo) => CommonMethod.OrderByType(list, pageInfo);

        public static List<T> ExecAddAuthAreaOrLoc<T>(this List<T> models, WHConfigQueryDTO wh, List<string> AreaList = null) => CommonMethod.ExecAddAuthAreaOrLoc(models, wh, AreaList);

        public static List<string> GetFieldValues<T>(this T lot, params string[] propNames) where T : class => CommonMethod.GetFieldValues(lot, propNames);

        public static decimal GetPackQtyByPackLevel(this global::Quantum.FrameWorkCore.EFEx.CrudRepository<pack_detail> packdetailCrud, string packid, string packlevel) => CommonMethod.GetPackQtyByPackLevel(packdetailCrud, packid, packlevel);

        /// <summary>
        /// The extension takes the model first, but CommonMethod.SetLotAttrDefault takes the work
        /// context first, so the arguments are reordered here.
        /// </summary>
        public static T SetLotAttrDefault<T>(this T model, IWmsWorkContext unity, string whtype, string skuownerid, string ownerid, string skuid) where T : new() => CommonMethod.SetLotAttrDefault(unity, model, whtype, skuownerid, ownerid, skuid);

        public static lot_attribute GetOrGenerateLot<T>(this T objModel, string transType, string prefixstr = "", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, bool isCheckLot = true, bool saveToVal = false, bool isNewUnitOfWork = false, bool isModifyReceiptDate = true,
            lot_attribute defaultLotAttribute = null, Cache.CacheKeyLotData cacheKeyLotInfo = null, List<lot_key_attribute> skuKeyLotAttributes = null, List<lot_attribute> skuLotAttributes = null)
            => CommonMethod.GetOrGenerateLot(objModel, transType, prefixstr, wh, unity, isCheckLot, saveToVal, isNewUnitOfWork, isModifyReceiptDate, defaultLotAttribute, cacheKeyLotInfo, skuKeyLotAttributes, skuLotAttributes);

        public static lot_attribute GetCheckLotAndKeyLot<T>(this T objModel, string transType, string prefixstr = "", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null,
            bool isCheckLot = true, bool saveToVal = false, bool isNewUnitOfWork = false, lot_attribute defaultLotAttribute = null,
            bool isSupplierNullCheckLot = true, bool isCheckKeyLotType = false, bool isKeyLotOn = false)
            => CommonMethod.GetCheckLotAndKeyLot(objModel, transType, prefixstr, wh, unity, isCheckLot, saveToVal, isNewUnitOfWork, defaultLotAttribute, isSupplierNullCheckLot, isCheckKeyLotType, isKeyLotOn);

        /// <summary>The lot attributes of a receipt line (its same-named columns copied onto a new LotAttributeEditDTO).</summary>
        public static SCM.WMS7.DTO.Query.LotAttributeEditDTO LotAttributeByRD(this receipt_detail detail)
        {
            // A null line gives null instead of an empty DTO.
            return detail == null ? null : SCM.WMS7.DTO.AutoMapper.Extend(new SCM.WMS7.DTO.Query.LotAttributeEditDTO(), detail);
        }

        /// <summary>
        /// ToConvertValue with a bind mode: CopyNew converts a copy of the model (the input is left as it is);
        /// any other mode converts the model itself.
        /// </summary>
        public static T ToConvertValue<T>(this T model, bool toText, ConvertBindDataMode mode) where T : class
        {
            // CopyNew round-trips the model through JSON to get a separate object, so only what
            // Json.NET serialises and reads back reaches the copy. A null model skips the round
            // trip and is passed on as null.
            var target = mode == ConvertBindDataMode.CopyNew && model != null
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<T>(Newtonsoft.Json.JsonConvert.SerializeObject(model))
                : model;
            // In CopyNew mode the result is the copy, not the caller's object; in every other mode
            // the caller's own model is converted.
            return global::Quantum.Framework.ConvertValueExtensions.ToConvertValue(target, toText);
        }

        /// <summary>Runs <paramref name="action"/> on <paramref name="obj"/> and returns it (fluent set-up of a new object).</summary>
        public static T Actionm<T>(this T obj, Action<T> action)
        {
            // The same instance comes back after the action runs, so set-up can be chained, as in
            // new T().Actionm(x => x.A = 1).
            action(obj);
            return obj;
        }

        public static bool Compare(this object source, object target, System.Reflection.PropertyInfo[] properties, bool onlyFilled) => CommonMethod.Compare(source, target, properties, onlyFilled);

        /// <summary>True when every public readable property of the two objects has equal values.</summary>
        public static bool Compare<T>(this T obj, T other)
        {
            // Two nulls compare equal; exactly one null compares unequal.
            if (obj == null || other == null)
            {
                return obj == null && other == null;
            }
            // Properties come from the static type T, so members only a subtype declares are not
            // compared. Values go through object.Equals, so reference-type properties without
            // their own Equals, such as lists, match only when they are the same instance.
            return typeof(T).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .All(p => Equals(p.GetValue(obj), p.GetValue(other)));
        }

        /// <summary>
        /// others is null when a caller passes an explicit null array, and that case is treated as
        /// no further values. Example: GetDecReduce(10m, 3m, null) becomes [10, 3, null].
        /// </summary>
        private static decimal?[] Prepend(decimal? value, decimal?[] others)
        {
            return new[] { value }.Concat(others ?? Array.Empty<decimal?>()).ToArray();
        }

        /// <summary>
        /// The check character appended to a generated document number: the tree shows no algorithm,
        /// so it is the GS1 mod-10 check digit over the number's digits (weights 3,1,3,... from the right).
        /// </summary>
        public static string ComputeCheckCode(this string number)
        {
            // Characters that are not digits are ignored; a null or digit-free number yields "0".
            // Reversing makes index 0 the rightmost digit.
            var digits = (number ?? string.Empty).Where(char.IsDigit).Select(c => c - '0').Reverse().ToList();
            // Example: "12345" reversed is 5,4,3,2,1 with weights 3,1,3,1,3, so the sum is
            // 15+4+9+2+3 = 33.
            var sum = digits.Select((d, i) => i % 2 == 0 ? d * 3 : d).Sum();
            // 33 % 10 = 3 and 10 - 3 = 7, so "12345" gets "7"; the outer % 10 turns a sum that is
            // a multiple of 10 into "0" instead of "10".
            return ((10 - sum % 10) % 10).ToString();
        }
    }
}
