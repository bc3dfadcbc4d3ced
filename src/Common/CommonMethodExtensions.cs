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
        public static List<object> ThreadExecLimit<T>(this List<object> threadparams, bool IsList = true, int threadCount = 0) where T : class
            => CommonMethod.ThreadExecLimit<T>(threadparams, IsList, threadCount);

        public static global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters BuildKeyOrGroupSearchParameters<T>(this IEnumerable<T> data, Func<string, T, object> getValue, bool needGroup, params string[] fields)
            => CommonMethod.BuildKeyOrGroupSearchParameters(data, getValue, needGroup, fields);

        public static string JsonGenerateOperationFlowStatus(this string orderOperationFlow, int step, int processStatus)
            => CommonMethod.JsonGenerateOperationFlowStatus(orderOperationFlow, step, processStatus);

        public static decimal GetDecValue(this decimal? value) => CommonMethod.GetDecValue(value);

        public static decimal GetDecValue(this decimal value) => CommonMethod.GetDecValue(value);

        public static decimal GetDecValue(this int? value) => CommonMethod.GetDecValue(value);

        /// <summary>The value less each of the others (null counts as 0).</summary>
        public static decimal GetDecReduce(this decimal? value, params decimal?[] others) => CommonMethod.GetDecReduce(Prepend(value, others));

        public static decimal GetDecReduce(this decimal value, params decimal?[] others) => CommonMethod.GetDecReduce(Prepend(value, others));

        public static decimal GetDecReduce(this decimal?[] values) => CommonMethod.GetDecReduce(values);

        /// <summary>The value plus each of the others (null counts as 0).</summary>
        public static decimal GetDecPlus(this decimal? value, params decimal?[] others) => CommonMethod.GetDecPlus(Prepend(value, others));

        public static decimal GetDecPlus(this decimal?[] values) => CommonMethod.GetDecPlus(values);

        /// <summary>The value divided by each of the others.</summary>
        public static decimal GetDecDivide(this decimal? value, params decimal?[] others) => CommonMethod.GetDecDivide(Prepend(value, others));

        public static decimal GetDecDivide(this decimal value, params decimal?[] others) => CommonMethod.GetDecDivide(Prepend(value, others));

        public static decimal GetDecMultiply(this decimal?[] values) => CommonMethod.GetDecMultiply(values);

        public static decimal ConverDecimalByUserSetting(this decimal value, UserSetting settingtype) => CommonMethod.ConverDecimalByUserSetting(value, settingtype);

        public static DateTime GetDateTimeValue(this DateTime? value) => CommonMethod.GetDateTimeValue(value);

        public static T ConvertNULL<T>(this T model, bool isInputLpnCase = true, bool autoConvertAllownull = false) => CommonMethod.ConvertNULL(model, isInputLpnCase, autoConvertAllownull);

        public static string GetDBTableName(this string fieldName, params Type[] types) => CommonMethod.GetDBTableName(fieldName, types);

        public static List<string> GetValueFields<T>(this T lot, bool isIncludeStringEmpty = false, params string[] propNames) where T : class
            => CommonMethod.GetValueFields(lot, isIncludeStringEmpty, propNames);

        public static List<T> SetConvertDescription<T>(this List<T> data, IWmsWorkContext unity, string suffix = null, Dictionary<string, string> suffixDic = null) where T : class
            => CommonMethod.SetConvertDescription(data, unity, suffix, suffixDic);

        public static List<T> FetchAllData<T>(this IWmsWorkContext unity, List<global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem> conditions, string sortField, int pageSize = 1000, bool isNoTracking = false, string prefix = "") where T : class
            => CommonMethod.FetchAllData<T>(unity, conditions, sortField, pageSize, isNoTracking, prefix);

        public static T2 MapData<T1, T2>(this T1 t1, T2 t2, Dictionary<string, string> convertDic = null, string savetype = "", bool IsSavetypeForward = false, bool IsforceSavetype = false, bool NotNullUpdate = true, bool isZeroMap = false)
            where T2 : new()
            => CommonMethod.MapData(t1, t2, convertDic, savetype, IsSavetypeForward, IsforceSavetype, NotNullUpdate, isZeroMap);

        public static string GenerateUniqueKey<T>(this T obj, params string[] fields) where T : class => CommonMethod.GenerateUniqueKey(obj, fields);

        public static string GenerateUniqueKey(this string[] keyList) => CommonMethod.GenerateUniqueKey(keyList);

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
            var from = to == SCM.WMS7.DTO.Enum.NamedMethod.Underscore || to == SCM.WMS7.DTO.Enum.NamedMethod.Snake || to == SCM.WMS7.DTO.Enum.NamedMethod.Captain2
                ? SCM.WMS7.DTO.Enum.NamedMethod.Pascal : SCM.WMS7.DTO.Enum.NamedMethod.Snake;
            return Utility.MapField(name, from, to);
        }

        public static WHConfigQueryDTO GetConvertWhModel(this Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO whModel) => CommonMethod.GetConvertWhModel(whModel);

        private static decimal?[] Prepend(decimal? value, decimal?[] others)
        {
            return new[] { value }.Concat(others ?? Array.Empty<decimal?>()).ToArray();
        }
    }
}
