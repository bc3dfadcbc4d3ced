/*
 * Static helpers for warehouse service code. They check that a SKU may be replenished at a
 * location, round quantities down to whole packs, and find or create types by name through
 * reflection. They also build "|"-joined keys from object properties, read settings SYS-10216 and
 * SYS-10221 into an attachment string or a list of disabled lot attributes, and fill entity
 * properties from default-value rules. The GetDef* methods map one edit DTO into a dictionary of
 * entity objects keyed by their Type. DefAddRange can merge these dictionaries, and the first
 * SetDataDefault overload takes the result as its fromDatas source.
 */
using SCM.WMS7.DTO.Api.Attachment;
#region Library References
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HealthHelpers.Message;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.Message;
using Quantum.Framework;
using SCM.Common;
using SCM.WMS7.DTO.ShippingOrder;
using SCM.WMS7.Model.IO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Validation;
using SCM.WMS7.Service.Common.Validation.Model;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
#endregion
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        #region public Methods
        /// <summary>
        /// 判断是否
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuId">商品ID</param>
        /// <param name="loc">库位</param>
        /// <param name="unitOfwork">数据库上下文</param>
        private static void CheckSkuReplenishment(string ownerId, string skuId, string loc,
            Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfwork)
        {
            // Loads every replenishment strategy for this SKU and owner, filtered on those two
            // fields only and not on the location. The rows are only read, so they are not
            // tracked.
            List<sku_replenishment> skuReplenishments = unitOfwork.DataContext.sku_replenishment.AsNoTracking()
                .Where(n => skuId == n.SKU_ID && ownerId == n.OWNER_ID).ToList();

            // A SKU with no strategy at all fails with the same message and arguments (skuId, loc)
            // as a location that matches no strategy.
            if (!skuReplenishments.Any()) //如果没有补货策略则报错
            {
                throw new BusinessException(string.Format(C.R("Common_000053"), skuId, loc));
            }

            // A strategy that names this exact location accepts it at once, with no query against
            // the locations table.
            if (skuReplenishments.Any(n => n.LOC == loc))
            {
                return;
            }

            // Otherwise the location itself must be found: the query always requires IS_ACTIVE =
            // "Y" and LOC equal to loc, and the loop below adds each strategy's target criteria.
            QueryModel query = new QueryModel();
            query.Items.Add(new ConditionItem("IS_ACTIVE", QueryMethod.Equal, "Y"));
            query.Items.Add(new ConditionItem("LOC", QueryMethod.Equal, loc)); //库位匹配库位
            // Each strategy line adds up to three conditions (target location usage, location
            // group, location), all tagged with the same OrGroup key built from its LINE_ID. For
            // example, LINE_ID 7 gives "7,Gr", so one line's criteria form one group. A line whose
            // three fields are all empty adds no condition.
            foreach (var item in skuReplenishments)
            {
                if (!string.IsNullOrEmpty(item.TO_LOC_USAGE))
                {
                    query.Items.Add(new ConditionItem()
                    {
                        Field = "LOC_USAGE_SC",
                        Method = QueryMethod.Equal,
                        Value = item.TO_LOC_USAGE,
                        OrGroup = string.Format("{0},Gr", item.LINE_ID)
                    }); //库位使用类型匹配目标库位使用类型
                }
                if (!string.IsNullOrEmpty(item.LOC_GROUP))
                {
                    query.Items.Add(new ConditionItem()
                    {
                        Field = "LOC_GROUP",
                        Method = QueryMethod.Equal,
                        Value = item.LOC_GROUP,
                        OrGroup = string.Format("{0},Gr", item.LINE_ID)
                    }); //库位类型匹配目标库位组 
                }
                if (!string.IsNullOrEmpty(item.LOC))
                {
                    query.Items.Add(new ConditionItem()
                    {
                        Field = "LOC",
                        Method = QueryMethod.Equal,
                        Value = item.LOC,
                        OrGroup = string.Format("{0},Gr", item.LINE_ID)
                    }); //库位目标库位
                }
            }
            // If no location row satisfies the built query, the same Common_000053 error is raised
            // as when no strategy exists.
            if (!unitOfwork.DataContext.locations.AsNoTracking().Where(query, "").Any())
            {
                throw new BusinessException(string.Format(C.R("Common_000053"), skuId, loc));
            }
        }

        /// <summary>
        /// 根据包装转化数量,向下取最大整数取整
        /// </summary>
        /// <returns></returns>
        public static decimal GetFloorQtyByPack(decimal qty, decimal packQty)
        {
            // A zero or negative pack size returns qty unchanged, which also avoids dividing by
            // zero.
            if (packQty <= 0)
            {
                return qty;
            }
            // Rounds down to a whole number of packs: qty 25 with packQty 6 gives Floor(4.17) = 4,
            // so the result is 24. Math.Floor goes toward negative infinity, so qty -7 with
            // packQty 3 gives -9.
            return Math.Floor(qty / packQty) * packQty;
        }

        #region Validation
        #region GF_Inbound
        #region GF_Receipt
        #endregion

        #region GF_PurchaseOrder
        #endregion
        #endregion

        #region GF_Outbound
        #region GF_ShippingOrder
        #endregion

        #endregion
        #endregion

        #region Other
        /// <summary>
        /// Looks for the type named T's namespace + "." + prefix + name + suffix, only in T's
        /// assembly. The lookup ignores case and does not throw when the type is missing. For
        /// example, namespace A.B with prefix "", name "Receipt" and suffix "Service" gives
        /// "A.B.ReceiptService". A missing type returns null, objs choose the constructor, and the
        /// "as T" cast returns null if the found type is not a T.
        /// </summary>
        public static T MakeInstance<T>(string name, string prefix, string suffix, params object[] objs) where T : class
        {
            Type myType = typeof(T); //当前类的类型
            Type serviceType = myType.Assembly.GetType(myType.Namespace + "." + prefix + name + suffix, false, true);
            if (serviceType == null)
            {
                return null;
            }
            return Activator.CreateInstance(serviceType, objs) as T;
        }

        /// <summary>
        /// Same lookup as MakeInstance, but a non-empty subNameSpace is inserted after T's
        /// namespace. For example, "A.B" with "Inbound" searches
        /// "A.B.Inbound.&lt;prefix&gt;&lt;name&gt;&lt;suffix&gt;". Returns the Type, or null when
        /// it is not found.
        /// </summary>
        public static Type GetType<T>(string subNameSpace, string name, string prefix, string suffix)
            where T : class
        {
            Type myType = typeof(T); //当前类的类型
            string nameSpace = myType.Namespace;
            if (string.IsNullOrEmpty(subNameSpace) == false)
            {
                nameSpace = nameSpace + "." + subNameSpace;
            }

            return myType.Assembly.GetType(nameSpace + "." + prefix + name + suffix, false, true);
        }

        /// <summary>
        /// Overload without a sub-namespace; it builds the name exactly as MakeInstance does but
        /// returns the Type and creates nothing.
        /// </summary>
        public static Type GetType<T>(string name, string prefix, string suffix) where T : class
        {
            Type myType = typeof(T); //当前类的类型
            return myType.Assembly.GetType(myType.Namespace + "." + prefix + name + suffix, false, true);
        }

        #endregion

        /// <summary>
        /// Null or empty input comes back as it is. A string that DateTime.TryParse accepts with
        /// the current culture is rewritten through the ToDateTime extension using "-" and ":"
        /// separators. Any other string is returned unchanged.
        /// </summary>
        public static string FormatDateTime(string dateStr)
        {
            if (string.IsNullOrEmpty(dateStr))
            {
                return dateStr;
            }

            DateTime resultValue = DateTime.Now;
            if (DateTime.TryParse(dateStr, out resultValue))
            {
                return resultValue.ToDateTime("-", ":");
            }
            return dateStr;
        }

        /// <summary>
        /// True when at least one listed field has a non-empty value: the key is built, every "|"
        /// separator is removed, and the method checks whether anything remains. An empty fields
        /// array returns false here, because GenerateUniqueKeyNew would otherwise read every
        /// property. A null obj gives an empty key, so it also returns false.
        /// </summary>
        public static bool HasNotEmptyFields<T>(T obj, params string[] fields)
            where T : class
        {

            if (fields.Length == 0)
            {
                return false;
            }

            return !string.IsNullOrEmpty(GenerateUniqueKey(obj, fields).Replace("|", ""));
        }

        public static string GenerateUniqueKey<T>(T obj, params string[] fields)
            where T : class
        {
            // Delegates with no forced-empty fields and no prefix keys.
            return GenerateUniqueKeyNew(obj, fields);
        }

        /// <summary>
        /// Builds a "|"-joined key in the order of the fields array, after any preKeyList entries.
        /// A null value or a field in forceEmptyFields still takes an empty slot, so positions stay
        /// aligned. A name that is not a property of T is skipped with no slot. For example, fields
        /// {"A","B"} with A = "x", B = null and preKeyList {"P"} gives "P|x|".
        /// </summary>
        public static string GenerateUniqueKeyNew<T>(T obj, string[] fields, string[] forceEmptyFields = null, string[] preKeyList = null) where T : class
        {
            if (obj == null)
            {
                return string.Empty;
            }

            // Reads the public properties of the declared type T, not the runtime type of obj.
            // Names are matched case-sensitively.
            var propInfos = typeof(T).GetProperties();
            if (fields != null && fields.Length > 0)
            {
                propInfos = propInfos.Where(w => fields.Contains(w.Name)).ToArray();
            }
            else
            {
                // With no fields given, every public property of T becomes part of the key, in the
                // order reflection returns them.
                fields = propInfos.Select(n => n.Name).ToArray();
            }

            var keys = new List<string>();
            if (preKeyList != null)
            {
                keys.AddRange(preKeyList);
            }

            foreach (string field in fields)
            {
                var prop = propInfos.FirstOrDefault(n => n.Name == field);
                if (prop == null)
                {
                    continue;
                }

                if (forceEmptyFields != null && forceEmptyFields.Contains(prop.Name))
                {
                    keys.Add(string.Empty);
                    continue;
                }

                var pv = prop.GetValue(obj, null);
                if (pv == null)
                {
                    keys.Add(string.Empty);
                }
                else if (prop.PropertyType == typeof(DateTime?) || prop.PropertyType == typeof(DateTime))
                {
                    // Date and DateTime? values keep only "yyyy-MM-dd", so two times on the same
                    // day give the same key part.
                    keys.Add(Convert.ToDateTime(pv).ToString("yyyy-MM-dd"));
                }
                else if (prop.PropertyType == typeof(string) && !string.IsNullOrEmpty(Convert.ToString(pv)))
                {
                    keys.Add(Convert.ToString(pv));
                }
                else
                {
                    keys.Add(pv.ToString());
                }
            }

            return string.Join("|", keys);
        }

        public static string GenerateUniqueKey(params string[] keyList)
        {
            return GenerateUniqueKey((IEnumerable<string>)keyList, "|");
        }

        /// <summary>
        /// string.Join writes null elements as empty strings. The params overload uses "|", the
        /// same separator as GenerateUniqueKeyNew, so keys from both can be compared.
        /// </summary>
        public static string GenerateUniqueKey(IEnumerable<string> keyList, string separator = "|")
        {
            return string.Join(separator, keyList);
        }

        /// <summary>
        /// 根据业务单据级别,获取传入对象在 SYS-10216 配置下拼接附加字段值
        /// </summary>
        /// <param name="data">业务单据级别对象</param>
        /// <param name="unity">工作上下文</param>
        /// <returns>附加字段拼接结果</returns>
        public static string GetAttachMentControl<T>(T data, Quantum.Framework.IWmsWorkContext unity)
        {
            // When SYS-10216 is missing or blank, the result is an empty string.
            sys_setting sysSetting = CacheMethod.GetSysSetting("SYS-10216", unity);
            if (sysSetting == null || string.IsNullOrWhiteSpace(sysSetting.VALUE))
            {
                return string.Empty;
            }
            string resultTotalStr = "";
            // The setting is a comma-separated list of property names. Values of properties that
            // exist on T and are non-empty are joined with "." in the setting's order. For
            // example, "A,B,C" with A = "X", B null and C = "Z" gives "X.Z". Names must match
            // exactly, and names not found on T are ignored.
            List<string> isAppend = sysSetting.VALUE.Trim().Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            IEnumerable<PropertyInfo> propInfos = typeof(T).GetProperties().Where(w => isAppend.Contains(w.Name));
            foreach (var val in isAppend)
            {
                var prop = propInfos.FirstOrDefault(a => a.Name == val);
                if (prop == null)
                {
                    continue;
                }
                var pv = prop.GetValue(data);
                if (pv == null || pv.ToString() == "")
                {
                    continue;
                }
                resultTotalStr += (pv != null ? pv.ToString() : null) + ".";
            }
            // Each value is appended with a trailing "." and the final dots are trimmed here, so
            // an empty result stays "".
            return resultTotalStr.TrimEnd('.');
        }

        /// <summary>
        /// 根据业务单据级别,获取传入对象在 SYS-10221 配置下禁用的批次属性
        /// </summary>
        /// <typeparam name="T">业务单据级别对象类型</typeparam>
        /// <param name="data">业务单据级别对象</param>
        /// <param name="unity">工作上下文</param>
        /// <returns>禁用批次属性列表</returns>
        public static List<string> GetDisableLotAttributes<T>(T data, Quantum.Framework.IWmsWorkContext unity)
        {
            // An empty list is returned when SYS-10221 is missing or blank.
            List<string> resultList = new List<string>();
            sys_setting sysSetting = CacheMethod.GetSysSetting("SYS-10221", unity);
            if (sysSetting == null || string.IsNullOrWhiteSpace(sysSetting.VALUE))
            {
                return resultList;
            }
            string sysSettingValue = sysSetting.VALUE.Trim();

            //SYS-10221字符中没有冒号,则是旧形态,sysSetting.VALUE中每个字段都需要进行判断是否存在在lot中
            if (!sysSettingValue.Contains(":") && !sysSettingValue.Contains("|"))
            {
                return sysSettingValue.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            //循环拆分转换 形式:{字段名:{ 字段值1|禁用值1,禁用值2|...... 字段值n|禁用值1,禁用值2,......禁用值n}}
            Dictionary<string, List<string>> settingDic = GetLotAttrSettingDic(sysSettingValue);

            // Only properties of T that have a rule are checked. A null or empty property value
            // disables nothing.
            IEnumerable<PropertyInfo> propInfos = typeof(T).GetProperties();
            var keyList = propInfos.Select(n => n.Name).ToArray();

            foreach (string propName in keyList)
            {
                if (settingDic.ContainsKey(propName))
                {
                    var pv = propInfos.FirstOrDefault(a => a.Name == propName).GetValue(data);
                    if (pv == null ||pv.ToString() == "")
                    {
                        continue;
                    }

                    foreach (var item in settingDic[propName])
                    {
                        // The part before "|" lists the trigger values and the part after it lists
                        // the attributes to disable. A match needs an exact string comparison with
                        // the property's ToString() and a non-empty disabled part.
                        string[] splitArrays = item.Split("|").ToArray(); //被拆分成如:上海旧仓 和 1,2
                        if (!string.IsNullOrEmpty(splitArrays[0]) && splitArrays[0].Split(",").ToList().Contains(pv.ToString()) && !string.IsNullOrEmpty(splitArrays[1]))
                        {
                            resultList.AddRange(splitArrays[1].Split(",").ToList());
                        }
                    }
                }
            }
            // Distinct drops attributes that several matching rules disable, keeping the order in
            // which they were first seen.
            return resultList.Distinct().ToList();
        }

        /// <summary>
        /// Turns the ";"-separated rules into field name → list of "values|disabled" strings. The
        /// old format gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, List<string>> GetLotAttrSettingDic(string settingValue)
        {
            Dictionary<string, List<string>> settingDic = new Dictionary<string, List<string>>();

            //SYS-10221字符中没有冒号,则是旧形态,sysSetting.VALUE中每个字段都需要进行判断是否存在在lot中
            if (!settingValue.Contains(":") && !settingValue.Contains("|"))
            {
                return settingDic;
            }
            foreach (var item in settingValue.Split(";", StringSplitOptions.RemoveEmptyEntries).ToList())
            {
                var arr = item.Split(":").ToArray();
                // Entries without ":" are ignored. Only the text between the first and second
                // colon is kept as the rule.
                if (arr.Length >= 2)
                {
                    // The same field may appear in several entries; all of its rules collect in
                    // one list and are checked in order.
                    if (!settingDic.ContainsKey(arr[0]))
                    {
                        settingDic.Add(arr[0], new List<string>()); //key不存在在works中，将key增加，将本次value赋值
                    }
                    settingDic[arr[0]].Add(arr[1]);//将本次value加入key对应的列表
                }
            }
            return settingDic;
        }

        /// <summary>
        /// 设置默认值
        /// </summary>
        public static void SetDefaultValueForNoCopy<T>(T obj) where T : class
        {
            // Every property of T marked with NoCopyAttribute is reset to its type's default.
            // Properties come from ReflectionTool's cache for the declared type T, and a null obj
            // does nothing.
            if (obj == null)
            {
                return;
            }

            var propInfos = ReflectionTool.GetPropertyInfosFromCache(typeof(T));
            var noCopyPropInfos = propInfos.Where(n => n.GetCustomAttribute<SCM.WMS7.DTO.Attributes.NoCopyAttribute>() != null);
            foreach (PropertyInfo prop in noCopyPropInfos)
            {
                prop.SetValue(obj, GetDefaultValue(prop.PropertyType));
            }
        }

        /// <summary>
        /// Reference types give null. For value types, Activator.CreateInstance returns a zeroed
        /// instance such as 0, false or DateTime.MinValue, and for a Nullable type it returns null.
        /// </summary>
        public static object GetDefaultValue(Type type)
        {
            if (type.IsValueType == false)
            {
                return null;
            }

            return System.Activator.CreateInstance(type);
        }


        /// <summary>
        /// 取得包装类型
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> GetPackType()
        {
            // Maps the pack type codes "1" to "9" to the texts returned by C.R for the listed
            // keys. A new dictionary is built on each call.
            return new Dictionary<string, string>()
                {
                    { "1", C.R("Common_000055")},
                    { "2", C.R("Common_000056")},
                    { "3", C.R("Common_000057")},
                    { "4", C.R("Common_000058")},
                    { "5",C.R("Processor_WaveTemplateLimit_000006")},
                    { "6",C.R("Processor_WaveTemplateLimit_000002")},
                    { "7",C.R("Common_000059")},
                    { "8",C.R("Common_000060")},
                    { "9", C.R("Common_000061")}
                };
        }

        /// <summary>
        /// 合并字典
        /// </summary>
        /// <param name="datas"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> DefAddRange(params Dictionary<Type, object>[] datas)
        {
            // Merges in argument order, so the first dictionary that holds a Type keeps it. For
            // example, {receipt: r1} then {receipt: r2, sku: s} gives {receipt: r1, sku: s}. Null
            // or empty dictionaries are skipped.
            Dictionary<Type, object> resultDic = new Dictionary<Type, object>();
            foreach (var dic in datas)
            {
                if (dic == null || dic.Any() == false)
                {
                    continue;
                }

                foreach (var item in dic)
                {
                    if (resultDic.ContainsKey(item.Key) == false)
                    {
                        resultDic.Add(item.Key, item.Value);
                    }
                }
            }
            return resultDic;
        }

        /// <summary>
        /// 收货单默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefReceiptData(ReceiptEditDTO data)
        {
            // Maps the same receipt DTO into the header table and its arrival, trade partner,
            // transport and udf tables, each keyed by its entity Type, for use as a fromDatas
            // source.
            return new Dictionary<Type, object>
                    {
                        { typeof(receipt), AutoMapperTool.Map<ReceiptEditDTO, receipt>(data) },
                        { typeof(receipt_arrival), AutoMapperTool.Map<ReceiptEditDTO, receipt_arrival>(data) },
                        { typeof(receipt_trade_partner), AutoMapperTool.Map<ReceiptEditDTO, receipt_trade_partner>(data) },
                        { typeof(receipt_transport), AutoMapperTool.Map<ReceiptEditDTO, receipt_transport>(data) },
                        { typeof(receipt_udf), AutoMapperTool.Map<ReceiptEditDTO, receipt_udf>(data) }
                    };
        }

        /// <summary>
        /// 收货单明细默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefReceiptDetailData(ReceiptDetailEditDTO data)
        {
            // Receipt line version: the DTO is mapped into the detail, lot and udf entities.
            return new Dictionary<Type, object>
                    {
                        { typeof(receipt_detail), AutoMapperTool.Map<ReceiptDetailEditDTO, receipt_detail>(data) },
                        { typeof(receipt_detail_lot), AutoMapperTool.Map<ReceiptDetailEditDTO, receipt_detail_lot>(data) },
                        { typeof(receipt_detail_udf), AutoMapperTool.Map<ReceiptDetailEditDTO, receipt_detail_udf>(data) }
                    };
        }

        /// <summary>
        /// 收货单明细历史默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefReceiptDetailHistoryData(ReceiptDetailHistoryEditDTO data)
        {
            // Single-entry dictionary for receipt detail history, in the same Type-keyed form.
            return new Dictionary<Type, object>
                    {
                        { typeof(receipt_detail_history), AutoMapperTool.Map<ReceiptDetailHistoryEditDTO, receipt_detail_history>(data) }
                    };
        }

        /// <summary>
        /// 上架明细默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefPutawayDetailData(PutawayDetailEditDTO data)
        {
            // Single-entry dictionary for putaway details.
            return new Dictionary<Type, object>
                    {
                        { typeof(putaway_detail), AutoMapperTool.Map<PutawayDetailEditDTO, putaway_detail>(data) }
                    };
        }

        /// <summary>
        /// 上架任务明细默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefPutawayTaskDetailData(PutawayTaskDetailEditDTO data)
        {
            // Single-entry dictionary for putaway task details.
            return new Dictionary<Type, object>
                    {
                        { typeof(putaway_task_detail), AutoMapperTool.Map<PutawayTaskDetailEditDTO, putaway_task_detail>(data) }
                    };
        }

        /// <summary>
        /// 出库单默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefShippingOrderData(ShippingOrderEditDTO data)
        {
            // Shipping order header: the DTO is mapped into the order, trade partner, transport
            // and udf entities.
            return new Dictionary<Type, object>
                    {
                        { typeof(shipping_order), AutoMapperTool.Map<ShippingOrderEditDTO, shipping_order>(data) },
                        { typeof(shipping_trade_partner), AutoMapperTool.Map<ShippingOrderEditDTO, shipping_trade_partner>(data) },
                        { typeof(shipping_transport), AutoMapperTool.Map<ShippingOrderEditDTO, shipping_transport>(data) },
                        { typeof(shipping_udf), AutoMapperTool.Map<ShippingOrderEditDTO, shipping_udf>(data) }
                    };
        }

        /// <summary>
        /// 出库单明细默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefShippingOrderDetailData(ShippingOrderDetailEditDTO data)
        {
            // Shipping order line: the DTO is mapped into the detail, lot and udf entities.
            return new Dictionary<Type, object>
                    {
                        { typeof(shipping_order_detail), AutoMapperTool.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(data) },
                        { typeof(shipping_detail_lot), AutoMapperTool.Map<ShippingOrderDetailEditDTO, shipping_detail_lot>(data) },
                        { typeof(shipping_detail_udf), AutoMapperTool.Map<ShippingOrderDetailEditDTO, shipping_detail_udf>(data) }
                    };
        }

        /// <summary>
        /// 商品默认设置
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static Dictionary<Type, object> GetDefSkuData(SkuEditDTO data)
        {
            // SKU master: the DTO is mapped into the sku, rule, udf and alias entities.
            return new Dictionary<Type, object>
                    {
                        { typeof(sku), AutoMapperTool.Map<SkuEditDTO, sku>(data) },
                        { typeof(sku_rule), AutoMapperTool.Map<SkuEditDTO, sku_rule>(data) },
                        { typeof(sku_udf), AutoMapperTool.Map<SkuEditDTO, sku_udf>(data) },
                        { typeof(sku_alias), AutoMapperTool.Map<SkuEditDTO, sku_alias>(data) }
                    };
        }

        /// <summary>
        /// With matchTable, T must lie in the SCM.WMS7.Model.Models namespace and a rule applies
        /// only when TABLE_NAME equals T's simple class name. With matchTable false, every rule is
        /// tried against T. Null data or a null rule list does nothing.
        /// </summary>
        public static void SetDataDefault<T>(T data, List<SCM.WMS7.Model.Models.data_default_rule_setting> defaultSettings, bool matchTable = true, Dictionary<Type, object> fromDatas = null)
        {
            if (data == null || defaultSettings == null)
            {
                return;
            }

            var type = typeof(T);
            if (matchTable == true && type.Namespace.StartsWith("SCM.WMS7.Model.Models") == false)
            {
                return;
            }

            foreach (var def in defaultSettings)
            {
                if (matchTable == true)
                {
                    if (type.Name != def.TABLE_NAME)
                    {
                        continue;
                    }
                }

                // Rules whose FIELD_NAME is not a property of T are skipped.
                var props = ReflectionTool.GetPropertyInfoFromCache(type, def.FIELD_NAME);
                if (props == null)
                {
                    continue;
                }

                object oldValue = props.GetValue(data);

                //未强制设置默认值时,因字段已有数据,不进行更新
                if (def.IS_FORCE_SET_VALUE != "Y"
                    && oldValue != null)
                {
                    if (Utility.IsDecimal(props.PropertyType) && oldValue.ToString().Length > 0 && Convert.ToDecimal(oldValue) != 0)
                    {
                        continue;
                    }
                    if (Utility.IsDateTime(props.PropertyType) && oldValue.ToString().Length > 0 && Convert.ToDateTime(oldValue) != default)
                    {
                        continue;
                    }
                    if (Utility.IsString(props.PropertyType) && !string.IsNullOrEmpty(Convert.ToString(oldValue)))
                    {
                        continue;
                    }
                }

                //不从其他表中带值,仅设置默认值
                if (def.IS_SET_DEFAULT_VALUE != "N")
                {
                    props.SetValue(data, ChangeType(def.DEFAULT_VALUE, props.PropertyType));
                }
                else
                {
                    //从其他表中带值,并根据默认规则设置默认值
                    SetDataDefaultByFromTable(data, props, def, fromDatas);
                }
            }
        }

        /// <summary>
        /// Same table and namespace filtering as the first overload, but driven by
        /// DataDefaultConfigSetting. Emptiness is judged by CheckFieldValIsNotNull, and
        /// IS_MUST_EVALUATION forces the write. This overload never copies values from other
        /// tables.
        /// </summary>
        public static void SetDataDefault<T>(T data, List<SCM.WMS7.Service.Common.Processor.DataDefaultProcessor.DataDefaultConfigSetting> defaultSettings, bool matchTable = true, Dictionary<Type, object> fromDatas = null)
        {
            if (data == null || defaultSettings == null)
            {
                return;
            }

            var type = typeof(T);
            if (matchTable == true && type.Namespace.StartsWith("SCM.WMS7.Model.Models") == false)
            {
                return;
            }

            foreach (var def in defaultSettings)
            {
                if (matchTable == true)
                {
                    if (type.Name != def.TABLE)
                    {
                        continue;
                    }
                }

                var props = ReflectionTool.GetPropertyInfoFromCache(type, def.FIELD);
                if (props == null)
                {
                    continue;
                }

                object oldValue = props.GetValue(data);
                // The two empty branches fall through on purpose: an empty field, or a forced rule
                // on a filled field, goes on to the assignment. Every other case moves to the next
                // rule.
                if (!CheckFieldValIsNotNull(props, oldValue) )
                {
                    //字段为空情况下，赋值

                }
                else if (def.IS_MUST_EVALUATION == "Y")
                {
                    // 强制赋值情况下，赋值

                }
                else
                {
                    continue;
                }

                // An empty DEFAULT_VALUE writes nothing, even when the rule is forced.
                if (string.IsNullOrEmpty(def.DEFAULT_VALUE))
                {
                    continue;
                }

                //不从其他表中带值,仅设置默认值
                props.SetValue(data, Convert.ChangeType(def.DEFAULT_VALUE, Nullable.GetUnderlyingType(props.PropertyType) ?? props.PropertyType));
            }
        }

        /// <summary>
        /// Null is empty. A value counts as filled only if it is a non-zero decimal, a date other
        /// than default, or a string that stays non-empty after GetRealString. Values of any other
        /// type return false, so SetDataDefault treats them as empty and overwrites them.
        /// </summary>
        public static bool CheckFieldValIsNotNull(PropertyInfo prop, object val )
        {
            if (val == null)
            {
                return false;
            }

            if (Utility.IsDecimal(prop.PropertyType) && val.ToString().Length > 0 && Convert.ToDecimal(val) != 0)
            {
                return true;
            }

            if (Utility.IsDateTime(prop.PropertyType) && val.ToString().Length > 0 && Convert.ToDateTime(val) != default)
            {
                return true;
            }

            if (Utility.IsString(prop.PropertyType) && !string.IsNullOrEmpty(GetRealString(val.ToString())))
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
