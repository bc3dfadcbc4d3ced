/*
 * Provides static helpers for the warehouse services. They include guards that throw
 * BusinessException on missing input, builders that turn query conditions, rotation rules and
 * dates into SQL text, readers that parse JSON-valued system settings, and reflection routines
 * that copy or test property values. GetSqlWhere walks the conditions and hands each operator to
 * ConvertMethodToSql, which passes every value through EscapeSqlValue.
 * BuildSearchMatchNameConditions can fill the Prefix that GetSqlWhere writes before each field.
 * Warehouse configuration is loaded per TTID of the logged-in user and kept in the shared cache
 * for a day, so the warehouse helpers all need UserContext to return a login user.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using System.Text;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Enum;
using System.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.RoleManage.IService.Proxy;
using Quantum.FrameWorkCore.Cache;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.DynamicSearch.Model;

using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.DTO.Enum.SysModule;
using Module = SCM.WMS7.DTO.Enum.SysModule.Module;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 系统设置-订单和库存是否强制同步到API
        /// </summary>
        public static bool IsApiSyncTransData(IWmsWorkContext unity, string ownerId)
        {
            return CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10236", ownerId, false);
        }
        /// <summary>
        /// Matches the name exactly and case-sensitively through Type.GetProperty, which only sees
        /// public members. A null type or an empty name returns false instead of throwing.
        /// </summary>
        public static bool IsContainsField(System.Type model, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || model == null)
            {
                return false;
            }
            return model.GetProperty(fieldName) != null;
        }
        /// <summary>
        /// Throws BusinessException for null or empty text, with the message built from C.R of desc
        /// followed by C.R of "IS_NOT_NULL". Whitespace-only strings pass.
        /// </summary>
        public static void CheckString(string str, string desc)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new BusinessException(C.R(desc) + C.R("IS_NOT_NULL"));
            }
        }
        /// <summary>
        /// DateTime.MinValue is the default of an unassigned DateTime, so it is treated like null
        /// and raises the same error.
        /// </summary>
        public static void CheckDateTime(DateTime? date, string desc)
        {
            if (date == null || date == DateTime.MinValue)
            {
                throw new BusinessException(C.R(desc) + C.R("IS_NOT_NULL"));
            }
        }
        /// <summary>
        /// Applies the same rule as CheckString, so callers can use one name for both the string
        /// check and the date check.
        /// </summary>
        public static void CheckEmty(string str, string desc)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new BusinessException(C.R(desc) + C.R("IS_NOT_NULL"));
            }
        }
        public static void CheckEmty(DateTime? date, string desc)
        {
            if (date == null || date == DateTime.MinValue)
            {
                throw new BusinessException(C.R(desc) + C.R("IS_NOT_NULL"));
            }
        }

        /// <summary>
        /// Returns the cached public properties of T minus the seven system column names listed
        /// below. Names are compared exactly, so a property spelled in another case is kept.
        /// </summary>
        public static PropertyInfo[] GetBasicProperties<T>()
        {
            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            string[] sysFields = {
                                "CREATED_DATE",
                                "CREATED_BY",
                                "UPDATED_BY",
                                "UPDATED_DATE",
                                "WH_ID",
                                "TT_ID",
                                "GUID"
                                };
            return properties.Where(w => !sysFields.Contains(w.Name)).ToArray();
        }

        /// <summary>
        /// 获取下一个单据号
        /// </summary>
        /// <param name="lastNumber"></param>
        /// <param name="totalWidth"></param>
        /// <returns></returns>
        public static string GetSerialNumber(string lastNumber, int totalWidth)
        {
            // A null or empty last number starts the sequence at zero. The text must parse as an
            // Int32 or int.Parse throws. For example, "0041" with width 4 becomes 42 and returns
            // "0042", while "9999" returns "10000" because PadLeft never shortens.
            lastNumber = string.IsNullOrEmpty(lastNumber) ? "0" : lastNumber;
            int temp = int.Parse(lastNumber);
            temp++;
            return temp.ToString().PadLeft(totalWidth, '0');
        }

        /// <summary>
        /// Joins every condition with " and ", while conditions sharing an OrGroup are collected
        /// into one parenthesised " or " block placed where the group first appears. For example, A
        /// (no group), B and C (group g1) and D produce "A ... and (B ... or C ...) and D ...". An
        /// empty Items list gives an empty string.
        /// </summary>
        public static string GetSqlWhere(QueryModel query)
        {
            var whereSql = new StringBuilder();
            // Remembers which OrGroup names were already written, so later members of the same
            // group do not emit the block again.
            var step = new List<string>();

            foreach (var item in query.Items)
            {
                if (!string.IsNullOrEmpty(item.OrGroup))
                {
                    if (!step.Contains(item.OrGroup))
                    {
                        var groupSqlWhere = new StringBuilder();

                        // Rescans the whole list, so group members that come before or after the
                        // current item all land in the same block.
                        foreach (var groupItem in query.Items)
                        {
                            if (groupItem.OrGroup == item.OrGroup)
                            {
                                if (groupSqlWhere.Length > 0)
                                {
                                    groupSqlWhere.Append(" or ");
                                }
                                // A non-empty Prefix is written as "Prefix." before the field,
                                // which is how the alias set by BuildSearchMatchNameConditions
                                // reaches the SQL.
                                groupSqlWhere.Append($"{(string.IsNullOrEmpty(groupItem.Prefix) ? "" : groupItem.Prefix + ".")}{groupItem.Field} {ConvertMethodToSql(groupItem.Method, groupItem.Value)}");
                            }
                        }

                        if (whereSql.Length > 0)
                        {
                            whereSql.Append(" and ");
                        }
                        whereSql.Append($"({groupSqlWhere.ToString()})");

                        step.Add(item.OrGroup);
                    }
                }
                else
                {
                    if (whereSql.Length > 0)
                    {
                        whereSql.Append(" and ");
                    }
                    whereSql.Append($"{(string.IsNullOrEmpty(item.Prefix) ? "" : item.Prefix + ".")}{item.Field} {ConvertMethodToSql(item.Method, item.Value)}");
                }
            }

            return whereSql.ToString();
        }

        /// <summary>
        /// Maps a query method to the operator and quoted literal that follow the field name. Every
        /// value is wrapped in single quotes, so numbers and dates are also written as string
        /// literals. A null value interpolates as nothing, giving for example "like '%%'", except
        /// for Equal and NotEqual, which turn null into "is null" and "is not null". Methods not
        /// listed yield an empty fragment.
        /// </summary>
        static string ConvertMethodToSql(QueryMethod method, object value) {
            switch (method) {
                case QueryMethod.Contains:
                    return $"like '%{EscapeSqlValue(value)}%'";
                // The value must be a string array. Each element is escaped and quoted, so { "A",
                // "B" } becomes "in ('A','B')".
                case QueryMethod.ForeachIn:
                    return $"in ('{string.Join("','", (value as string[]).Select(s => EscapeSqlValue(s)))}')";
                case QueryMethod.NotContains:
                    return $"not like '%{EscapeSqlValue(value)}%'";
                case QueryMethod.GreatThan:
                    return $"> '{EscapeSqlValue(value)}'";
                case QueryMethod.GreatThanOrEqual:
                    return $">= '{EscapeSqlValue(value)}'";
                case QueryMethod.Equal:
                    if (value != null) 
                        return $"= '{EscapeSqlValue(value)}'";
                    return $"is null";
                case QueryMethod.LessThan:
                    return $"< '{EscapeSqlValue(value)}'";
                case QueryMethod.LessThanOrEqual:
                    return $"<= '{EscapeSqlValue(value)}'";
                case QueryMethod.NotForeachIn:
                    return $"not in ('{string.Join("','", (value as string[]).Select(s => EscapeSqlValue(s)))}')";
                case QueryMethod.NotEqual:
                    if (value != null) 
                        return $"<> '{EscapeSqlValue(value)}'";
                    return $"is not null";
                case QueryMethod.StartWith:
                    return $"like '{EscapeSqlValue(value)}%'";
                case QueryMethod.EndWith:
                    return $"like '%{EscapeSqlValue(value)}'";
                default:
                    return "";
            }
        }

        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        static string EscapeSqlValue(object value)
        {
            // Doubles each single quote so the value stays inside its literal, for example O'Neil
            // becomes O''Neil. A null value returns null.
            return value?.ToString()?.Replace("'", "''");
        }


        /// <summary>
        /// 获取登录账户的权限仓库信息
        /// </summary>
        /// <returns></returns>
        public static List<WHConfigQueryDTO> GetWhconfigs()
        {
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();//获取登陆的用户
            // A cached list is returned only when it has at least one entry. A missing or empty
            // entry triggers a fresh load.
            var whConfigs = CommonMethod.GetWhconfigsByCache();
            if (whConfigs != null && whConfigs.Any())
            {
                return whConfigs;
            }
            // Loads up to 9999 active configurations of the user's TTID in SEQ_NO order and caches
            // the result even when it is empty, in which case the next call loads again.
            SearchParameters searchPara = new SearchParameters();
            searchPara.PageInfo.PageSize = 9999;
            searchPara.PageInfo.SortField = "SEQ_NO";
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "IS_ACTIVE",
                Method = QueryMethod.Equal,
                Value = "Y"
            });
            searchPara.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TTID",
                Method = QueryMethod.Equal,
                Value = loginUser.TTID
            });

            whConfigs = UserInfoServiceProxy.GetInstance().GetWHConfigData(searchPara);
            CommonMethod.SetWhconfigsCache(whConfigs);
            return whConfigs;
        }


        /// <summary>
        /// The key contains the user's TTID, so users of the same TTID share one cached list while
        /// different TTIDs never see each other's entries.
        /// </summary>
        static string GetWhconfigsCacheKey()
        {
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();//获取登陆的用户
            return $"{loginUser.TTID}_WHConfigQueryDTOList";
        }

        public static List<WHConfigQueryDTO> GetWhconfigsByCache()
        {
            var cache = CacheManager.GetCache();
            return cache.Get<List<WHConfigQueryDTO>>(CommonMethod.GetWhconfigsCacheKey(), true);
        }

        public static void SetWhconfigsCache(List<WHConfigQueryDTO> list)
        {
            var cache = CacheManager.GetCache();
            // The entry expires one day after it is written, so warehouse changes appear only
            // after that unless the entry is replaced.
            cache.Set<List<WHConfigQueryDTO>>(CommonMethod.GetWhconfigsCacheKey(), list, DateTime.Now.AddDays(1));
        }


        /// <summary>
        /// 获取登录账户的权限仓库信息
        /// </summary>
        /// <returns></returns>
        public static List<WHConfigQueryDTO> GetThridWhconfigs()
        {
            // Keeps only entries with IS_THRIDPARTY equal to "Y" from the cached or freshly loaded
            // list, and returns an empty list rather than null when nothing is loaded.
            var whConfigs = CommonMethod.GetWhconfigs();//获取仓库配置表
            if (whConfigs != null && whConfigs.Any())
                return whConfigs.Where(n => n.IS_THRIDPARTY == "Y").ToList();
            return new List<WHConfigQueryDTO>();
        }

        #region 字符串扩展
        /// <summary>
        /// 构造判断是否为空的语句
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="fieldName">字段名</param>
        /// <returns></returns>
        public static string NullValueBuildSql(string tableName, string fieldName, bool isOracle)
        {
            string result = string.Empty;
            string strbuild = tableName + "." + fieldName;
            // The Oracle form requires the column to be both non-empty and non-null, for example
            // "(T.F != '' AND T.F IS NOT NULL)". Other databases get only "T.F IS NOT NULL".
            if (isOracle)
            {
                result = "(" + strbuild + @" != '' AND " + strbuild + " IS NOT NULL)";
            }
            else
            {
                result = strbuild + " IS NOT NULL";
            }
            return result;
        }
        #endregion

        #region 时间
        /// <summary>
        /// 将日期字符串转换为SQL日期表达式,oracle时使用to_date
        /// </summary>
        /// <param name="date">日期字符串</param>
        /// <param name="isOracle">是否oracle类型的日期表达式</param>
        /// <returns></returns>
        public static string ConventDateForSql(string date, bool isOracle)
        {
            // The text is quoted without escaping. For Oracle it is wrapped in to_date with the
            // 'yyyy-mm-dd hh24:mi:ss' mask, so the input must follow that layout, while other
            // databases receive the quoted text as is.
            date = "'" + date + "'";
            if (isOracle)
            {
                return $"to_date({date},'yyyy-mm-dd hh24:mi:ss')";
            }
            return date;
        }
        #endregion

        #region 表达式的扩展
        //
        // 摘要:
        //     根据实体类型生成表达式(属性=值 and 属性=值)
        //
        // 参数:
        //   model:
        //     实体类型
        //
        //   fields:
        //     指定的属性集
        //
        // 返回结果:
        //     返回表达式( Model.属性=值 and Model.属性=值)
        public static Expression<Func<T, bool>> BuildExpression<T, TModel>(TModel model, params string[] fields)
        {
            // A null model or an empty field list returns null instead of an expression.
            if ((object)model == null || StringHelper.IsEmpty(fields))
            {
                return null;
            }
            DefaultLambdaExpression<T> defaultLambdaExpression = new DefaultLambdaExpression<T>();
            // Keeps only requested names that exist as public properties on both T and TModel, in
            // T's declaration order. Names missing on either side are dropped silently.
            fields = (from x in typeof(T).GetProperties().Select((PropertyInfo x) => x.Name).Intersect(from x in typeof(TModel).GetProperties()
                                                                                                        select x.Name)
                      where fields.Contains(x)
                      select x).ToArray<string>();
            List<PropertyInfo> list = typeof(TModel).GetProperties().Where((PropertyInfo x) => fields.Contains(x.Name))
                .ToList();
            string[] array = fields;
            foreach (string field in array)
            {
                PropertyInfo propertyInfo = list.FirstOrDefault((PropertyInfo n) => n.Name == field);
                if (!(propertyInfo == null))
                {
                    object value = propertyInfo.GetValue(model);
                    // Null values are skipped, and so are empty values of properties that IsString
                    // reports as strings, so an unset field adds no condition. Zero and other
                    // value-type defaults are still appended.
                    if (value != null)
                    {
                        if (!propertyInfo.IsString() || !string.IsNullOrEmpty(Convert.ToString(value)))
                        {
                            defaultLambdaExpression.Append(field, value);
                        }
                    }
                }
            }
            return defaultLambdaExpression.GetExpression();
        }
        #endregion

        #region 获取费用编码
        #region 批量给对象赋值
        /// <summary>
        /// 批量给对象赋值
        /// </summary>
        /// <param name="chargeItems">属性集-属性名称和属性值字典</param>
        public static void BatchFillValue<T>(T TDto, Dictionary<string, string> chargeItems,
            string prefix = "")
        {
            // Nothing happens for a null or empty dictionary.
            if (chargeItems == null || !chargeItems.Any()) return;
            foreach (var item in chargeItems)
            {
                //获取DTO中的该属性
                var property = Quantum.FrameWorkCore.Reflection.ReflectionTool.GetPropertyInfoFromCache(TDto.GetType(), prefix + item.Key);
                if (property != null)
                {
                    // The string is assigned as is, so the matching property must accept a string
                    // or SetValue throws ArgumentException.
                    property.SetValue(TDto, item.Value);
                }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// 根据订单的OUTBOUND_ID来判断
        /// 是oms是传送过来的订单
        /// 是的返回true
        /// 否则返回false
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public static bool IsOmsOrder(shipping_order order)
        {
            // Any non-empty OUTBOUND_ID counts as an order from OMS. The order itself must not be
            // null.
            return !string.IsNullOrEmpty(order.OUTBOUND_ID);
        }

        public static SCM.WMS7.DTO.Query.CloseOrderSettingDTO GetCloseOrderSetting(Module module, IWmsWorkContext unity)
        {
            // Reads SYS-10218 as a JSON array and returns the entry whose Module equals the enum
            // name of module. A missing setting, an empty array or a parse failure yields this
            // default with reason and remark not required. A non-empty array with no matching
            // Module yields null, so callers must handle both cases.
            SCM.WMS7.DTO.Query.CloseOrderSettingDTO result = new SCM.WMS7.DTO.Query.CloseOrderSettingDTO { IsRequireReason=false,IsRequireRemark = false };

            var comment = CacheSysSetting.GetSettingValue(unity, "SYS-10218", null, false);
            if (string.IsNullOrEmpty(comment)) return result;

            try
            {
                List<SCM.WMS7.DTO.Query.CloseOrderSettingDTO> list = JsonConvert.DeserializeObject<List<SCM.WMS7.DTO.Query.CloseOrderSettingDTO>>(comment);
                if (list == null || list.Count == 0) return result;

                result = list.FirstOrDefault(c => c.Module == module.ToString());
            }
            catch (Exception ex)
            {
                // Parse failures are logged with the raw setting text and the serialized exception
                // instead of being thrown.
                LogEx.LogInfo(C.R($"[SYS-10218],[{comment}]反序列化异常[{JsonConvert.JsonSerializer(ex, false)}]"));
                return result;
            }
            return result;
        }

        /// <summary>
        /// 判断是否需要根据设置，交换商品的属性字段
        /// true：商品主数据里的“波次预分配自动操作作业单”值形如：{"UWCIN":true, "UWCOUT":false},则解析成字典用于判断是否需要交换商品的属性字段
        /// false：配置非法（不能解析成合法格式的字典），或者配置的值不存在
        /// </summary>
        public static bool IsChangeSkuPropertyBySysSetting(Module module, IWmsWorkContext unity, string ownerId = null)
        {
            // SYS-10191 is read for the given owner, and a missing value means no swap.
            var comment = CacheSysSetting.GetSettingValue(unity, "SYS-10191", ownerId, false);
            if (string.IsNullOrEmpty(comment)) return false;

            Dictionary<string, bool> dict = null;
            try
            {
                dict = JsonConvert.DeserializeObject<Dictionary<string, bool>>(comment);
            }
            catch (System.Exception ex)
            {
                LogEx.LogInfo(C.R($"[SYS-10191],[{comment}]反序列化异常[{JsonConvert.JsonSerializer(ex, false)}]"));
                return false;
            }

            // The key is the enum name of module, so {"UWCIN":true} returns true only for the
            // module whose ToString is UWCIN. Absent keys return false.
            if (dict.IsEmpty() || !dict.ContainsKey(module.ToString())) return false;
            return dict[module.ToString()];
        }



        /// <summary>
        /// Null becomes "0". Trailing zeros after the point are removed along with a bare point, so
        /// 12.500 gives "12.5" and 3.000 gives "3".
        /// </summary>
        public static string DecimalToString(decimal? qty)
        {
            var temp = qty.GetValueOrDefault().ToString();
            // Trimming only when a point is present keeps whole numbers intact, since
            // "100".TrimEnd('0') would give "1". ToString uses the current culture, so a culture
            // with a comma separator skips the trimming.
            if (temp.Contains("."))
            {
                return temp.TrimEnd('0').TrimEnd('.');
            }
            return temp;
        }

        /// <summary>
        /// 设置string修改值
        /// </summary>
        /// <param name="option">修改选项</param>
        /// <param name="value1">原值</param>
        /// <param name="value2">新值</param>
        /// <param name="splitChar">使用追加方式修改时的分隔符</param>
        /// <returns></returns>
        public static string SetString(SetValueOption option, string value1, string value2, string splitChar = "")
        {
            // Add appends with the separator, so "A", "B", "," gives "A,B". Every other option
            // replaces the old value with value2.
            switch (option)
            {
                case SetValueOption.Add:
                    return $"{value1}{splitChar}{value2}";
                default:
                    return value2;
            }
        }
        /// <summary>
        /// 修复原先MapData引起运费条件数量的问题 20210323
        /// </summary>
        /// <typeparam name="T1"></typeparam>
        /// <typeparam name="T2"></typeparam>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        public static T2 MapDataEX<T1, T2>(T1 t1, T2 t2,string savetype) where T2 : new()
        {

            // Copies values from t1 into same-named properties of t2 and returns t2, creating it
            // when null. When savetype is set it is removed from each target name before matching,
            // so with "_SAVE" the target QTY_SAVE reads from source QTY.
            PropertyInfo[] pp1 = typeof(T1).GetProperties();
            PropertyInfo[] pp2 = typeof(T2).GetProperties();

            if (t2 == null)
            {
                t2 = new T2();
            }
            foreach (PropertyInfo p2 in pp2)//dto
            {
                // Replace removes savetype anywhere in the name, not only at the end.
                var itemName = string.IsNullOrEmpty(savetype) ? p2.Name : p2.Name.Replace(savetype, "");
                PropertyInfo p1 = pp1.FirstOrDefault(f => f.Name == itemName);//model
                if (p1 != null)
                {
                    // Only string, decimal, int and DateTime targets, nullable or not, are
                    // written; other property types are left alone. Source and target types must
                    // be assignable, or SetValue throws ArgumentException.
                    if (p2.PropertyType == typeof(string))
                    {
                        if (p2.GetValue(t2, null) != p1.GetValue(t1, null))
                        {
                            p2.SetValue(t2, p1.GetValue(t1, null));
                        }
                    }
                    else if (p2.PropertyType == typeof(decimal) || p2.PropertyType == typeof(decimal?) || p2.PropertyType == typeof(int) || p2.PropertyType == typeof(int?))
                    {
                        if (p2.GetValue(t2, null) != p1.GetValue(t1, null))
                        {
                            // With savetype set, a numeric target that already holds a non-null,
                            // non-zero value is kept. For example, a QTY_SAVE of 5 stays 5, while
                            // 0 or null takes the source QTY.
                            if (!string.IsNullOrEmpty(savetype))
                            {
                                if(p2.GetValue(t2, null) != null && Convert.ToDecimal(p2.GetValue(t2, null)) != decimal.Zero)
                                    continue;
                            }
                            p2.SetValue(t2, p1.GetValue(t1, null));
                        }
                    }
                    else if (p2.PropertyType == typeof(DateTime) || p2.PropertyType == typeof(DateTime?))
                    {
                        if (p2.GetValue(t2, null) != p1.GetValue(t1, null))
                        {
                            p2.SetValue(t2, p1.GetValue(t1, null));
                        }
                    }
                }
            }
            return t2;
        }

        /// <summary>
        /// 获取库存查询条件的字段名
        /// </summary>
        public static string GetInvUniqueKeyField(string field)
        {
            IWmsWorkContext invoker = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            // A caller-supplied field is returned unchanged, and only an empty one is resolved
            // from SYS-10053.
            if (string.IsNullOrEmpty(field))
            {
                owner_work_setting oConfig = CacheMethod.GetSetting("SYS-10053", "", invoker);
                if (oConfig != null && !string.IsNullOrWhiteSpace(oConfig.VALUE))
                {
                    // The setting is trimmed and compared exactly against LPN_ID and CASE_ID. Any
                    // other non-blank value leaves field as it was passed, null or empty.
                    if (oConfig.VALUE.Trim() == "LPN_ID")
                    {
                        field = "LPN_ID";
                    }
                    else if (oConfig.VALUE.Trim() == "CASE_ID")
                    {
                        field = "CASE_ID";
                    }
                }
                else
                {
                    // A missing or blank setting falls back to CASE_ID.
                    field = "CASE_ID";
                }

            }
            return field;
        }

        #region 构建查询项目的实体名
        /// <summary>
        /// 构建查询条件的实体名
        /// </summary>
        /// <param name="conditions"></param>
        /// <param name="types"></param>
        /// <returns></returns>
        public static List<ConditionItem> BuildSearchMatchNameConditions(List<ConditionItem> conditions, params Tuple<Type,string>[] types)
        {
            // A null or empty list returns a new empty list, so the caller may get a different
            // instance than it passed.
            if (conditions == null || !conditions.Any())
            {
                return new List<ConditionItem>();
            }

            // Items are changed in place, and those that already have a Prefix are never touched.
            foreach (ConditionItem item in conditions)
            {
                if (string.IsNullOrWhiteSpace(item.Prefix))
                {
                    // Types are tried in the order given, and the first with a public property
                    // named exactly like the field wins, so list the main entity first when
                    // several share a column. Fields found on no type keep an empty prefix.
                    var type = types.FirstOrDefault(w=> w.Item1.GetProperties().Any(a=>a.Name == item.Field));
                    if(type != null)
                    {
                        item.Prefix = type.Item2;
                    }
                }
            }

            return conditions;
        }

        /// <summary>
        /// 构建查询排序的实体名
        /// </summary>
        /// <param name="sortField"></param>
        /// <param name="types"></param>
        /// <returns></returns>
        public static string BuildSearchMatchNameSortField(string sortField, params Tuple<Type, string>[] types)
        {
            if (string.IsNullOrWhiteSpace(sortField))
            {
                return string.Empty;
            }

            var result = new List<string>();
            // Each comma-separated part is matched by its first word. With (inventory type, "I")
            // and (sku type, "S"), "QTY desc,SKU" gives "I.QTY desc,S.SKU" when those types own
            // QTY and SKU. Parts whose field is on none of the types are dropped.
            var items = sortField.Split(",", StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in items)
            {
                var tuple = types.FirstOrDefault(w => w.Item1.GetProperties().Any(a => a.Name == item.Trim().Split(" ", StringSplitOptions.None).First().Trim()));
                if(tuple != null)
                {
                    result.Add($"{tuple.Item2}.{item}");
                }
            }

            return string.Join(",", result.ToArray());
        }
        #endregion

        /// <summary>
        /// Inventory的ToLot属性全部都为空的时候返回true
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool CheckToLotAttrIsEmpty<T>(T data) where T : class
        {
            // A null object counts as having no TO_ values.
            if (data == null)
            {
                return true;
            }

            var properties = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            foreach (var item in properties)
            {
                // Only null counts as empty, so an empty string counts as set, and any
                // non-nullable value-type TO_ property always makes the result false.
                if (item.Name.StartsWith("TO_"))
                {
                    if (item.GetValue(data) != null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static WES.BusinessSystem ParseBusinessSystem(string system)
        {
            return WES.BusinessSystem.Wms;
        }

        /// <summary>
        /// 规则表组装成SQL语句
        /// </summary>
        /// <param name="rotationRuleList"></param>
        /// <returns></returns>
        public static string RotationRuleList2Sql(List<rotation_rule_detail> rotationRuleList)
        {
            // Rules are sorted by EXECUTE_SEQ_NO and written as "TABLE.FIELD SORT" joined by
            // commas. INV_LOT_LOC_LPN_CASE.AVAILABLE_QTY is then replaced by the inventory
            // quantity minus the allocated, picked, putaway, hold and takeup quantities. A null
            // list throws.
            return string.Join(",", rotationRuleList.OrderBy(o => o.EXECUTE_SEQ_NO).Select(s => $"{s.TABLE_NAME}.{s.ROTATION_FIELD} {s.SORT_MODE_SC}").ToArray()).Replace("INV_LOT_LOC_LPN_CASE.AVAILABLE_QTY", "(INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY)");
        }
        #region InboundServiceImpl
        #region 创建ASN单据
        #region 批次属性设置
        /// <summary>
        /// For EN-US, compared without case, CODE_NAME2 is preferred, with CODE_NAME as the
        /// fallback when it is empty. Any other or null language uses CODE_NAME.
        /// </summary>
        public static string GetAttrCodeDesrc(string lang, LotAttributeCodeQueryDTO itemCode)
        {
            string CODE_NAME = string.Empty;
            if (lang != null && lang.ToUpper() == "EN-US")
            {
                CODE_NAME = string.IsNullOrEmpty(itemCode.CODE_NAME2) ? itemCode.CODE_NAME : itemCode.CODE_NAME2;
            }
            else
            {
                CODE_NAME = itemCode.CODE_NAME;
            }
            return CODE_NAME;
        }
        #endregion
        #endregion
        #endregion

        /// <summary>
        /// Throws only when isException is true, with msg passed through C.R, and uses an empty
        /// message when that returns null.
        /// </summary>
        public static void CheckMsg(bool isException, string msg)
        {
            if (isException)
                throw new BusinessException(C.R(msg) ?? "");
        }
    }
}
