/*
 * Helpers that services share, mostly static and independent of one another. They convert a DTO's
 * option-type lot attributes between code and code name, write per-SKU inventory-sync event logs
 * when a system setting enables the operation, read sub-module settings from a system code table,
 * and build code dictionaries for the current warehouse. Others parse fraction strings, turn a
 * year and week into a Monday-to-Sunday range, find subsets of decimals that add up to a target,
 * and match query fields or field names to entity types. They share no state of their own: caches,
 * repositories and settings come from the work context, and the login user comes from UserContext.
 */
using AutoMapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.TagHelper.DynamicEditor;
using Quantum.Framework;
using SCM.Contract.ConvertValue.WMS7;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy;
using SCM.WMS7.Proxy.IService.ThirdParty;
using SCM.WMS7.Proxy.Mobile;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WmsSetting;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.Common
{
    public partial class CommonMethod
    {
        /// <summary>
        /// Raises one inventory-sync event per SKU, only when setting SYS-Jalvavia-10001 lists this
        /// operation type. Every failure, including a bad payload, is logged and swallowed, so the
        /// caller's business operation never fails because of the sync.
        /// </summary>
        /// <summary>
        /// The option-list lot attributes of the SKU's lot template (rows of type 40/50 whose
        /// LOT_ATTR_VALUE names a code group) on dto: with toName a stored code becomes its code
        /// name (as the lot attribute screens show it), otherwise a code name given becomes its
        /// code. Other values stay as they are; codes may be handed in preloaded.
        /// </summary>
        public static void ConvertDtoLotOptions<T>(string ownerId, string skuId, T dto, IWmsWorkContext unity, bool toName = false, List<lot_attribute_code> codes = null)
        {
            // A null dto leaves nothing to convert, so the method returns before touching the
            // cache.
            if (dto == null)
            {
                return;
            }
            // CacheOwnerInfo is filled on demand, so AddSkus must run before GetSku can return the
            // SKU.
            var ownerInfo = unity.Resolve<CacheOwnerInfo>();
            ownerInfo.AddSkus(ownerId, new[] { skuId });
            var skuModel = ownerInfo.GetSku(ownerId, skuId, false);
            // With no SKU row or no lot template there are no option attributes, and the dto stays
            // unchanged.
            if (skuModel == null || string.IsNullOrEmpty(skuModel.LOT_TEMPLATE_ID))
            {
                return;
            }
            // The template details follow the same pattern: they are loaded into the cache first,
            // then read back.
            ownerInfo.AddLotTemplateDetails(new[] { skuModel.LOT_TEMPLATE_ID });
            var optionDetails = ownerInfo.GetLotTemplateDetails(skuModel.LOT_TEMPLATE_ID)
                .Where(n => (n.LOT_ATTR_TYPE == "40" || n.LOT_ATTR_TYPE == "50") && !string.IsNullOrEmpty(n.LOT_ATTR_VALUE)).ToList();
            if (optionDetails.Count == 0)
            {
                return;
            }
            // The group ids are de-duplicated so one query fetches the active codes of every group
            // involved. A codes list supplied by the caller is used as it is, even when empty.
            // Values whose group is absent from it then stay unchanged.
            var groupIds = optionDetails.Select(n => n.LOT_ATTR_VALUE).Distinct().ToList();
            codes ??= unity.Resolve<CrudRepositoryBase>().GetByQuery<lot_attribute_code>(n => groupIds.Contains(n.GROUP_ID) && n.IS_ACTIVE == "Y");
            foreach (var detail in optionDetails)
            {
                // LOT_ATTR_FIELD names the dto property. A null field becomes an empty name,
                // because GetProperty throws on null. Property lookup is case-sensitive.
                var property = typeof(T).GetProperty(detail.LOT_ATTR_FIELD ?? string.Empty);
                // Only writable string properties are converted; properties of any other type are
                // skipped.
                if (property == null || property.PropertyType != typeof(string) || !property.CanWrite)
                {
                    continue;
                }
                var value = property.GetValue(dto) as string;
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }
                // The direction decides which column is matched. For example, with a code "01"
                // named "Red" in the detail's group, toName turns "01" into "Red", and otherwise
                // "Red" becomes "01". If several codes share a name, the first in the list wins.
                var code = toName
                    ? codes.FirstOrDefault(n => n.GROUP_ID == detail.LOT_ATTR_VALUE && n.CODE_ID == value)
                    : codes.FirstOrDefault(n => n.GROUP_ID == detail.LOT_ATTR_VALUE && n.CODE_NAME == value);
                // When nothing matches, the value is left as it was, so unknown or
                // already-converted values pass through.
                if (code != null)
                {
                    property.SetValue(dto, toName ? code.CODE_NAME : code.CODE_ID);
                }
            }
        }

        public static void SendInvChangeMessage(List<string> skuIDs, string oprationType, List<object> data = null)
        {
            // The entire body sits inside this try, so setting lookups, casts and mapping errors
            // all end in the log call below.
            try
            {
                var unity = UnityTool.GetUnityContainer();
                //判断配置
                var tempSetting = unity.Resolve<CrudRepository<sys_setting>>().Get(d => d.SYS_SETTING_ID == "SYS-Jalvavia-10001");
                // A missing or blank setting turns the sync off for every operation type.
                if (tempSetting == null || string.IsNullOrEmpty(tempSetting.VALUE))
                {
                    return;
                }
                // The check is a substring test on the setting value. For example, a value of
                // "ReceivingIn,InvHold" enables both of those types.
                if (!tempSetting.VALUE.Contains(oprationType))
                {
                    return;
                }
                // The warehouse, user and session are read once here and captured by each task
                // closure, so every event carries the caller's context.
                var whgid = GetWhGid(unity);
                var whModel = GetWh(unity);
                DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();
                string sessionId = UserContext.GetUserSessionID();

                // One event is written per entry in skuIDs; a SKU listed twice yields two events.
                foreach (var sku in skuIDs)
                {

                    // The operation type decides which type the items in data are cast to. For
                    // each SKU, the first item with a matching SKU_ID is used. Types that are not
                    // listed fall to default and write nothing.
                    switch (oprationType)
                    {
                        case "ReceivingIn":
                        case "ReceivingCancel":
                            var receiptDetail = data.Select(d => d as receipt_detail).FirstOrDefault(d => d.SKU_ID == sku);
                            var infoDto = new ReceiptDetailDTO();
                            // The entity is mapped to its DTO so that the serialized payload has
                            // the DTO's shape.
                            WmsAutoMapper.Mapper.Map<receipt_detail, ReceiptDetailDTO>(receiptDetail, infoDto);
                            ScopedTask.Run(taskUnity =>
                            {
                                // The event key is the warehouse gid concatenated with the SKU;
                                // for example, "W1" and "S9" give "W1S9".
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), infoDto.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "PutawayOk":
                        case "PutawayCancel":
                            var putawayTaskDetail = data.Select(d => d as putaway_task_detail).FirstOrDefault(d => d.SKU_ID == sku);
                            var infoDto1 = new PutawayTaskDetailEditDTO();
                            WmsAutoMapper.Mapper.Map<putaway_task_detail, PutawayTaskDetailEditDTO>(putawayTaskDetail, infoDto1);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), infoDto1.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "InvAdj":
                            var info2 = data.Select(d => d as InvAdjDetailQueryDTO).FirstOrDefault(d => d.SKU_ID == sku);
                            // The item is already a DTO, so it is serialized without mapping.
                            // WH_ID is set on the caller's own object inside data.
                            info2.WH_ID = whgid;
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), info2.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "ShippingOk":
                            var shippingPickDetail = data.Select(d => d as shipping_pick_detail).FirstOrDefault(d => d.SKU_ID == sku);
                            var infoDto3 = new ShippingPickDetailQueryDTO();
                            WmsAutoMapper.Mapper.Map<shipping_pick_detail, ShippingPickDetailQueryDTO>(shippingPickDetail, infoDto3);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), infoDto3.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "ShippingCancel":
                            var shippingDetailHistory = data.Select(d => d as shipping_detail_history).FirstOrDefault(d => d.SKU_ID == sku);
                            var infoDto7 = new ShippingDetailHistoryEditDTO();
                            WmsAutoMapper.Mapper.Map<shipping_detail_history, ShippingDetailHistoryEditDTO>(shippingDetailHistory, infoDto7);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), infoDto7.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "OrderSave":
                            // Order-save items arrive as ShippingOrderDetailEditDTO, so no mapping
                            // step is needed.
                            var info4 = data.Select(d => d as ShippingOrderDetailEditDTO).FirstOrDefault(d => d.SKU_ID == sku);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), info4.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "OrderCancel":
                            var shipping_order_detail = data.Select(d => d as shipping_order_detail).FirstOrDefault(d => d.SKU_ID == sku);
                            var infoDto8 = new ShippingOrderDetailEditDTO();
                            WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingOrderDetailEditDTO>(shipping_order_detail, infoDto8);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), infoDto8.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "InvCancelHold":
                        case "InvHold":
                            var info5 = data.Select(d => d as InvHoldEditDTO).FirstOrDefault(d => d.SKU_ID == sku);
                            // As with InvAdj, WH_ID is written onto the caller's DTO before
                            // serialization.
                            info5.WH_ID = whgid;
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), info5.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        case "InvTransfer":
                            var inv_transfer_detail = data.Select(d => d as inv_transfer_detail).FirstOrDefault(d => d.SKU_ID == sku);
                            var infoDto6 = new InvTransferDetailEditDTO();
                            WmsAutoMapper.Mapper.Map<inv_transfer_detail, InvTransferDetailEditDTO>(inv_transfer_detail, infoDto6);
                            ScopedTask.Run(taskUnity =>
                            {
                                MessageTool.SaveEventLog("WMS", C.R("WMS库存同步"), infoDto6.JsonSerializer(), userInfo, sessionId, null, null, whgid + sku, null, whModel);
                            });
                            break;
                        default:
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the calling operation carries on.
                // The inner exception is appended through string concatenation.
                LogEx.LogError(ex.Message + ex.InnerException);
            }
        }
        /// <summary>
        /// 获取当前时间
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentDate()
        {
            // Uses the local clock in 24-hour format with seconds precision.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        /// <summary>
        /// 获取线程数
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="detailCode"></param>
        /// <returns></returns>
        public static int GetSubModuleThreadsCount(IWmsWorkContext unity, string detailCode, int minThread = 1)
        {
            // The row is looked up by detailCode in the SUB_MODULE_THREADS_COUNT code set, and its
            // SYS_CODE_DESCR_EN holds the number.
            var sysCodeSetting = new SysCodeSetting(SysCodeSetting.SUB_MODULE_THREADS_COUNT, unity);
            var detail = sysCodeSetting.GetDetail(detailCode);
            int count = 0;
            // A missing row, blank text or non-integer text falls back to the warehouse-wide
            // thread count.
            if (detail == null || string.IsNullOrEmpty(detail.SYS_CODE_DESCR_EN) || !int.TryParse(detail.SYS_CODE_DESCR_EN, out count))
            {
                count = CacheMethod.GetWhThreadCount("");
            }
            // The result never drops below minThread. With the default of 1, "0" or "-3" give 1,
            // while "8" gives 8.
            return Math.Max(minThread, count);
        }

        /// <summary>
        /// 加载代码表基础数据
        /// </summary>
        public static Dictionary<string, string> GetSysCodeDictonary(string param, IWmsWorkContext _unity, Func<string, bool> filter = null)
        {
            // Resolves the registered system-code converter and asks it for the dictionary of
            // param, scoped to the current warehouse.
            var result = ((IWMSConvertValue)Quantum.Framework.Core.StandardLib.WebUI.AttributeTool.ConvertValueRegister.ResolveConvertValue<IConvertSysCode>()).GetConvertDictionary(param, GetWhInfo(_unity));

            if (filter != null)
            {
                // The keys are copied with ToList before removing, because removing entries while
                // enumerating Keys would throw. Keys for which the filter returns false are
                // dropped.
                result.Keys.Where(n => !filter(n)).ToList().ForEach(n => { result.Remove(n); });
            }
            return result;
        }
        public static Dictionary<string, string> GetConvertAttrCodeDictionary(string param, IWmsWorkContext _unity)
        {
            // Same as GetSysCodeDictonary but with the attribute-code converter and without a
            // filter.
            return ((IWMSConvertValue)Quantum.Framework.Core.StandardLib.WebUI.AttributeTool.ConvertValueRegister.ResolveConvertValue<IConvertAttrCode>()).GetConvertDictionary(param, GetWhInfo(_unity));
        }

        /// <summary>
        /// 根据当前仓库获取仓库配置信息
        /// </summary>
        /// <param name="whgid"></param>
        /// <returns></returns>
        public static WHConfigQueryDTO GetWHConfigByWHGID(string whgid)
        {
            try
            {
                var _iWareHouseService = WareHouseServiceProxy.GetInstance();
                return _iWareHouseService.GetWHConfigByWHGID(whgid);
            }
            catch (Exception ex)
            {
                // Proxy calls wrap the real error, so the innermost exception is rethrown in its
                // place.
                throw GetActualException(ex);
            }
        }
        /// <summary>
        /// 获取真正异常 跨项目调用抛出的错误为新异常 非原始异常 原始异常在inner中
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        private static Exception GetActualException(Exception ex)
        {
            // Recurses down the InnerException chain. For a chain A→B→C, the result is C.
            if (ex.InnerException == null)
            {
                return ex;
            }
            return GetActualException(ex.InnerException);
        }

        /// <summary>
        /// 将分子 分母字符串转为decimal
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static decimal ConvertString2Decimal(string str)
        {
            // Null or empty input counts as zero.
            if (string.IsNullOrEmpty(str))
            {
                return 0;
            }
            var result = decimal.Zero;
            // A slash only counts when it is not the first character, so "/4" takes the
            // plain-number branch and fails to parse, giving 0.
            if (str.IndexOf("/") > 0)
            {
                var numerator = decimal.Zero;
                var denominator = decimal.Zero;
                // Only the first two parts are used, so "1/2/3" is read as 1/2.
                var stralray = str.Split('/');

                // TryParse uses the current culture. An unparsable numerator stays 0, so "x/4"
                // gives 0.
                decimal.TryParse(stralray[0], out numerator);
                decimal.TryParse(stralray[1], out denominator);
                // A zero or unparsable denominator throws instead of dividing by zero. For
                // example, "3/4" gives 0.75.
                if (denominator == decimal.Zero)
                {
                    throw new Exception(str + ",有误");
                }
                result = numerator / denominator;
            }
            else
            {
                // If plain text fails to parse, result stays 0.
                decimal.TryParse(str, out result);
            }
            return result;
        }
        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="year"></param>
        /// <param name="week"></param>
        /// <returns></returns>
        public static Dictionary<String, System.DateTime> ConvertWeet2Day(int year, int week)
        {
            int i = 0;
            // Years from 0 and weeks from 1 to 54 pass these checks.
            if (year < 0) throw new Exception("年份错误，必须大于等于0");
            if (week < 1 || week > 54) throw new Exception("周次错误，必须位于 1 .. 53 之间");
            // Each week after the first adds 7 days counted from January 1.
            i += 7 * (week - 1);
            DateTime dt1 = DateTime.Parse(year.ToString() + "-01-01");
            // Subtracts the days between Monday and January 1's weekday, so week 1 starts on the
            // Monday on or before January 1. For example, when January 1 is a Wednesday, week 1
            // gives i = -2 and week 3 gives i = 12.
            switch (dt1.DayOfWeek)
            {
                case DayOfWeek.Tuesday:
                    i -= 1;
                    break;
                case DayOfWeek.Wednesday:
                    i -= 2;
                    break;
                case DayOfWeek.Thursday:
                    i -= 3;
                    break;
                case DayOfWeek.Friday:
                    i -= 4;
                    break;
                case DayOfWeek.Saturday:
                    i -= 5;
                    break;
                case DayOfWeek.Sunday:
                    i -= 6;
                    break;
            }
            DateTime dt2 = dt1.AddDays(i);
            Dictionary<String, System.DateTime> dict = new Dictionary<String, System.DateTime>();
            // Start is that Monday at midnight and End is the Sunday six days later.
            dict.Add("Start", dt2);
            dict.Add("End", dt2.AddDays(6));
            return dict;

        }
        /// <summary>
        /// 拆单 计算decimal集合
        /// </summary>
        /// <param name="candidates">源数据 ls.Min() ~ ls.Max()</param>
        /// <param name="target">ls.Sum()</param>
        /// <returns></returns>
        public static List<decimal> CombinationSumMinLength(decimal[] candidates, decimal target)
        {
            var result = new List<decimal>();
            var ls = CombinationSum(candidates, target);
            // With no matching combination, an empty list is returned.
            if (ls.Any())
            {
                // Among combinations of equal, shortest length, the first one found by the search
                // wins. For example, {1,2,3,5} with target 5 yields [2,3] and then [5], so the
                // result is [5].
                int minLength = ls.Min(n => n.Count);
                result = ls.First(n => n.Count == minLength);
            }
            return result;
        }
        /// <summary>
        /// decimal 划分集合
        /// </summary>
        /// <param name="candidates"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static List<List<decimal>> CombinationSum(decimal[] candidates, decimal target)
        {
            var result = new List<List<decimal>>();
            // Sorting is required: both the break on overshoot and the skipping of duplicates
            // depend on ascending order.
            candidates = candidates.OrderBy(n => n).ToArray();
            CombinationSum(candidates, target, result, new List<decimal>(), 0);
            return result;
        }
        private static void CombinationSum(decimal[] candidates, decimal target, List<List<decimal>> result, List<decimal> current, int startIndex)
        {
            for (int i = startIndex; i < candidates.Length; i++)
            {
                // Skips a value equal to the one before it at the same depth, so {2,2,3} with
                // target 5 reports [2,3] only once.
                if (i > startIndex && candidates[i].Equals(candidates[i - 1]))
                    continue;

                // The running sum is recomputed from current on each step rather than passed down.
                var val = current.Sum() + candidates[i];
                if (val < target)
                {
                    var temp = new List<decimal>(current);
                    temp.Add(candidates[i]);
                    // Recursing from i + 1 means each position is used at most once per
                    // combination.
                    CombinationSum(candidates, target, result, temp, i + 1);
                }
                else if (val > target)
                {
                    // Every later candidate is at least as large, so the remaining branch cannot
                    // reach the target.
                    break;
                }
                else
                {
                    // A copy is stored so that sibling branches do not share the list.
                    var temp = new List<decimal>(current);
                    temp.Add(candidates[i]);
                    result.Add(temp);
                }
            }
        }

        /// <summary>
        /// 全文检索补齐 querymodel的prefix字段 
        /// </summary>
        /// <param name="search"></param>
        /// <param name="tableType"></param>
        public static void FullSearchParameter(SearchParameters search, List<Type> tableType)
        {
            foreach (var item in search.QueryModel.Items)
            {
                // Items that already have a prefix are left alone.
                if (string.IsNullOrWhiteSpace(item.Prefix))
                {
                    foreach (var type in tableType)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Prefix))
                        {
                            break;
                        }
                        // The first type in list order that has a property named Field supplies
                        // the prefix; the check above stops the search once a prefix is set.
                        if (type.GetProperty(item.Field) != null)
                        {
                            item.Prefix = type.Name;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 全文检索补齐 querymodel的prefix字段 
        /// </summary>
        /// <param name="search"></param>
        /// <param name="tableType"></param>
        public static void FullSearchParameter(SearchParameters search, Dictionary<string, Type> tableType)
        {
            foreach (var item in search.QueryModel.Items)
            {
                {
                    // The inner check skips items that already have a prefix, and the dictionary
                    // key, not the type name, becomes the prefix.
                    foreach (var type in tableType)
                    {
                        if (!string.IsNullOrWhiteSpace(item.Prefix))
                        {
                            break;
                        }
                        if (type.Value.GetProperty(item.Field) != null)
                        {
                            item.Prefix = type.Key;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public static List<DTOQueryUserInfo> GetUsers(List<string> userIds, int pagesize = 200)
        {
            var userInfo = UserContext.GetLoginUser();
            // Limits the search to the login user's TTID and the given user ids, with pagesize
            // passed as the page size.
            SearchParameters search = Common.CommonMethod.BuildSearchParameters(
                                   pagesize,
                                   new ConditionItem()
                                   {
                                       Field = "TTID",
                                       Method = QueryMethod.Equal,
                                       Value = userInfo.TTID
                                   },
                                   new ConditionItem()
                                   {
                                       Field = "UserID",
                                       Method = QueryMethod.In,
                                       Value = userIds.ToArray()
                                   }
                             );
            var infolist = Proxy.ThirdParty.SCMRoleManageClinet.GetInstance().GetUsers(search);
            return infolist;
        }

        /// <summary>
        /// 根据当前值找到列表中下个值
        /// </summary>
        /// <param name="sortIdList">处理的列表</param>
        /// <param name="currentVal">当前值</param>
        /// <param name="direction">正向还是反向</param>
        /// <returns></returns>
        public static string CalcNext(List<string> sortIdList, string currentVal, SCM.WMS7.DTO.Enum.LocDirection direction = LocDirection.Desc)
        {
            // An empty list or an empty current value cannot be stepped through, so a business
            // error is raised.
            if (sortIdList == null || !sortIdList.Any() || string.IsNullOrEmpty(currentVal))
            {
                throw new BusinessException(C.R("排序参数有误"));
            }
            var firstIndex = sortIdList.IndexOf(currentVal); var nextVal = string.Empty;
            // IndexOf returns the first occurrence, so with duplicate values the step starts
            // from the earliest copy.
            var index = firstIndex;
            // Walks the list circularly and skips empty entries. Desc moves forward and Asc moves
            // backward. For example, in ["A","","C"], Desc from "A" returns "C", and so does Asc
            // from "A". If every other entry is empty, the loop stops back at the starting entry
            // and returns it.
            while (true)
            {
                if (direction == SCM.WMS7.DTO.Enum.LocDirection.Desc)
                {
                    if (sortIdList.Count - 1 == index) index = 0;
                    else index++;
                }
                else if (direction == SCM.WMS7.DTO.Enum.LocDirection.Asc)
                {
                    if (index == 0) index = sortIdList.Count - 1;
                    else index--;
                }
                nextVal = sortIdList[index];
                if (!string.IsNullOrEmpty(nextVal) || index == firstIndex) { break; }
                currentVal = sortIdList[index];
            }

            return nextVal;
        }

        public static Type[] GetModelTypesByDTO<T>()
        {
            Type[] condType = null;
            // Maps each supported DTO to the entity types that store its fields; any other type
            // gets null.
            if (typeof(T) == typeof(ShippingOrderEditDTO))
            {
                condType = new[] { typeof(shipping_order), typeof(shipping_trade_partner), typeof(shipping_transport), typeof(shipping_udf) };
            }
            if (typeof(T) == typeof(ShippingOrderDetailEditDTO))
            {
                condType = new[] { typeof(shipping_order_detail), typeof(shipping_detail_lot), typeof(shipping_detail_udf) };
            }
            return condType;
        }
        public static string GetDBTableName(string fieldName, string tableName, params Type[] types)
        {
            // Entity class names are lower case, so tableName is lowered to match them. The named
            // table is preferred when it has the field; otherwise the first type with the field is
            // used.
            var one = types.FirstOrDefault(f => f.Name == tableName.ToLower());
            if (one != null && one.GetProperty(fieldName) != null)
            {
                return one.Name.ToUpper();
            }
            return GetDBTableName(fieldName, types);
        }


        /// <summary>
        /// 根据字段名查找DBContext中的字段
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="types"></param>
        /// <returns></returns>
        public static string GetDBTableName(string fieldName, params Type[] types)
        {
            // Returns the upper-cased name of the first type, in argument order, with a property
            // of that exact name, for example "SHIPPING_ORDER", or null if none has one.
            if (types.Length > 0)
            {
                foreach (var item in types)
                {
                    if (item.GetProperty(fieldName) != null)
                    {
                        return item.Name.ToUpper();
                    }
                }
            }
            return null;
        }

        public static string GetSubConfig(IWmsWorkContext unity, string detailCode)
        {
            // Reads the same SUB_MODULE_THREADS_COUNT code set as GetSubModuleThreadsCount but
            // returns the raw text, or an empty string when the row or its text is missing.
            var sysCodeSetting = new SysCodeSetting(SysCodeSetting.SUB_MODULE_THREADS_COUNT, unity);
            var detail = sysCodeSetting.GetDetail(detailCode);
            if (detail == null || string.IsNullOrEmpty(detail.SYS_CODE_DESCR_EN))
            {
                return string.Empty;
            }
            return detail.SYS_CODE_DESCR_EN;
        }
    }
}
