/*
 * Static and instance helpers shared by the warehouse services, covering five areas: import
 * settings, reflection-based value reading and copying, search-condition rewriting, package
 * quantities, and running raw SQL into a DataTable. The import path loads an import_setting with
 * its detail rows, and those rows drive both record lookup in the generic GetImportSetting and
 * field-level permission checks in CheckUpdateData. Per-table warehouse field settings are cached
 * under a key built from the login user's TTID and the upper-cased table name. On a cache miss
 * they are fetched from BaseInfoServiceProxy and written back, and that list decides which DTO
 * values MapDataByWhFieldSetting copies onto a model. Several helpers, including
 * ConvertStatusSearch, ConvertMultiSelect and SetTableName, change the passed search parameters or
 * conditions in place instead of returning copies.
 */
using Autofac.Builder;
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.FrameWorkCore.WebUI.DTO;
using Quantum.FrameWorkCore.WebUI.Model;
using SCM.Configration.DTO.Edit;
using SCM.Contract.Configration.IService.Proxy;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Splits operation as "type|template" and loads the matching setting with its detail rows
        /// attached, or returns null when no setting matches. Only the first two segments are used.
        /// Without a "|" both keys stay empty strings, so the lookup is for a setting with empty
        /// type and template.
        /// </summary>
        public static import_setting GetImportSetting(CrudRepository<import_setting> _importsettingCrud, CrudRepository<import_setting_detail> _importsettingdetailCrud, string operation)
        {
            List<import_setting_detail> importsettingdetail = null;
            string templateID = string.Empty;
            string typeName = string.Empty;
            if (operation.Contains("|"))
            {
                var values = operation.Split('|');
                typeName = values[0];
                templateID = values[1];
            }

            var importsetting = _importsettingCrud.Get(q => q.IMPORT_TYPE == typeName && q.IMPORT_TEMPLATE_ID == templateID);
            if (importsetting != null)
            {
                // Detail rows are filtered by template as well as setting id, so a setting sees
                // only the rows for its own template.
                importsettingdetail = _importsettingdetailCrud.GetByQuery(q => q.IMPORT_SETTING_ID == importsetting.IMPORT_SETTING_ID && q.IMPORT_TEMPLATE_ID == templateID, true).ToList();
                importsetting.import_setting_detail = importsettingdetail;
            }

            return importsetting;
        }

        /// <summary>
        /// 构造的时间区间条件（业务里经常用此方法构造开始日期结束日期的区间搜索）
        /// </summary>
        /// <param name="name">字段名</param>
        /// <param name="date">日期</param>
        /// <returns></returns>
        public static List<ConditionItem> BuildDateRangeConditionItems(string name, DateTime? date)
        {
            // A missing date adds no condition at all, so the search is not restricted on this
            // field.
            if (!date.HasValue)
            {
                return new List<ConditionItem>();
            }
            else
            {
                // Builds a half-open one-day range: for a date D at midnight the conditions are
                // Field >= D and Field < D+1 day, so any time on day D matches. A date that
                // carries a time of day shifts the whole window by that time.
                return new List<ConditionItem>() {
            new ConditionItem { Field = name ,Value = date, Method = QueryMethod.GreaterThanOrEqual},
            new ConditionItem { Field = name, Value= date.Value.AddDays(1), Method= QueryMethod.LessThan}
        };
            }
        }

        /// <summary>
        /// Reads a property as a string; see the two-type overload for the null and
        /// missing-property rules.
        /// </summary>
        public static string GetValue<T>(T obj, string field) where T : class
        {
            return GetValue<T, string>(obj, field);
        }

        /// <summary>
        /// Returns default(R) when obj is null, the property is not found or its value is null.
        /// Otherwise it converts the value with Convert.ChangeType, so an int 5 read as string
        /// gives "5". A value that cannot convert to R throws.
        /// </summary>
        public static R GetValue<T, R>(T obj, string field) where T : class
        {
            if (obj == null)
            {
                return default(R);
            }
            // The property is looked up on the static type T, not on the runtime type of obj, so
            // properties declared only on a derived class are not found.
            PropertyInfo property = ReflectionTool.GetPropertyInfoFromCache(typeof(T), field);
            if (property == default(PropertyInfo))
            {
                return default(R);
            }
            var value = property.GetValue(obj);
            if (value == null)
            {
                return default(R);
            }
            return (R)Convert.ChangeType(value, typeof(R));
        }

        /// <summary>
        /// 动态调用对象的某一方法
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target">对象</param>
        /// <param name="methodName">方法名称</param>
        /// <param name="parameters">参数列表</param>
        public static void Invoke<T>(T target, string methodName, params object[] parameters) where T : class
        {
            // The lookup ignores case and covers public instance methods only. If several
            // overloads share the name, GetMethod throws instead of choosing one.
            MethodInfo method = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (method == default(MethodInfo))
            {
                throw new BusinessException(string.Format(C.R("Common_000006"), target.GetType().Name, methodName));
            }
            method.Invoke(target, parameters);
        }

        /// <summary>
        /// 获取当前版本
        /// </summary>
        /// <returns></returns>
        public static DateTime GetVersion()
        {
            // The "version" is just the current local clock time, so every call returns a new
            // value.
            return DateTime.Now;
        }

        /// <summary>
        /// Turns a value into display text. Null gives an empty string, and so does a DateTime
        /// whose year is 0001 (the default DateTime). Any other date is formatted through the
        /// ToDateTime extension with "-" and ":" separators, and everything else uses ToString.
        /// </summary>
        public static string GetFormatValue(object piValue)
        {
            string rValue = null;
            if (piValue == null)
            {
                return string.Empty;
            }
            //如果是日期则格式化如下显示 yyyy-MM-dd 23:59:59
            if (piValue.GetType().GetUnNullableType() == typeof(DateTime))
            {
                if (DateTime.Parse(piValue.ToString()).ToString("yyyy") != "0001")
                {
                    rValue = Convert.ToDateTime(piValue).ToDateTime("-", ":");
                }
                else
                {
                    rValue = string.Empty;
                }
            }
            else
            {
                rValue = piValue?.ToString();
            }
            return rValue;
        }

        /// <summary>
        /// Compares two values loosely. Null and empty string count as equal, and so do two nulls.
        /// Values whose types both fall in one numeric, date or boolean category are compared after
        /// conversion to that category. All other pairs are compared as strings.
        /// </summary>
        public static bool IsSameVal(object orgVal, object currVal)
        {
            if (orgVal == null || currVal == null)
            {
                if (orgVal == null && currVal == null) return true;
                return string.IsNullOrEmpty(Convert.ToString(orgVal)) && string.IsNullOrEmpty(Convert.ToString(currVal));
            }
            var orgType = orgVal.GetType();
            var currType = currVal.GetType();
            // The decimal check comes first, so two values that Utility treats as decimals are
            // compared by exact decimal value before the integer branch is tried.
            if (Utility.IsDecimal(orgType) && Utility.IsDecimal(currType))
            {
                return Convert.ToDecimal(orgVal) == Convert.ToDecimal(currVal);
            }
            else if (Utility.IsInteger(orgType) && Utility.IsInteger(currType))
            {
                // Both integer values are converted to Int32 before comparing.
                return Convert.ToInt32(orgVal) == Convert.ToInt32(currVal);
            }
            else if (Utility.IsDateTime(orgType) && Utility.IsDateTime(currType))
            {
                return Convert.ToDateTime(orgVal) == Convert.ToDateTime(currVal);
            }
            else if (Utility.IsBoolean(orgType) && Utility.IsBoolean(currType))
            {
                return Convert.ToBoolean(orgVal) == Convert.ToBoolean(currVal);
            }

            return Convert.ToString(orgVal) == Convert.ToString(currVal);
        }

        /// <summary>
        /// 设置条件的表名别名
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="conditions">条件</param>
        public static void SetTableName(string tableName, List<ConditionItem> conditions)
        {
            // Upper-cases only the alias, not the field. Alias "a" and field "NAME" give "A.NAME",
            // and calling this twice on the same list prefixes twice.
            if (string.IsNullOrEmpty(tableName)) return;
            tableName = tableName.ToUpper();
            foreach (var condition in conditions)
            {
                condition.Field = tableName + "." + condition.Field;
            }
        }

        /// <summary>
        /// Plain negation of IsSameVal, with the same null, empty-string and type-category rules.
        /// </summary>
        public static bool IsDifferentVal(object orgVal, object currVal)
        {
            return !IsSameVal(orgVal, currVal);
        }

        /// <summary>
        /// Rewrites the search in place so display fields ending in "_DESC" are queried and sorted
        /// through the matching "_SC" field, for example STATUS_DESC becomes STATUS_SC.
        /// </summary>
        public static void ConvertStatusSearch(SearchParameters searchParameters)
        {
            // Condition fields are rewritten only when they end with "_DESC". The sort field and
            // direction below are replaced wherever "_DESC" occurs in them.
            foreach (var n in searchParameters.QueryModel.Items.Where(n => n.Field.EndsWith("_DESC")))
            {
                n.Field = n.Field.Replace("_DESC", "_SC");
            }
            if (searchParameters.PageInfo != null)
            {
                if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortDirection))
                    searchParameters.PageInfo.SortDirection = searchParameters.PageInfo.SortDirection.Replace("_DESC", "_SC");
                if (!string.IsNullOrEmpty(searchParameters.PageInfo.SortField))
                    searchParameters.PageInfo.SortField = searchParameters.PageInfo.SortField.Replace("_DESC", "_SC");
            }
        }

        /// <summary>
        /// 若没有新增权限 不可新增
        /// 若没有修改权限 将不能修改的字段恢复
        /// </summary>
        public static object CheckUpdateData(string checktype, import_setting importsetting, object item = null, object model = null)
        {
            // With no import setting, both inserts and updates pass unchecked and item comes back
            // unchanged.
            if (importsetting == null)
            {
                return item;
            }

            // Any checktype other than "INSERT" is treated as an update.
            if (checktype == "INSERT")
            {
                if (importsetting.IS_INSERT_DATA != "Y")
                    throw new Exception(C.R("Common_000007"));
            }
            else
            {
                if (importsetting?.IS_UPDATE_DATA != "Y")
                    throw new Exception(C.R("Common_000008"));

                // Properties come from item's runtime type and are read from model, so model must
                // expose the same properties. If the setting has no detail rows, no field is
                // restored.
                PropertyInfo[] Properties = item.GetType().GetProperties();
                if (importsetting.import_setting_detail != null && importsetting.import_setting_detail.Count > 0)
                {
                    var query = importsetting.import_setting_detail.Where(s => s.IS_IMPORT == "Y");
                    foreach (var itemprop in Properties)
                    {
                        // Only imported detail rows count. A property without one is always
                        // overwritten from model.
                        import_setting_detail importsettingdetail = query.FirstOrDefault(f => f.FIELD_ID == itemprop.Name);
                        //没有找到字段则把models的数据赋给数据库值进行修改
                        if (importsettingdetail == null)
                        {
                            var val = itemprop.GetValue(model);
                            if (itemprop.SetMethod != default(MethodInfo))
                            {
                                itemprop.SetValue(item, val);
                            }
                        }
                        else if (importsettingdetail.IS_UPDATE_DATA != "Y" && !(itemprop == default(PropertyInfo)))
                        {
                            var val = itemprop.GetValue(model);
                            if (val != null && val.ToString() != "" && itemprop.SetMethod != default(MethodInfo))
                            {
                                itemprop.SetValue(item, val);
                            }
                        }
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// 当查询参数为数组ID的时候，创建多选下拉 会解析NON_COMPLIANCE_REASON_IDS  和其他处理不一致，需要对字段进行排除
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="fields">需要排除的字段</param>
        public static void ConvertMultiSelect(SearchParameters searchParameters, params string[] fields)
        {
            // Switches a condition to In only when its field ends in "_ID" (case-insensitive), is
            // not in the excluded list, and holds a List<string> with two or more entries. A
            // single-entry list keeps its original method.
            foreach (var n in searchParameters.QueryModel.Items.Where(n => !fields.Contains(n.Field) && n.Field.ToUpper().EndsWith("_ID")
                                                                          && n.Value != null && n.Value is List<string> && (n.Value as List<string>).Count > 1))
            {
                n.Method = QueryMethod.In;
            }
        }

        /// <summary>
        /// Collapses every successful result into one entry. The list is changed in place: [Y a, N
        /// b, Y c] becomes [N b, Y] with the kept success's DATA_ID cleared. Failures keep their
        /// order and the merged success moves to the end.
        /// </summary>
        public static List<SyncResult> MergeSucceedResult(List<SyncResult> processResult)
        {
            if (processResult.Count == 0)
            {
                return processResult;
            }
            var succeedResult = processResult.FirstOrDefault(n => n.IS_OK == "Y");
            if (succeedResult != null)
            {
                succeedResult.DATA_ID = null;
                processResult.RemoveAll(n => n.IS_OK == "Y");
                processResult.Add(succeedResult);
            }
            return processResult;
        }

        /// <summary>
        /// 处理逻辑是否成功，以及异常提示信息
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string GetImportError(object obj)
        {
            // Expects obj to be a List<object> and returns the text of its second element.
            return (obj as List<object>)[1].ToString();
        }

        /// <summary>
        /// 字段说明：参考表WH_FIELD_SETTING_MASTER,WH_FIELD_SETTING_DETAIL
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <param name="model"></param>
        /// <param name="TableName"></param>
        /// <param name="fieldType"></param>
        /// <returns></returns>
        public TModel MapDataByWhFieldSetting<TDTO, TModel>(TDTO Datadto, TModel model, string TableName, string fieldType) where TModel : new()
        {
            // Settings are cached per TTID and table as a serialized list, under the key TTID +
            // "_" + TABLE + "_FIELD_SETTING".
            var cache = CacheManager.GetCache();
            var loginUserInfo = UserContext.GetLoginUser();
            TableName = TableName.ToUpper();
            var cacheval = cache.Get<string>(loginUserInfo.TTID + "_" + TableName + "_FIELD_SETTING");
            var fieldSettingdetails = JsonConvert.DeserializeObject<List<WhFieldSettingDetailEditDTO>>(cacheval == null ? "" : cacheval);
            if (model == null)
            {
                model = new TModel();
            }

            // A cache miss, or a cached value that deserializes to null, loads from the proxy. An
            // empty result is cached as an empty list, so later calls skip the proxy.
            if (fieldSettingdetails == null)
            {
                fieldSettingdetails = BaseInfoServiceProxy.GetInstance().GetWhFieldSettingDetail(loginUserInfo.TTID, TableName);
                if (fieldSettingdetails == null)
                {
                    fieldSettingdetails = new List<WhFieldSettingDetailEditDTO>();
                }

                cache.Set<string>(loginUserInfo.TTID + "_" + TableName.ToUpper() + "_FIELD_SETTING", JsonConvert.JsonSerializer(fieldSettingdetails));
                LogEx.LogInfo($"wms1：缓存信息:缓存key：{loginUserInfo.TTID + "_" + TableName.ToUpper() + "_FIELD_SETTING"}，缓存值：{JsonConvert.JsonSerializer(fieldSettingdetails)},时间：{DateTime.Now}");
            }

            var type = Datadto.GetType();
            var type2 = model.GetType();
            // Model properties whose names match a DTO property marked with PrimaryKeyAttribute
            // are never overwritten, so the model's key stays as it was.
            var dtoprimarykeys = type.GetProperties().Where(a => a.GetCustomAttributeEx<PrimaryKeyAttribute>() != null).Select(n => n.Name).ToList();
            var props = ReflectionTool.GetPropertyInfosFromCache(type2);
            var field_types = new List<PropertyInfo>();
            foreach (var field in props)
            {
                if (dtoprimarykeys.Contains(field.Name))
                {
                    continue;
                }

                // A model field with no setting row is never copied, whatever the fieldType.
                var fieldsetting = fieldSettingdetails.FirstOrDefault(n => n.WH_FIELD_NAME == field.Name);       
                if (fieldsetting != null)
                {
                    // "SYNC" copies fields unless cover is forbidden, and "EDIT" copies fields
                    // unless editing is forbidden. Any other fieldType copies nothing, and the
                    // model comes back unchanged.
                    switch (fieldType)
                    {
                        case "SYNC":
                            if (fieldsetting.IS_FORBID_COVER != "Y")
                            {
                                field_types.Add(field);
                            }
                            break;
                        case "EDIT":
                            if (fieldsetting.IS_FORBID_EDIT != "Y")
                            {
                                field_types.Add(field);                          
                            }
                            break;
                    }
                }
            }

            foreach (PropertyInfo field_type in field_types)
            {
                // The value is taken from the DTO property with the same name. It is skipped when
                // the DTO has no such property, and it must be assignable to the model property's
                // type.
                var property = ReflectionTool.GetPropertyInfoFromCache(type, field_type.Name);
                if (property != default(PropertyInfo))
                {
                    field_type.SetValue(model, property.GetValue(Datadto, null));
                }
            }

            return model;
        }


        /// <summary>
        /// 获取仓库自定义表 字段配置
        /// </summary>
        /// <returns></returns>
        public static List<WhFieldSettingDetailEditDTO> GetWhFieldSettingDetails(string whTableName)
        {
            // Uses the same cache key and cache-miss rules as MapDataByWhFieldSetting, and returns
            // an empty list rather than null when nothing is configured.
            var cache = CacheManager.GetCache();
            var loginUserInfo = UserContext.GetLoginUser();
            whTableName = whTableName.ToUpper();

            var cacheval = cache.Get<string>(loginUserInfo.TTID + "_" + whTableName + "_FIELD_SETTING");
            var fieldSettingdetails = JsonConvert.DeserializeObject<List<WhFieldSettingDetailEditDTO>>(cacheval == null ? "" : cacheval);
            if (fieldSettingdetails == null)
            {
                fieldSettingdetails = BaseInfoServiceProxy.GetInstance().GetWhFieldSettingDetail(loginUserInfo.TTID, whTableName);
                if (fieldSettingdetails == null)
                {
                    fieldSettingdetails = new List<WhFieldSettingDetailEditDTO>();
                }

                cache.Set<string>(loginUserInfo.TTID + "_" + whTableName.ToUpper() + "_FIELD_SETTING", JsonConvert.JsonSerializer(fieldSettingdetails));
                LogEx.LogInfo($"wms2：缓存信息:缓存key：{loginUserInfo.TTID + "_" + whTableName.ToUpper() + "_FIELD_SETTING"}，缓存值：{JsonConvert.JsonSerializer(fieldSettingdetails)},时间：{DateTime.Now}");
            }

            return fieldSettingdetails;
        }

        /// <summary>
        /// 根据表和字段名称 获取表 字段配置
        /// </summary>
        /// <returns></returns>
        public static WhFieldSettingDetailEditDTO GetWhFieldSettingDetail(string whTableName, string fieldName)
        {
            // Returns the first setting whose WH_FIELD_NAME matches exactly, or null.
            return GetWhFieldSettingDetails(whTableName).FirstOrDefault(n => n.WH_FIELD_NAME == fieldName);    
        }

        /// <summary>
        /// 获取包装数量
        /// 取包装明细中与单位对应且大于0的包装数量
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public decimal GetPackQty(string uomid, List<pack_detail> packdetailList)
        {
            // Scans the pack rows in order and takes the first row whose UOM_ID matches and whose
            // PACK_QTY is above zero. Rows with a zero or negative quantity are passed over.
            decimal packqty = default(decimal);
            string currpackid = string.Empty;
            foreach (var packdetail in packdetailList)
            {
                currpackid=packdetail.PACK_ID;
                if (packdetail.UOM_ID == uomid)
                {
                    if (packdetail.PACK_QTY > default(decimal))
                    {
                        packqty = !string.IsNullOrEmpty(packdetail.PACK_QTY.ToString()) ? decimal.Parse(packdetail.PACK_QTY.ToString()) : decimal.Zero;
                        break;
                    }
                }
            }
            // Throws when no row qualifies, including for an empty list. The message carries the
            // PACK_ID of the last row examined, which is empty if the list was empty.
            if (packqty == decimal.Zero)
            {
                throw new Exception(C.R("包装")+":"+currpackid + ","+C.R("Common_000009"));
            }

            return packqty;
        }


        /// <summary>
        /// 根据包装和单位获取包装数量
        /// </summary>
        /// <param name="packid"></param>
        /// <param name="uomid"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public decimal GetPackQty(CrudRepository<pack_detail> _packdetailCrud, string packid, string uomid)
        {
            // Loads every detail row of the pack, then applies the unit rule of the list overload,
            // so it throws when the unit has no positive quantity.
            var packdetailList = _packdetailCrud.GetByQuery(q => q.PACK_ID == packid, true).ToList();
            return GetPackQty(uomid, packdetailList);
        }

        /// <summary>
        /// 商品包装明细中，包装角色对应的包装数量，
        /// </summary>
        /// <param name="_packdetailCrud"></param>
        /// <param name="packid"></param>
        /// <param name="packlevel"></param>
        /// <returns></returns>
        public static decimal GetPackQtyByPackLevel(CrudRepository<pack_detail> _packdetailCrud, string packid, string packlevel)
        {
            decimal packqty = 0;
            // Looks the row up by the composite key (pack id, pack level). A missing row gives 0
            // instead of an exception.
            var packdetail = _packdetailCrud.GetByID(packid, packlevel);
            if (packdetail != null)
            {
                packqty = GetDecValue(packdetail.PACK_QTY);
            }

            return packqty;
        }

        /// <summary>
        /// 是否全局仓库
        /// </summary>
        /// <returns></returns>
        public static bool IsGlobalWh(string whgid)
        {
            // Case-insensitive match against "GLOBAL"; null or empty ids are never global.
            return !string.IsNullOrEmpty(whgid) && "GLOBAL".Equals(whgid, StringComparison.OrdinalIgnoreCase);
        }

        public static DTO_WMS_WAREHOUSE_INFO GetGlobalWhInfo()
        {
            // Not logged in gives one error. Logged in but with no WH1 warehouse among the user's
            // allowed warehouses gives another.
            if (UserContext.IsLogin())
            {
                var whs = GetCheckWmsWareHousesRight(UserContext.GetLoginUser()).GetListWmsWareHouses();
                if (whs != null && whs.Any())
                {
                    //匿名（登录跳过）默认WH用户组一定存在WH1仓库
                    if (whs.Any(a => a.WH_ID.ToUpper() == "WH1"))
                    {
                        // WH1 is matched case-insensitively and the first match is returned.
                        return whs.First(w => w.WH_ID.ToUpper() == "WH1");
                    }
                }

                throw new BusinessException(C.R("Common_000010")); 
            }
            throw new BusinessException(C.R("Common_000011"));
        }

        /// <summary>
        /// 加载ImportSetting配置的字段信息
        /// 判断QueryModel中受配置是否存在`IS_PRIMARY_FIELD`
        /// 存在判断首主键后作为查询条件否则使用主键进行查询
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <typeparam name="TDTO">DTO类</typeparam>
        /// <param name="_TCrud"></param>
        /// <param name="importSetting"></param>
        /// <param name="objectdto">DTO类</param>
        /// <param name="Keys">主键领数组</param>
        /// <param name="query">上下文类比如`PICK_MODE`</param>
        /// <returns></returns>
        public static T GetImportSetting<T, TDTO>(CrudRepository<T> _TCrud, import_setting importSetting, TDTO objectdto, Object[] Keys, QueryModel query = null) where T : class, new()
        {
            // Finds the existing record for an imported DTO. With a setting, it filters on the
            // imported fields marked IS_PRIMARY_FIELD, falling back to imported IS_KEY_FIELD
            // fields when there are none. Without a setting, it reads by Keys.
            T item = new T();
            if (importSetting != null)
            {
                IEnumerable<import_setting_detail> importSettingDetails = importSetting.import_setting_detail.Where(d => d.IS_IMPORT.Equals("Y")
                                                                                                                             && d.IS_PRIMARY_FIELD.Equals("Y"));
                var parameter = new SearchParameters();

                if (importSettingDetails.Count() <= 0)
                {
                    importSettingDetails = importSetting.import_setting_detail.Where(d => d.IS_KEY_FIELD.Equals("Y") && d.IS_IMPORT.Equals("Y")).ToList();
                }

                // 拼接唯一索引查询条件
                foreach (var detail in importSettingDetails)
                {
                    // A detail row contributes a condition only when TDTO's full type name
                    // contains its IMPORT_SUB_TYPE. This lets one setting hold fields for several
                    // DTO types.
                    if (typeof(TDTO).ToString().Contains(detail.IMPORT_SUB_TYPE))
                    {
                        // FIELD_ID must name a public property on TDTO, and the DTO's value is
                        // used for an Equal condition.
                        PropertyInfo propertyInfo = typeof(TDTO).GetProperty(detail.FIELD_ID);
                        var val = propertyInfo.GetValue(objectdto);
                        parameter.QueryModel.Items.Add(new ConditionItem() { Field = detail.FIELD_ID, Method = QueryMethod.Equal, Value = propertyInfo.GetValue(objectdto) });
                    }
                }

                if (query != null)
                {
                    // Extra caller conditions, such as PICK_MODE, are appended after the key
                    // conditions.
                    parameter.QueryModel.Items.AddRange(query.Items);
                }

                // Takes the first row of the paged search. If no key conditions were added, only
                // the caller's extra conditions restrict it.
                item = _TCrud.GetByPage(parameter).FirstOrDefault();
            }
            else
            {
                item = _TCrud.GetByID(Keys);
            }

            return item;
        }

        /// <summary>
        /// 根据Key获取相应数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <typeparam name="TDTO"></typeparam>
        /// <param name="_TCrud"></param>
        /// <param name="Keys"></param>
        /// <returns></returns>
        public static T GetImportSettingByKeys<T, TDTO>(CrudRepository<T> _TCrud, Object[] Keys) where T : class, new()
        {
            // Reads purely by primary key values, with no import-setting lookup.
            return _TCrud.GetByID(Keys);
        }


        #region 处理`SQL`的方法


        /// <summary>
        /// 执行`SQL`并返回对应的数据集
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ExecSql"></param>
        /// <param name="istransaction"></param>
        /// <returns></returns>
        public static DataTable GetDataDt(Microsoft.EntityFrameworkCore.DbContext context, string ExecSql, bool istransaction = false)
        {
            // Empty SQL returns an empty table without touching the database.
            if (string.IsNullOrEmpty(ExecSql))
            {
                return new DataTable();
            }

            LogEx.LogInfo("GetDataDt:" + ExecSql);
            // The caller's connection is cloned and attached to a fresh scmwmsContext, so the
            // query runs on its own connection and leaves the caller's connection state alone.
            var oConnection = ConnectionManager.Clone(context.Database.GetDbConnection());
            SCM.WMS7.Model.Models.scmwmsContext storedb = new scmwmsContext();
            storedb.Connection = oConnection;
            var conn = storedb.Database.GetDbConnection();

            DataTable dt = new DataTable();
            try
            {
                if (conn.State != ConnectionState.Open)
                {
                    conn.Open();
                }

                using (System.Data.Common.DbCommand cmd = conn.CreateCommand())
                {
                    // 条件值中含反斜杠时进行转义
                    if (ExecSql.Contains("\\"))
                    {
                        // Takes the text after the last "WHERE" and splits it on "AND". The match
                        // is case-sensitive, so only upper-case keywords are recognised.
                        foreach (string item in ExecSql.Split(new string[] { "WHERE" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault().Split(new string[] { "AND" }, StringSplitOptions.RemoveEmptyEntries).ToList<string>())
                        {
                            var equalarr = item.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                            if (equalarr.Count > 1 && equalarr.LastOrDefault().Contains("\\"))
                            {
                                // In an "=" condition, each backslash becomes three. For example
                                // 'a\b' becomes 'a\\\b'. The replacement is applied to the whole
                                // SQL text, so identical text elsewhere is rewritten too.
                                var formatted = equalarr.LastOrDefault().Trim().Replace(@"\", @"\\\");
                                ExecSql = ExecSql.Replace(equalarr.LastOrDefault().Trim(), formatted);
                            }
                            var likearr = item.Split(new string[] { "LIKE" }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
                            if (likearr.Count > 1 && likearr.LastOrDefault().Contains("\\"))
                            {
                                // In a LIKE condition, each backslash becomes four instead of
                                // three.
                                var formatted = likearr.LastOrDefault().Trim().Replace(@"\", @"\\\\");
                                ExecSql = ExecSql.Replace(likearr.LastOrDefault().Trim(), formatted);
                            }
                        }
                    }
                    cmd.CommandText = ExecSql;
                    cmd.CommandType = CommandType.Text;
                    using (var reader = cmd.ExecuteReader())
                    {
                        // DataTable.Load reads every row from the reader into the table before the
                        // reader is disposed.
                        dt.Load(reader);
                    }
                }
            }
            finally
            {
                // The cloned connection is closed here and the temporary context is disposed.
                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                // Disposing the temporary context after closing ensures the cloned connection is
                // not left open even when the query throws.
                storedb.Dispose();
            }

            return dt;
        }

        #endregion
    }
}
