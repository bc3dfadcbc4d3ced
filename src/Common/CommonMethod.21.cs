/*
 * Static helpers for warehouse services. They rewrite owner ids in query conditions to the owner
 * whose products are used, and look up products, lot template fields and settings. They also fill
 * and compare models by reflection, and reshape data such as rate lists, print data and
 * width-limited substrings. Most helpers take an IWmsWorkContext and resolve the repository or
 * owner cache from it, so their queries run in the caller's context. State shared across calls
 * lives outside the class in the login user context, the cache, the session and the per-request
 * store, where SetConvertWhModel keeps the current warehouse under one key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using ww = Quantum.FrameWorkCore.CommonModels;
using ef = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Cache.SessionEx;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// 货主转化
        /// </summary>
        /// <param name="list"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static IEnumerable<ef.ConditionItem> ConvertSkuOwner(List<ef.ConditionItem> list, IWmsWorkContext unity)
        {
            // Each condition whose field name contains OWNER_ID is rewritten in place so it
            // filters by the owner that holds the products (see GetSkuOwnerMap), and the same list
            // instance is returned. A null or empty list passes through untouched.
            if (list != null && list.Count > 0)
            {
                var ownerQueryList = list.Where(n => n.Field.Contains("OWNER_ID") && n.Value != null).ToList();
                if (ownerQueryList.Count > 0)
                {
                    foreach (ef.ConditionItem item in ownerQueryList)
                    {
                        List<string> ownerIdList = new List<string>();
                        dynamic datavalue = null;
                        // The value keeps its shape: a string[] stays an array, a List<string>
                        // stays a list and a string stays a string. Null values, empty strings and
                        // values of any other type are left as they are.
                        dynamic o = item.Value;
                        if (o is string[])
                        {
                            ownerIdList.AddRange(o as string[]);
                        }
                        else if (o is List<string>)
                        {
                            ownerIdList.AddRange(o as List<string>);
                        }
                        else if (o is string)
                        {
                            string ow = o.ToString();
                            if (ow == string.Empty)
                            {
                                continue;
                            }
                            ownerIdList.Add(ow);
                        }
                        else
                        {
                            continue;
                        }

                        // This runs one query per condition. Ids with no owner row drop out of the
                        // map, so an array of three ids can come back with two entries, and an
                        // empty array comes back empty.
                        Dictionary<string, string> ownerMap = GetSkuOwnerMap(ownerIdList, unity);
                        if (o is string[])
                        {
                            datavalue = ownerMap.Values.ToArray();
                        }
                        else if (o is List<string>)
                        {
                            datavalue = ownerMap.Values.ToList();
                        }
                        else
                        {
                            // For a single string, First throws InvalidOperationException when the
                            // id matches no owner row.
                            datavalue = ownerMap.First().Value;
                        }


                        item.Value = datavalue;
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// The owner's product, through the owner cache of the work context.
        /// </summary>
        public static sku GetSku(IWmsWorkContext unity, string ownerId, string skuId)
        {
            return unity.Resolve<CacheOwnerInfo>().GetSku(ownerId, skuId);
        }

        /// <summary>
        /// The lot attribute fields of the product's lot template (lot_template_detail), narrowed
        /// by the given conditions; empty when the product has no template.
        /// </summary>
        public static List<string> GetLotTemplateFields(IWmsWorkContext unity, string ownerId, string skuId, ef.QueryModel filter = null)
        {
            // A missing product and a product without a template both give an empty list before
            // any query runs.
            var templateId = GetSku(unity, ownerId, skuId)?.LOT_TEMPLATE_ID;
            if (string.IsNullOrEmpty(templateId))
                return new List<string>();
            var query = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetQueryableByQuery<lot_template_detail>(n => n.LOT_TEMPLATE_ID == templateId, true);
            // The optional query model narrows the template's rows through the dynamic-search
            // Where extension. Only the field names are read after that.
            if (filter != null)
                query = query.Where(filter);
            return query.Select(n => n.LOT_ATTR_FIELD).ToList();
        }

        /// <summary>
        /// The setting row (owner_work_setting) of the code, for the owner when one is given.
        /// </summary>
        public static owner_work_setting GetSetting(string settingid, string ownerid = null, IWmsWorkContext unity = null)
        {
            return CacheMethod.GetSetting(settingid, ownerid, unity);
        }

        /// <summary>
        /// Whether the value is filled (not null, empty, "N/A" or a zero/minimum value).
        /// </summary>
        public static bool IsPresence(string value)
        {
            return !CheckIsNull(value);
        }

        /// <summary>
        /// The properties of T named in the list.
        /// </summary>
        public static PropertyInfo[] GetIncludeProperties<T>(T model, string[] names)
        {
            // The lookup uses the static type T inferred from model, so a derived instance passed
            // as its base type yields only the base's properties. Names match exactly and
            // case-sensitively.
            return typeof(T).GetProperties().Where(p => names.Contains(p.Name)).ToArray();
        }

        /// <summary>
        /// The properties of T not named in the list.
        /// </summary>
        public static PropertyInfo[] GetExcludeProperties<T>(T model, string[] names)
        {
            return typeof(T).GetProperties().Where(p => !names.Contains(p.Name)).ToArray();
        }

        /// <summary>
        /// Whether every one of the properties is empty on the model.
        /// </summary>
        public static bool IsEmty(object model, PropertyInfo[] properties)
        {
            // Each value is turned into text first, so CheckIsNull decides emptiness for numbers
            // and dates too. An empty property array returns true.
            return properties.All(p => CheckIsNull(Convert.ToString(p.GetValue(model))));
        }

        /// <summary>
        /// Whether the two objects hold equal values in the properties; with onlyFilled, only the
        /// properties filled on the first object are compared. No properties given compares every
        /// public property of the source's type.
        /// </summary>
        public static bool Compare(object source, object target, PropertyInfo[] properties, bool onlyFilled)
        {
            // Values are compared as text, so the int 5 and the string "5" match. The target must
            // be an instance of each property's declaring type, or GetValue throws.
            properties ??= source.GetType().GetProperties();
            foreach (var p in properties)
            {
                var value = Convert.ToString(p.GetValue(source));
                // With onlyFilled, a blank value on the source is skipped. For example, {A="1",
                // B=null} compared with {A="1", B="x"} counts as equal.
                if (onlyFilled && CheckIsNull(value))
                    continue;
                if (value != Convert.ToString(p.GetValue(target)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The user the current request runs as.
        /// </summary>
        public static Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO GetLogicalLoginUser()
        {
            return UserContext.GetLoginUser();
        }

        /// <summary>
        /// The name written to log rows for the current user (the user id when no name is set).
        /// </summary>
        public static string GetLogUserName()
        {
            var user = UserContext.GetLoginUser();
            // With no login user both branches give null, so callers can get null here.
            return string.IsNullOrEmpty(user?.UserName) ? user?.UserID : user.UserName;
        }

        /// <summary>
        /// The object as JSON text.
        /// </summary>
        public static string SerializeObject(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }

        /// <summary>
        /// Each known owner's id mapped to the owner whose products it uses (SKU_OWNER_ID, or the
        /// owner itself when none is set); unknown ids are left out.
        /// </summary>
        public static Dictionary<string, string> GetSkuOwnerMap(List<string> ownerIds, IWmsWorkContext unity)
        {
            // GroupBy keeps one entry per OWNER_ID, so duplicate owner rows can't make
            // ToDictionary throw, and the first row of each group decides the result. Example:
            // owner A with SKU_OWNER_ID B maps A to B, while owner C with none maps C to C.
            var owners = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByQuery<owner>(n => ownerIds.Contains(n.OWNER_ID), isNoTracking: true);
            return owners.GroupBy(n => n.OWNER_ID).ToDictionary(g => g.Key, g => string.IsNullOrEmpty(g.First().SKU_OWNER_ID) ? g.Key : g.First().SKU_OWNER_ID);
        }

        /// <summary>
        /// 转化货主
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static string ConvertSkuOwner(string ownerId, IWmsWorkContext unity)
        {
            // A null or empty id is returned as given without a query. A non-empty id with no
            // owner row makes First throw InvalidOperationException.
            if (!string.IsNullOrEmpty(ownerId))
            {
                Dictionary<string, string> ownerMap = GetSkuOwnerMap(
                    new List<string>() { ownerId },
                    unity);

                return ownerMap.First().Value;
            }
            return ownerId;
        }

        /// <summary>
        /// 获取真实的数据
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetRealString(string str)
        {
            // Only the exact text "N/A" becomes an empty string; every other value, null included,
            // comes back unchanged.
            if (!string.IsNullOrEmpty(str) && "N/A".Equals(str))
            {
                return string.Empty;
            }
            return str;
        }

        /// <summary> 
        /// [CODE:10]检查订单明细分配数量与下单数量是否相符
        /// [CODE:20]检查订单明细分配数量与实际需求量是否相符
        /// </summary>
        /// <param name="allocateControl">分配控制</param>
        /// <param name="allocateQty">已分配数量</param>
        /// <param name="orderQty">目标数量（下单数量或实际需求量）</param>
        public static void CheckAllocateControl(string allocateControl, decimal allocateQty, decimal orderQty)
        {
            // Code 10 caps allocation at the target and code 20 requires at least the target; any
            // other or empty code checks nothing. Example: 12 allocated against 10 fails under
            // code 10 and passes under code 20.
            if (!string.IsNullOrEmpty(allocateControl))
            {
                switch (allocateControl)
                {
                    case "10":
                        if (allocateQty > orderQty)
                        {
                            throw new BusinessException(C.R("Common_000045"));
                        }
                        break;
                    case "20":
                        if (allocateQty < orderQty)
                        {
                            throw new BusinessException(C.R("Common_000046"));
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// 匹配算法进行过滤 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="args">数据列表</param>
        /// <param name="argsum"></param>
        /// <param name="diffsum">允许误差量</param>
        /// <returns></returns>
        public static List<T> MatchingSort<T>(List<MatchingEntity<T>> args, decimal argsum, decimal diffsum = 0M)
        {
            // Candidates larger than the target plus tolerance can never fit, so they are dropped
            // first. The rest are taken greedily in the given order, without sorting.
            args = args.Where(w => w.QTY <= argsum + diffsum).ToList();
            var collectionList = new List<MatchingEntity<T>>();
            foreach (var item in args)
            {
                // An item is added while it still fits in the room left. Example: target 10,
                // tolerance 0, quantities 4, 5, 3. Here 4 and 5 are taken (sum 9), 3 no longer
                // fits, and the result is 4, 5.
                var getCollectSum = collectionList.Sum(s => s.QTY);
                if (item.QTY <= argsum + diffsum - getCollectSum)
                {
                    // An item whose GUID is already collected isn't added twice, but its quantity
                    // still counts in the stop check below.
                    if (collectionList.FirstOrDefault(f => f.GUID == item.GUID) == null)
                    {
                        collectionList.Add(item);
                    }
                    // The search stops once the sum reaches the target, and the last item is
                    // dropped again when the sum without it was at least as close. Example: target
                    // 10, tolerance 2, quantities 9, 3. The 3 fits (room 3), but 12 is 2 away
                    // against 1 away without it, so only 9 is returned.
                    if (item.QTY + getCollectSum >= argsum)
                    {
                        if (Math.Abs(getCollectSum - argsum) <= Math.Abs((item.QTY + getCollectSum) - argsum))
                        {
                            collectionList.Remove(item);
                        }
                        break;
                    }
                }
            }

            if (collectionList.Count == 0)
            {
                return new List<T>();
            }
            return collectionList.Select(s => s.DATA).ToList();
        }

        /// <summary>
        /// A null value in the per-request store comes back as an empty string, because
        /// Convert.ToString turns a null object into empty text.
        /// </summary>
        public static string GetPerRequestData(string key)
        {
            return Convert.ToString(PerRequestData.GetCallContextValue(key));
        }

        /// <summary>
        /// 自动填充Model数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        /// <param name="isauto">是否自动添加时间和操作人</param>
        /// <param name="isconvertnull">是否转换NULL为空字符</param>
        /// <param name="operateInfo">制单人信息</param>
        /// <param name="autoCreated">with isauto: stamp the created-by/at fields</param>
        /// <param name="autoModified">with isauto: stamp the modified-by/at fields</param>
        /// <param name="wareHouseIdControl">false leaves the model's WH_ID as it is</param>
        public static void AutoFillModelData<T>(T oraModel, IWmsWorkContext unity, bool isauto = true, bool isconvertnull = true, OperateInfo operateInfo = null, bool autoCreated = true, bool autoModified = true, bool wareHouseIdControl = true)
        {
            // When isauto is on but one of the created/modified flags is off, only the chosen
            // pairs are stamped with the current time and login user id. With both flags on,
            // BaseService.AutoFillModelData does the whole fill.
            if (isauto && !(autoCreated && autoModified))
            {
                // Only the requested audit fields are stamped.
                var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;
                if (autoCreated)
                {
                    BaseService.CheckAndSetPropertyValue(oraModel, "CREATED_DATE", DateTime.Now);
                    BaseService.CheckAndSetPropertyValue(oraModel, "CREATED_BY", userId);
                }
                if (autoModified)
                {
                    BaseService.CheckAndSetPropertyValue(oraModel, "UPDATED_DATE", DateTime.Now);
                    BaseService.CheckAndSetPropertyValue(oraModel, "UPDATED_BY", userId);
                }
            }
            else if (isauto)
            {
                new BaseService().AutoFillModelData(oraModel);
            }
            // The property lookups below read the reflection cache for the static type T.
            PropertyInfo[] propertyInfos = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            PropertyInfo property = propertyInfos.FirstOrDefault(f => f.Name == "WH_ID");
            if (wareHouseIdControl && property != null)
            {
                try
                {
                    // WH_ID is overwritten with the current warehouse's GID whenever the model has
                    // it and wareHouseIdControl is on. A failure here is logged and the fill goes
                    // on.
                    property.SetValue(oraModel, GetWhGid(unity));
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                }
            }
            if (isconvertnull)
            {
                // Null conversion runs before the device type and operateInfo steps, so the values
                // those steps write are left as written.
                ConvertNULL(oraModel, true);
            }
            PropertyInfo clientProperty = propertyInfos.FirstOrDefault(f => f.Name == "OPERATION_DEVICE_TYPE");
            // user_performance_data never gets a device type, and shipping_pick_detail keeps a
            // device type that is already set. Every other model gets the session's value, or "PC"
            // when the session has none.
            if (typeof(T) != typeof(user_performance_data) && clientProperty != null)
            {
                bool isByApi = true;
                if (typeof(T) == typeof(shipping_pick_detail) && !string.IsNullOrEmpty(Convert.ToString(clientProperty.GetValue(oraModel))))
                {
                    isByApi = false;
                }
                if (isByApi)
                {
                    string deviceType = NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");
                    if (!string.IsNullOrEmpty(deviceType))
                    {
                        clientProperty.SetValue(oraModel, deviceType);
                    }
                    else
                    {
                        clientProperty.SetValue(oraModel, "PC");
                    }
                }
            }
            // operateInfo is applied last, so its date and user replace any created stamps set
            // above.
            if (operateInfo != null)
            {
                PropertyInfo p1 = propertyInfos.FirstOrDefault(f => f.Name == "CREATED_DATE");
                PropertyInfo p2 = propertyInfos.FirstOrDefault(f => f.Name == "CREATED_BY");
                if (p1 != null)
                {
                    p1.SetValue(oraModel, operateInfo.Date);
                    p2.SetValue(oraModel, operateInfo.UserId);
                }
            }
        }
        /// <summary>
        /// 系统参数设置是否"是"
        /// </summary>
        /// <param name="settingId"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static bool IsSysSetting(string settingId, IWmsWorkContext unity)
        {
            // Only an exact, case-sensitive "Y" counts as on, and a missing setting counts as off.
            sys_setting set = CacheMethod.GetSysSetting(settingId, unity);
            if (set != null && set.VALUE == "Y")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds an empty List&lt;dtoType&gt; at run time; for example, typeof(sku) gives a
        /// List&lt;sku&gt; exposed as IList.
        /// </summary>
        public static IList MakeList(Type dtoType)
        {
            return Activator.CreateInstance(typeof(List<>).MakeGenericType(new Type[] { dtoType })) as IList;
        }
        /// <summary>
        /// 获取汇总数量
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="sumField"></param>
        /// <returns></returns>
        public static decimal GetSumValue<T>(List<T> list, string sumField, List<pack_detail> packDetails = null)
        {
            // A field name that T doesn't have gives 0 without reading the list.
            PropertyInfo p = ReflectionTool.GetPropertyInfoFromCache(typeof(T), sumField);
            if (p == null)
            {
                return 0;
            }
            PropertyInfo packProp = ReflectionTool.GetPropertyInfoFromCache(typeof(T), "PACK_ID");
            decimal result = 0;
            foreach (var item in list)
            {
                string qtyStr = Convert.ToString(p.GetValue(item));
                decimal qty = 0;
                // Values that are null or don't parse as decimals are skipped rather than counted.
                if (!string.IsNullOrEmpty(qtyStr) && decimal.TryParse(qtyStr, out qty))
                {
                    // The quantity is divided by the pack size found through the item's PACK_ID.
                    // With no PACK_ID property, no pack list, no match or a size that isn't
                    // positive, the divisor stays 1. Example: 24 with a pack of 12 adds 2.
                    decimal packQty = 1;
                    if (packProp != null && packDetails != null)
                    {
                        var packDetail = packDetails.FirstOrDefault(f => f.PACK_ID == Convert.ToString(packProp.GetValue(item)));
                        if (packDetail != null)
                        {
                            if (packDetail.PACK_QTY > 0)
                            {
                                packQty = packDetail.PACK_QTY ?? 0;
                            }
                        }
                    }
                    result += qty / packQty;
                }
            }
            return result;
        }

        /// <summary>
        /// 合并联合主键的所有列
        /// </summary>
        /// <param name="vals"></param>
        /// <returns></returns>
        public static string MergeFieldToUnionKey(params string[] vals)
        {
            // Example: ("W1", "A", "B") gives "W1,A,B", and a null entry becomes an empty part.
            return string.Join(",", vals);
        }

        /// <summary>
        /// 合并费率
        /// </summary>
        /// <param name="rarelist"></param>
        /// <returns></returns>
        public static List<v_contract_rate_charge> UnionRate(List<v_contract_rate_charge> rarelist)
        {
            //合并费率
            return rarelist.GroupBy(o => o.CONTRACT_ID + o.RATE_ID).Select(n => n.OrderByDescending(o => o.IS_COPY).ThenByDescending(m => m.UPDATED_DATE).First()).ToList();
        }
        /// <summary>
        /// 剔除复制
        /// </summary>
        /// <param name="rarelist"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<v_contract_rate_charge> EliminateRate(List<v_contract_rate_charge> rarelist, IWmsWorkContext unity = null)
        {
            // Copy replacement runs only when setting SYS-10056 is "Y"; otherwise the list is
            // returned as given.
            var isAlert = CacheMethod.GetSetting("SYS-10056", null, unity);
            if (isAlert != null && isAlert.VALUE == "Y")
            {
                var returnList = new List<v_contract_rate_charge>();
                var contractGroup = rarelist.GroupBy(o => o.CONTRACT_ID);
                foreach (var item in contractGroup)
                {
                    var rarelist2 = new List<v_contract_rate_charge>();
                    var rarelist3 = new List<v_contract_rate_charge>();
                    // Within each contract, rows flagged IS_COPY "Y" are split from the rest.
                    foreach (var item2 in item.ToList().GroupBy(o => o.IS_COPY == "Y"))
                    {
                        if (item2.Key)
                        {
                            rarelist3.AddRange(item2.ToList());
                        }
                        else
                        {
                            rarelist2.AddRange(item2.ToList());
                        }
                    }
                    if (rarelist3 != null && rarelist3.Count > 0)
                    {
                        // Copies keep only their newest row per RATE_NAME. Any other row whose
                        // RATE_ID equals one of those names is removed, and the copies are added
                        // in its place. Example: original rate R1 plus two copies named R1 leaves
                        // only the newer copy.
                        rarelist3 = rarelist3.GroupBy(n => n.RATE_NAME).Select(n => n.OrderByDescending(m => m.UPDATED_DATE).First()).ToList();
                        var replateRateId = rarelist3.Select(n => n.RATE_NAME).ToList();
                        rarelist2.RemoveAll(n => replateRateId.Contains(n.RATE_ID));
                        rarelist2.AddRange(rarelist3);
                    }
                    // The result is built contract by contract, so rows end up grouped by
                    // contract.
                    returnList.AddRange(rarelist2);
                }
                return returnList;
            }
            return rarelist;
        }

        /// <summary>
        /// 把UdfPrintDTO转换为DataSet
        /// </summary>
        /// <param name="data">填充模版的数据</param>
        /// <param name="defaultVal">需要补充的数据的默认值</param>
        /// <returns></returns>
        public static DataSet ConvertToDataSet(UdfPrintDTO data, Dictionary<string, dynamic> defaultVal = null)
        {
            // Null comes back for no data, and also for any column whose type name Utility.ToType
            // can't resolve, so callers must check for it.
            if (data == null || data.Datas == null || data.Datas.Count == 0)
            {
                return null;
            }
            System.Data.DataTable dt = new System.Data.DataTable("Table1");
            foreach (UdfPrintData col in data.Datas)
            {
                if (string.IsNullOrEmpty(col.Type))
                {
                    // Untyped columns are string columns. Two entries with the same header make
                    // Columns.Add throw DuplicateNameException.
                    dt.Columns.Add(new DataColumn(col.Header));
                }
                else
                {
                    Type type = Utility.ToType(col.Type);
                    if (type == null)
                    {
                        return null;
                    }
                    dt.Columns.Add(new DataColumn(col.Header, type));
                }
            }
            // The table always holds exactly one row, with one cell per column.
            DataRow dr = dt.NewRow();
            dt.Rows.Add(dr);
            foreach (UdfPrintData col in data.Datas)
            {
                if (dt.Columns.Contains(col.Header))
                {
                    DataColumn column = dt.Columns[col.Header];
                    object value = null;
                    try
                    {
                        // Convert.ChangeType throws when the data can't become the column type,
                        // including null into a value type. Such a cell is skipped and stays
                        // DBNull, so a default only applies to a null entry in a reference-typed
                        // column, such as an untyped one.
                        value = Convert.ChangeType(col.Data, column.DataType);
                    }
                    catch
                    {
                        continue;
                    }
                    if (value == null && defaultVal != null && defaultVal.ContainsKey(col.Header))
                    {
                        value = defaultVal[col.Header];
                    }
                    dr[col.Header] = value;
                }
            }
            DataSet ds = new DataSet();
            ds.Tables.Add(dt);
            return ds;
        }

        /// <summary>
        /// 根据用户设置获取小数
        /// </summary>
        /// <param name="value">值</param>
        /// <param name="settingtype">用户设置</param>
        /// <returns></returns>
        public static decimal ConverDecimalByUserSetting(decimal value, UserSetting settingtype)
        {
            // Rounds half away from zero to the user's decimal count: 2.345 with 2 gives 2.35, and
            // -2.345 gives -2.35. Math.Round throws for counts outside 0 to 28.
            var val = GetSettingValue(settingtype);
            return Math.Round(value, val, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// 获取全部设置值
        /// </summary>
        /// <param name="settingtype"></param>
        /// <returns></returns>
        public static string GetAllSettingValue(UserSetting settingtype)
        {
            // The setting is fetched from the user service for the login user's TTID on each call.
            // A type with no branch below gives an empty string.
            var user = UserContext.GetLoginUser();
            var dto = UserInfoServiceProxy.GetInstance().GetUserSetting(user.TTID, true);
            var formatSetting = dto.FormatSetting;
            string returnstring = string.Empty;
            if (UserSetting.Quantity.Equals(settingtype))
            {
                returnstring = formatSetting.Quantity;
            }
            else if (UserSetting.WeigntVolume.Equals(settingtype))
            {
                returnstring = formatSetting.WeightVolume;
            }
            else if (UserSetting.UnitPrice.Equals(settingtype))
            {
                returnstring = formatSetting.UnitPrice;
            }
            else if (UserSetting.Money.Equals(settingtype))
            {
                returnstring = formatSetting.Money;
            }
            else if (UserSetting.Ageing.Equals(settingtype))
            {
                returnstring = formatSetting.Aging;
            }
            else if (UserSetting.DateTime.Equals(settingtype))
            {
                returnstring = formatSetting.DateFormatString;
            }
            return returnstring;
        }
        /// <summary>
        /// 获取设置值
        /// </summary>
        /// <param name="settingtype"></param>
        /// <returns></returns>
        public static int GetSettingValue(UserSetting settingtype)
        {
            // Unlike GetAllSettingValue, DateTime has no branch here and gives 0. int.Parse throws
            // FormatException when the stored text isn't a whole number.
            var user = UserContext.GetLoginUser();
            var dto = UserInfoServiceProxy.GetInstance().GetUserSetting(user.TTID, true);
            var formatSetting = dto.FormatSetting;
            int returnstring = 0;
            if (UserSetting.Quantity.Equals(settingtype))
            {
                returnstring= int.Parse(formatSetting.Quantity);
            }
            else if (UserSetting.WeigntVolume.Equals(settingtype))
            {
                returnstring = int.Parse(formatSetting.WeightVolume);
            }
            else if (UserSetting.UnitPrice.Equals(settingtype))
            {
                returnstring = int.Parse(formatSetting.UnitPrice);
            }
            else if (UserSetting.Money.Equals(settingtype))
            {
                returnstring = int.Parse(formatSetting.Money);
            }
            else if (UserSetting.Ageing.Equals(settingtype))
            {
                returnstring = int.Parse(formatSetting.Aging);
            }
            return returnstring;
        }

        /// <summary>
        /// Converts the config DTO and stores it as the request's warehouse.
        /// </summary>
        public static void SetConvertWhModel(WHConfigQueryDTO wh)
        {
            SetConvertWhModel(GetConvertWhModel(wh));
        }

        /// <summary>
        /// Stores the warehouse that GetWh returns for the context as the request's warehouse.
        /// </summary>
        public static void SetConvertWhModel(IWmsWorkContext context)
        {
            SetConvertWhModel(GetWh(context));
        }

        /// <summary>
        /// Gives null when the key holds nothing or holds a value that isn't a T.
        /// </summary>
        public static T GetPerRequestData<T>(string key) where T : class
        {
            return PerRequestData.GetCallContextValue(key) as T;
        }

        public static void SetPerRequestData(string key, object val)
        {
            PerRequestData.SetCallContextValue(key, val);
        }

        /// <summary>
        /// Every SetConvertWhModel overload ends here, under the WmsWareHouses key of the
        /// per-request store. A later call replaces the earlier value.
        /// </summary>
        public static void SetConvertWhModel(ww.DTO_WMS_WAREHOUSE_INFO whModel)
        {
            PerRequestData.SetCallContextValue("WmsWareHouses", whModel);
        }
        /// <summary>
        /// Copies field by field between the two warehouse shapes, connection details included. The
        /// overload below copies the same ten fields back the other way.
        /// </summary>
        public static ww.DTO_WMS_WAREHOUSE_INFO GetConvertWhModel(WHConfigQueryDTO whModel)
        {
            return new ww.DTO_WMS_WAREHOUSE_INFO()
            {
                WH_ID = whModel.WH_ID,
                WH_NAME = whModel.WH_NAME,
                WH_GID = whModel.WH_GID,
                WH_SERVER = whModel.WH_SERVER,
                WH_DATABASE = whModel.WH_DATABASE,
                WH_DATABASE_TYPE = whModel.WH_DATABASE_TYPE,
                WH_DB_LOGIN_ID = whModel.WH_DB_LOGIN_ID,
                WH_DB_LOGIN_PWD = whModel.WH_DB_LOGIN_PWD,
                WH_DB_PORT = whModel.WH_DB_PORT,
                WH_DB_CHARACTERSET = whModel.WH_DB_CHARACTERSET
            };
        }

        public static WHConfigQueryDTO GetConvertWhModel(ww.DTO_WMS_WAREHOUSE_INFO whModel)
        {
            return new WHConfigQueryDTO()
            {
                WH_ID = whModel.WH_ID,
                WH_NAME = whModel.WH_NAME,
                WH_GID = whModel.WH_GID,
                WH_SERVER = whModel.WH_SERVER,
                WH_DATABASE = whModel.WH_DATABASE,
                WH_DATABASE_TYPE = whModel.WH_DATABASE_TYPE,
                WH_DB_LOGIN_ID = whModel.WH_DB_LOGIN_ID,
                WH_DB_LOGIN_PWD = whModel.WH_DB_LOGIN_PWD,
                WH_DB_PORT = whModel.WH_DB_PORT,
                WH_DB_CHARACTERSET = whModel.WH_DB_CHARACTERSET
            };
        }

        /// <summary>
        /// Wraps the item in a one-item list, so a null item gives back null.
        /// </summary>
        public static T SetConvertDescription<T>(T data, IWmsWorkContext unity, string suffix = null, Dictionary<string, string> suffixDic = null) where T : class
        {
            return SetConvertDescription(new List<T>() { data }, unity, suffix, suffixDic).FirstOrDefault();
        }

        /// <summary>
        /// Fills, for each property with a ConvertValueAttribute, the text property named after it
        /// (suffixDic[property], else property + suffix, "_DESC" by default) with the code's name.
        /// </summary>
        public static List<T> SetConvertDescription<T>(List<T> data, IWmsWorkContext unity, string suffix = null, Dictionary<string, string> suffixDic = null) where T : class
        {
            if (data == null || data.Count == 0)
            {
                return data;
            }
            foreach (var prop in typeof(T).GetProperties())
            {
                var attr = prop.GetCustomAttribute<Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValueAttribute>();
                if (attr == null)
                {
                    continue;
                }
                // Example target names: STATUS gives STATUS_DESC by default, STATUS_TEXT with
                // suffix "_TEXT", or whatever suffixDic maps STATUS to. A missing, read-only or
                // non-string target skips the property.
                var descName = suffixDic != null && suffixDic.ContainsKey(prop.Name) ? suffixDic[prop.Name] : prop.Name + (suffix ?? "_DESC");
                var descProp = typeof(T).GetProperty(descName);
                if (descProp == null || !descProp.CanWrite || descProp.PropertyType != typeof(string))
                {
                    continue;
                }
                var names = attr.GetKeyNameDictionary();
                foreach (var item in data.Where(n => n != null))
                {
                    // Codes are matched as text against the attribute's key-to-name dictionary. A
                    // code with no entry leaves the description as it was.
                    var key = Convert.ToString(prop.GetValue(item));
                    if (key != null && names.TryGetValue(key, out var name))
                    {
                        descProp.SetValue(item, name);
                    }
                }
            }
            return data;
        }

        public static void SetMultiSelectParameters(SearchParameters searchParameters, string multiPropName)
        {
            // Every condition whose field name contains multiPropName is switched to an In query.
            // A null value ends the whole method, so matching conditions after it keep their
            // method.
            foreach (var fieldItem in searchParameters.QueryModel.Items.Where(q => q.Field.Contains(multiPropName)))
            {
                if (fieldItem.Value == null)
                {
                    return;
                }
                fieldItem.Method = ef.QueryMethod.In;
            }
        }

        public static ww.QtFormatSetting QtFormatSetting
        {
            get
            {
                // The setting is read from the shared cache under the user's TTID plus
                // "_FormatSetting", so a login user must be present.
                ww.DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                ww.QtFormatSetting QtFormatSetting = Quantum.FrameWorkCore.Cache.CacheManager.GetCache().Get<ww.QtFormatSetting>(user.TTID + "_FormatSetting");
                if (QtFormatSetting == null)
                {
                    // With no cached entry, two decimals are used for each number type along with
                    // a minute-level date format. This fallback isn't written to the cache.
                    return new ww.QtFormatSetting()
                    {
                        Quantity = "2",
                        WeightVolume = "2",
                        UnitPrice = "2",
                        Money = "2",
                        Aging = "2",
                        DateFormatString = "yyyy-MM-dd HH:mm",
                    };
                }
                return QtFormatSetting;
            }
        }

        /// <summary>
        /// 从截取的位置开始截取指定长度（一个中文的长度是两个字母的长度）
        /// </summary>
        /// <param name="stringData">要截取的字符串</param>
        /// <param name="startIndex">开始截取的位置</param>
        /// <param name="length">截取长度</param>
        /// <returns></returns>
        public static string DataSubString(string stringData, int startIndex, int length)
        {
            // Widths count 1 for characters with codes 1 to 254 and 2 for all others, so
            // startIndex and length are in these units, not characters. A start at or past the
            // total width from CalcStringTotalLength gives an empty string.
            string tempStr = stringData;
            int totalLength = CalcStringTotalLength(tempStr);
            if (totalLength <= startIndex)
            {
                return string.Empty;
            }
            int i = 0;
            int strLength = 0;
            int startStr = 0;
            if (tempStr.Length <= length)
            {
                foreach (char c in tempStr)
                {
                    // A character whose width ends at or before startIndex is skipped by moving
                    // the start position forward.
                    i += c > 0 && c < 255 ? 1 : 2;
                    if (i <= startIndex)
                    {
                        startStr = startStr + 1;
                        continue;
                    }
                    // When the running width reaches the total, the rest of the string from the
                    // start position is taken, this character included.
                    if (i == totalLength)
                    {
                        tempStr = tempStr.Substring(startStr, strLength + 1);
                        break;
                    }
                    // A character is kept while its width ends within startIndex + length, and the
                    // first one ending past that stops the cut. So a double-width character
                    // straddling the end is left out. Example with total width 5: "ab中c", start 1,
                    // length 2 skips a, keeps b, and stops at 中 (ending at 4 > 3), giving "b".
                    if (i <= startIndex + length)
                    {
                        strLength = strLength + 1;
                    }
                    else
                    {
                        tempStr = tempStr.Substring(startStr, strLength);
                        break;
                    }
                }
            }
            else
            {
                foreach (char c in tempStr)
                {
                    i += c > 0 && c < 255 ? 1 : 2;
                    if (i <= startIndex)
                    {
                        startStr = startStr + 1;
                        continue;
                    }
                    if (i == totalLength)
                    {
                        tempStr = tempStr.Substring(startStr, strLength + 1);
                        break;
                    }
                    if (i <= startIndex + length)
                    {
                        strLength = strLength + 1;
                    }
                    else
                    {
                        tempStr = tempStr.Substring(startStr, strLength);
                        break;
                    }
                }
            }
            return tempStr;
        }
    }
}
