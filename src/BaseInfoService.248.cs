/*
 * Builds one stockup summary per shipping wave, or per wave and customer, for waves the current
 * user may work on. Waves are filtered by status, an optional wave id and mode, and permitted
 * order ids taken from licence keys and authorised areas or locations. For each wave it loads the
 * wave's orders and pickable stockup details. It can keep only the heaviest priority SKUs. Each
 * summary is then labelled with its status description and a system setting.
 */
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.Log.Dto;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Web;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework.Utility;
using AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Common.BusinessRule;
using SCM.WMS7.DTO.Cmd;
using SCM.WMS7.Service.ProxyService;
using SCM.WMS7.Service.Common.Extension;
using Quantum.FrameWorkCore.EFEx.Sql;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.Service.Common.CacheService;
using Dapper;
using MySqlConnector;
using SCM.WMS7.DTO.Export;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据服务
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns an empty list when no wave matches. Wave summaries come in the order their
        /// details are grouped by wave id. With groupByCustomer, one summary is added per customer
        /// that has stockup details in the wave.
        /// </summary>
        public List<WaveQueryDetailSummaryDTO> SearchShippingWaveStockupSummary(string waveId, string waveMode, string customerId, List<string> LocUsages, bool groupByCustomer = false, List<string> waveStatus = null, string isfirstpick = "N", string picktype = "", bool? isWeighted = null, string zoneid = null, List<int> StockupStatusSc = null)
        {

            var resultList = new List<WaveQueryDetailSummaryDTO>();
            // A null or empty waveStatus falls back to the six statuses listed here.
            if (waveStatus == null || waveStatus.Count == 0)
            {
                waveStatus = new List<string> { WaveStatus.New.ToString(), WaveStatus.PartAllocated.ToString(), WaveStatus.Allocated.ToString(),
                                    WaveStatus.PartPicked.ToString(),WaveStatus.PartStockup.ToString(),
                                      WaveStatus.Stockup.ToString() };
            }
            // The wave status condition is always applied. The optional wave id and mode
            // conditions are appended to the same QueryModel.
            var search = CommonMethod.BuildSearchParameters(9999, new[]{
                new ConditionItem{
                    Field="WAVE_STATUS_SC",
                    Method= QueryMethod.In,
                    Value=waveStatus.ToArray()
                },
            });
            if (!string.IsNullOrEmpty(waveId))
            {
                // Contains matches part of the id, so "W01" can select several waves, such as W010
                // and W011.
                search.QueryModel.Items.Add(
                       new ConditionItem
                       {
                           Field = "WAVE_ID",
                           Method = QueryMethod.Contains,
                           Value = waveId,
                       });
                // This replaces the PageInfo built above with a new one whose only set value is
                // PageSize 9999.
                search.PageInfo = new PageInfo() { PageSize = 9999 };
            }
            if (!string.IsNullOrEmpty(waveMode))
            {
                search.QueryModel.Items.Add(
                       new ConditionItem
                       {
                           Field = "WAVE_OPERATION_MODE",
                           Value = waveMode,
                       });
            }
            //单号权限
            var config = unity.Resolve<WHConfigQueryDTO>();
            // Stays null when neither permission source returns a list. Null is passed on to
            // SearchShippingWave as is, and is kept apart from an empty list until the later null
            // checks.
            List<string> headerIdList = null;
            // A comma-separated zoneid is split with empty parts dropped, so "Z1,,Z2" becomes Z1
            // and Z2. An empty or null zoneid passes null.
            var userLisenceKeyIDList = UserLisenceMethod.RenUserLisenceKeyID<wave_detail>("PK", unity.Resolve<WHConfigQueryDTO>(), zoneIdList: string.IsNullOrEmpty(zoneid) ? null : zoneid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),levels:AreaAuthFilterLevel.LPN);
            if (userLisenceKeyIDList != null)
            {
                headerIdList = headerIdList ?? new List<string>();
                // AddRange keeps any duplicates from the licence key list.
                headerIdList.AddRange(userLisenceKeyIDList);
            }
            var accessUserInfo = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            // The same zone split as above. The resulting areas and locations also feed the
            // order-id lookup below and the stockup detail query.
            var validAreaAndLocIds = CommonMethod.GetValidAuthorizationLocs(accessUserInfo, sessionId, config,false, unity, zoneList: string.IsNullOrEmpty(zoneid) ? null : zoneid.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
            //主/收货权限,也要加到业务单的权限列表里面
            var loginIdLisenceKeyIDList = CommonMethod.ExecAddAuthAreaOrLocByOrderID("PK", config, unity, null, null, validAreaAndLocIds);
            if (loginIdLisenceKeyIDList != null)
            {
                headerIdList = headerIdList ?? new List<string>();
                // Union also removes duplicates already in headerIdList: ["A","A"] union ["B"]
                // gives ["A","B"].
                headerIdList = headerIdList.Union(loginIdLisenceKeyIDList).ToList();
            }
            //1.获取符合条件的波次
            var waves = SearchShippingWave(search, headerIdList);
            // With no waves, resultList stays empty and the labelling step is skipped.
            if (waves.Count > 0)
            {
                // Makes the list non-null for the detail calls. An empty list here is turned back
                // into null for GetShippingStockupDetails.
                headerIdList = headerIdList ?? new List<string>();
                var shippingWaveService = unity.Resolve<IShippingWaveService>();
                var waveIds = waves.Select(n => n.WAVE_ID).ToList();
                //1.按波次获取波次详情
                List<WaveDetailQueryDTO> allWaveDetails = null;
                // One wave uses GetDetails. Several waves use GetAllDetails, sorted by WAVE_ID so
                // the grouping below meets waves in id order.
                if (waves.Count == 1)
                    allWaveDetails = shippingWaveService.GetDetails(waveIds.First(), headerIdList);
                else
                    allWaveDetails = shippingWaveService.GetAllDetails(waveIds, headerIdList).OrderBy(n => n.WAVE_ID).ToList();
                //波次模板信息
                Dictionary<string, int> waveTemplate = new Dictionary<string, int>();
                //优先拣货品数量
                if (isfirstpick == "Y")
                {
                    // Runs only when isfirstpick is exactly "Y". It maps each wave to its
                    // template's PRIOR_PICK_SKU_COUNT, with a null count becoming 0.
                    var waveInfos = shippingWaveService.Search(CommonMethod.BuildSearchParameters(9999, new[]{
                                new ConditionItem{
                                    Field="WAVE_ID",
                                    Method= QueryMethod.In,
                                    Value=waveIds.ToArray()
                                },
                            }));
                    var templateIds = waveInfos.Select(s => s.WAVE_TEMPLATE_ID).Distinct().ToList();
                    var templates = shippingWaveService.GetWaveTemplateList(CommonMethod.BuildSearchParameters(9999, new[]{
                                new ConditionItem{
                                    Field="WAVE_TEMPLATE_ID",
                                    Method= QueryMethod.In,
                                    Value=templateIds.ToArray()
                                },
                            }));
                    foreach (var item in waveInfos)
                    {
                        var template = templates.FirstOrDefault(f => f.WAVE_TEMPLATE_ID == item.WAVE_TEMPLATE_ID);
                        if (template != null)
                        {
                            // A wave whose template is not found gets no entry, so its priority
                            // count is treated as 0 below. Dictionary.Add throws if the same
                            // WAVE_ID is added twice.
                            waveTemplate.Add(item.WAVE_ID, Convert.ToInt32(template.PRIOR_PICK_SKU_COUNT ?? 0));
                        }
                    }
                }
                foreach (var wave in allWaveDetails.GroupBy((n) => n.WAVE_ID))
                {
                    var waveid = wave.Key;
                    // Order ids come from this wave's detail rows. The page size passed on is
                    // their count.
                    var shippingOrderIds = wave.Select(n => n.SHIPPING_ORDER_ID).ToList();
                    //2.获取订单头信息
                    var searchParameters = CommonMethod.BuildSearchParameters(shippingOrderIds.Count, new[]{
                        new ConditionItem{
                            Field="SHIPPING_ORDER_ID",
                            Method=QueryMethod.In,
                            Value=shippingOrderIds }});
                    // Orders are returned sorted by customer, so customer groups are built in
                    // customer order.
                    searchParameters.PageInfo.SortField = "CUSTOMER_ID";
                    //同一波次允许订单从不同cus
                    var shippingOrders = GetShippingOrders(searchParameters);
                    //3.获取可拣货的库存信息
                    var shippingStockupDetails = GetShippingStockupDetails(waveid, null, customerId, null, isWeighted, LocUsages, null, picktype, null, null, headerIdList.Any() ? headerIdList : null, validAreaAndLocIds,zoneid, StockupStatusSc);
                    // A wave with no pickable stockup details adds no summary.
                    if (shippingStockupDetails.Count > 0)
                    {
                        if (isfirstpick == "Y")
                        {
                            var skuIds = shippingStockupDetails.Select(s => s.SKU_ID).Distinct().ToList();
                            var customers = shippingStockupDetails.Select(s => s.SKU_OWNER_ID).Distinct().ToList();
                            // 获取对应的量纲
                            var skuSearch = CommonMethod.BuildSearchParameters(9999, new[]{
                                new ConditionItem{
                                    Field="OWNER_ID",
                                    Method= QueryMethod.In,
                                    Value=customers.ToArray()
                                },
                                new ConditionItem{
                                    Field="SKU_ID",
                                    Method= QueryMethod.In,
                                    Value=skuIds.ToArray()
                                },
                            });
                            var skuList = GetSkuList(skuSearch, config);
                            // Quantities are summed per SKU and owner pair. Only STOCKUP_QTY is
                            // used in the ordering.
                            var skuWeights = shippingStockupDetails.GroupBy(a => new { a.SKU_ID, a.SKU_OWNER_ID }).Select(g => new
                            {
                                STOCKUP_QTY = g.Sum(s => s.STOCKUP_QTY),
                                PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                                g.Key.SKU_ID,
                                g.Key.SKU_OWNER_ID
                            }).ToList();
                            // Pairs are ranked by stocked-up quantity times the SKU's net weight,
                            // largest first, with SKU_ID breaking ties. Example: A with 10 × 2 =
                            // 20 and B with 5 × 5 = 25 gives B before A.
                            skuWeights = skuWeights.OrderByDescending(o => o.STOCKUP_QTY * skuList.FirstOrDefault(f => f.OWNER_ID == o.SKU_OWNER_ID && f.SKU_ID == o.SKU_ID).NET_WGT).ThenBy(t => t.SKU_ID).ToList();
                            //获取模板配置的SKU优先级数量
                            var num = waveTemplate.ContainsKey(waveid) ? waveTemplate[waveid] : 0;
                            if (num > 0)
                            {
                                // Keeps the top num pairs. Details of all other SKUs are dropped
                                // from shippingStockupDetails, and orders left without details are
                                // removed below.
                                skuWeights = skuWeights.Take(num).ToList();
                            }
                            //上面的数据要按照优先级重排
                            List<ShippingStockupDetailQueryDTO> sortedData = new List<ShippingStockupDetailQueryDTO>();
                            // The details are rebuilt in priority order. Matching is on SKU_ID
                            // and SKU_OWNER_ID, so each owner's SKU adds only its own details.
                            foreach (var item in skuWeights)
                            {
                                sortedData.AddRange(shippingStockupDetails.Where(w => w.SKU_ID == item.SKU_ID && w.SKU_OWNER_ID == item.SKU_OWNER_ID).ToList());
                            }
                            // From here on every use of the details sees only the reordered and
                            // possibly truncated rows.
                            shippingStockupDetails = sortedData;
                        }
                        var orderIds = shippingStockupDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                        // Keeps only orders that still have stockup details, so summaries never
                        // include orders with nothing to pick.
                        shippingOrders = shippingOrders.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                        if (shippingOrders.Count == 0)
                            continue;
                        if (groupByCustomer)
                        {
                            //4.按客户分组
                            foreach (var shippingOrderCustomerGroup in shippingOrders.GroupBy(n => n.CUSTOMER_ID))
                            {
                                var customerGroupShippingOrderIds = shippingOrderCustomerGroup.Select(n => n.SHIPPING_ORDER_ID).ToList();
                                // Each customer summary receives only the stockup details of that
                                // customer's orders.
                                resultList.Add(BuildShippingWaveStockupSummary(unity, waveid, shippingOrderCustomerGroup.Key,
                                    shippingOrderCustomerGroup.ToList(), shippingStockupDetails.Where(n => customerGroupShippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList()));
                            }
                            // This runs over the whole resultList, including earlier waves'
                            // summaries, and removes any whose status is Picked. The non-grouped
                            // path does not remove them.
                            resultList.RemoveAll(n => n.STATUS == WaveStatus.Picked.ToString());
                        }
                        else
                        {
                            resultList.Add(BuildShippingWaveStockupSummary(unity, waveid, null, shippingOrders, shippingStockupDetails));
                        }
                    }
                }
            }
            if (resultList.Count > 0)
            {
                string isCheckLpnBycustomer = "Y";
                // Setting SYS-10031 overrides the default "Y" only when it exists and has a
                // non-empty value. The same value is stamped on every summary.
                var setting = CacheMethod.GetSetting("SYS-10031", "", unity);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                {
                    isCheckLpnBycustomer = setting.VALUE;
                }

                var waveStatusSysCode = new SysCodeSetting(SysCodeSetting.WAVE_STATUS, unity);
                foreach (var summary in resultList)
                {
                    // Turns the status code into its display name from the wave status system
                    // codes.
                    summary.STATUS_DESC = waveStatusSysCode.GetDetailName(summary.STATUS);
                    summary.IS_CHECK_LPN_BYCUSTOMER = isCheckLpnBycustomer;
                }
            }
            return resultList;
        }
    }
}
