/*
 * Assigns a wave's stockup lines to caller-chosen target containers. DistributeStockup checks that
 * every requested LPN has stockup details in the wave's orders and no existing shipping container.
 * It then inserts one shipping container per LPN, marks that LPN's details released and commits
 * once at the end. Each container's convergence area comes from the string-returning
 * GetLocConvergeId, which tries a sampled detail first and then active location_converge rows
 * matched through FilterLocationConverge, RuleOrder and RuleFilter. LocationFilter separately
 * narrows active locations by a wave template's usage scope, zones and rule-set filters.
 */
using Dapper;
using MySqlConnector;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionEx.ValidateEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OutboundProcess;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Conditions;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Distribution;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Condition;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Validate;
using SCM.WMS7.Service.Common.SpProvider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 指定容器分货
    /// </summary>
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {
        public void DistributeStockup(string waveId, List<string> containerIds,string pickMode)
        {
            // Duplicates are dropped here so the count comparison against the grouped target LPNs
            // below compares distinct ids only.
            containerIds = containerIds.Distinct().ToList();
            // Collects the distinct shipping orders of the wave; stockup details are then
            // restricted to those orders and to the requested target LPNs.
            var orderIds = _repo.GetQueryableByQuery<wave_detail>(s => s.WAVE_ID == waveId,false).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var stockupDetails = _repo.GetByQuery<shipping_stockup_detail>(s => orderIds.Contains(s.SHIPPING_ORDER_ID) && containerIds.Contains(s.TO_LPN_ID), true);
            if(stockupDetails == null || stockupDetails.Count < 1)
            {
                throw new BusinessException($"{C.R("WAVE_ID")}:{waveId},{C.R("TO_LPN_ID")}{string.Join(",", containerIds)}{C.R("Outbound_000534")}");
            }

            // The template is read through the wave's WAVE_TEMPLATE_ID, and waveTemp is only used
            // with null-conditional access later.
            var waveModel = _repo.GetByID<wave>(waveId);
            var waveTemp = _repo.GetByID<wave_template>(waveModel?.WAVE_TEMPLATE_ID);
            // Sampled LPN rows of this wave that already carry a convergence area;
            // GetLocConvergeId checks these first.
            var locConvergeDetails = _repo.GetByQuery<wave_stockup_lpn_sampled_dtl>(n => n.WAVE_ID == waveId && containerIds.Contains(n.LPN_ID) && !string.IsNullOrEmpty(n.LOC_CONVERGE), true, true);
            // Each group is one target LPN and becomes exactly one shipping_container row.
            var stockupGroups = stockupDetails.GroupBy(n => n.TO_LPN_ID).ToArray();

            var toLpnIds = stockupGroups.Select(n => n.Key).ToArray();
            // Example: requested A, B, C but details exist only for A and C, so 2 != 3 and the
            // exception lists B.
            if(toLpnIds.Length != containerIds.Count)
            {
                var exList = containerIds.Except(toLpnIds).ToArray();
                throw new BusinessException($"{C.R("WAVE_ID")}:{waveId},{C.R("TO_LPN_ID")}{exList.Plain()}{C.R("Outbound_000098")}");
            }

            // The generator is only consulted when an LPN has no sampled container type and the
            // template's LPN_TASK_CONSTRAINT is "20".
            var generate = this._unity.Resolve<ContainersTypeTotalCapacityGenerate>();
            
            var locService = this._unity.Resolve<CacheLocationData>();

            // The LOC of each group's first detail is pre-registered with the location cache;
            // inside the loop the single LOC is registered again before GetLocation is read.
            var locIds = stockupGroups.Select(n => n.First().LOC).Distinct().ToList();
            locService.RegisterIds(locIds);

            // Fetched once before the loop. A match throws inside the loop, before Commit, so
            // containers inserted for earlier groups are not committed by this method.
            var existContainers = _repo.GetByQuery<shipping_container>(n => toLpnIds.Contains(n.SHIPPING_CONTAINER_ID), true);

            // All sampled LPN rows of the wave; matched by LPN_ID below to pick up a preset
            // CONTAINER_TYPE.
            var wslpnsdtls = _repo.GetByQuery<wave_stockup_lpn_sampled_dtl>(x => x.WAVE_ID == waveId, true);

            foreach (var stockupGroup in stockupGroups)
            {
                var containerId = stockupGroup.Key;
                var stockups = stockupGroup.ToArray();
                // The first detail supplies the order, LOC and PICK_AREA for the whole container,
                // so all details of one LPN are treated as sharing them.
                var stockup = stockupGroup.First();
                if (existContainers.FirstOrDefault(n => n.SHIPPING_CONTAINER_ID == containerId) != null)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_000533"), waveId, containerId));
                }

                var orderId = stockup.SHIPPING_ORDER_ID;
                // The trade partner of that order supplies warehouse, customer id and name for the
                // new container and the customer for convergence and container-type lookup.
                var partner = _repo.Get<shipping_trade_partner>(s => s.SHIPPING_ORDER_ID == orderId);
                
                var convergeId = GetLocConvergeId(locConvergeDetails, containerId, orderId, partner.CUSTOMER_ID);
                var sampled = wslpnsdtls.Find(x => x.LPN_ID == stockupGroup.Key);

                // Precedence for the type: the sampled row's CONTAINER_TYPE, otherwise the
                // generated type from customer and location group, otherwise null.
                string containerType = sampled?.CONTAINER_TYPE;
                if (string.IsNullOrWhiteSpace(containerType) && waveTemp?.LPN_TASK_CONSTRAINT == "20")
                {
                    locService.Register(stockup.LOC);
                    var locModel = locService.GetLocation();
                    containerType = generate.Generate(partner.CUSTOMER_ID, locModel?.LOC_GROUP)?.CONTAINER_SYS_CODE;
                }

                // New containers start with STATUS 10, creation mode "10", SCONTAINER_UDF10 "N"
                // and the caller's pick mode.
                var container = new shipping_container()
                {
                    WH_ID = partner.WH_ID,
                    SHIPPING_CONTAINER_ID = containerId,
                    CUSTOMER_ID = partner.CUSTOMER_ID,
                    CUSTOMER_NAME = partner.CUSTOMER_NAME,
                    CONTAINER_CREATION_MODE = "10",
                    STATUS = 10,
                    LOC_CONVERGE = convergeId,
                    SCONTAINER_UDF10 = "N",
                    PICK_AREA = stockup.PICK_AREA,
                    PICK_MODE = pickMode,
                    SHIPPING_CONTAINER_TYPE = containerType
                };
                AutoFillModelData(container);
                _repo.Insert(container);
                // Status handling runs after Insert, on the same container instance.
                SetContainerStatus(container);
                foreach (var detail in stockups)
                {
                    // Every detail of this LPN is set to release status "20"; the updates are
                    // committed with the container inserts.
                    detail.RELEASE_STATUS = "20";
                    _repo.Update(detail);
                }
            }
            // A single commit covers all groups, so the batch is written together when no
            // exception was thrown.
            _unitofWork.Commit();

            // The operation log is written only after the commit succeeds.
            OperationLog(new List<string> { waveId }, "OutboundInfoService_000455", "WAVE", true, true);
        }

        /// <summary>
        /// Resolution order: the LOC_CONVERGE of the sampled row for this LPN; else active
        /// converges narrowed by the order's fields and checked by rules; else the remaining active
        /// converges checked by the same rules. Empty string or null means none found.
        /// </summary>
        private string GetLocConvergeId(List<wave_stockup_lpn_sampled_dtl> stockupLpnDtls, string containerId, string orderid, string custid)
        {
            string convergeId = string.Empty;
            if (stockupLpnDtls.Count > 0)
            {
                convergeId = stockupLpnDtls.FirstOrDefault(n => n.LPN_ID == containerId)?.LOC_CONVERGE;
                if (!string.IsNullOrEmpty(convergeId))
                    return convergeId;
            }

            // Only converges with LOC_CONVERGE_STATUS 10 are candidates; none means the empty
            // string is returned.
            var convergeList = _repo.GetByQuery<location_converge>(s => s.LOC_CONVERGE_STATUS == 10, true);
            if (convergeList == null || !convergeList.Any())
                return convergeId;

            // The order's v_shipping_list row feeds both the field narrowing and the rule checks
            // as a one-item list.
            var vOrderModel = _repo.Get<v_shipping_list>(s => s.SHIPPING_ORDER_ID == orderid);

            var filterConvergeList = FilterLocationConverge(convergeList, vOrderModel);
            convergeId = GetLocConvergeId(filterConvergeList, new List<v_shipping_list> { vOrderModel });
            if (!string.IsNullOrEmpty(convergeId))
                return convergeId;

            // Second pass: converges excluded by the field narrowing are tried in their original
            // order.
            var filterIds = filterConvergeList?.Select(p => p.LOC_CONVERGE).ToList();

            var lastList = convergeList.Where(p => !filterIds.Contains(p.LOC_CONVERGE)).ToList();
            if (lastList == null || !lastList.Any())
                return convergeId;

            convergeId = GetLocConvergeId(lastList, new List<v_shipping_list> { vOrderModel });

            return convergeId;
        }

        /// <summary>
        /// 获得集合区
        /// </summary>
        /// <param name="convergeList">规则集合区集合</param>
        /// <param name="vOrderList">当前LPN对应单据集合</param>
        private string GetLocConvergeId(List<location_converge> convergeList, List<v_shipping_list> vOrderList)
        {
            // Returns the first converge in list order that passes RuleOrder and, if it has order
            // filters, RuleFilter.
            if (convergeList == null || !convergeList.Any())
                return string.Empty;

            List<location_converge> applyList = new List<location_converge>();

            List<string> locConvergeIds = convergeList.Select(s => s.LOC_CONVERGE).Distinct().ToList();
            // Filter rows for all candidate converges are loaded in one query and grouped per
            // converge in the loop.
            List<location_converge_order_filter> locationConvergeIds = _repo.GetByQuery<location_converge_order_filter>(s => locConvergeIds.Contains(s.LOC_CONVERGE), true); ;
            foreach (var item in convergeList)
            {
                bool bOrderRule = RuleOrder(item, vOrderList);
                if (bOrderRule)
                {
                    var rules = locationConvergeIds.Where(q => q.LOC_CONVERGE == item.LOC_CONVERGE).ToList();
                    // A converge without filter rows accepts any order list that already passed
                    // RuleOrder.
                    if (rules == null || !rules.Any())
                    {
                        applyList.Add(item);
                        // The loop stops at the first accepted converge, so applyList holds at
                        // most one item.
                        break;
                    }

                    bool bfilterRule = RuleFilter(rules, vOrderList);
                    if (bfilterRule)
                    {
                        applyList.Add(item);
                        break;
                    }
                }
            }

            return applyList.FirstOrDefault()?.LOC_CONVERGE;
        }

        /// <summary>
        /// 获得符合制单限制条件的集合区
        /// </summary>
        /// <param name="convergeList">集合集合</param>
        /// <param name="vOrderModel">单据</param>
        private List<location_converge> FilterLocationConverge(List<location_converge> convergeList, v_shipping_list vOrderModel)
        {
            // A null order leaves the candidate list unnarrowed.
            if (vOrderModel == null)
                return convergeList;

            // Conditions are added only for the order's non-empty CUSTOMER_ID, CARRIER_ID, ROUTE
            // and STOP and applied to the converge list through the dynamic-search Where.
            QueryModel model = new QueryModel();

            if (!string.IsNullOrEmpty(vOrderModel.CUSTOMER_ID))
            {
                model.Items.Add(new ConditionItem()
                {
                    Field = "CUSTOMER_ID",
                    Value = vOrderModel.CUSTOMER_ID
                });
            }
            if (!string.IsNullOrEmpty(vOrderModel.CARRIER_ID))
            {
                model.Items.Add(new ConditionItem()
                {
                    Field = "CARRIER_ID",
                    Value = vOrderModel.CARRIER_ID
                });
            }
            if (!string.IsNullOrEmpty(vOrderModel.ROUTE))
            {
                model.Items.Add(new ConditionItem()
                {
                    Field = "ROUTE",
                    Value = vOrderModel.ROUTE
                });
            }
            if (!string.IsNullOrEmpty(vOrderModel.STOP))
            {
                model.Items.Add(new ConditionItem()
                {
                    Field = "STOP",
                    Value = vOrderModel.STOP
                });
            }

            var ss = convergeList.AsQueryable().Where(model).ToList();

            return ss;
        }

        /// <summary>
        /// Each non-empty field on the converge narrows the orders by equality; an empty field acts
        /// as a wildcard. Example: converge with CUSTOMER_ID C1 and empty carrier, route and stop
        /// passes if any order has customer C1. Returns true when at least one order remains.
        /// </summary>
        private bool RuleOrder(location_converge lcon, List<v_shipping_list> vorderlsit)
        {
            if (!string.IsNullOrEmpty(lcon.CUSTOMER_ID))
            {
                vorderlsit = vorderlsit.Where(s => s.CUSTOMER_ID == lcon.CUSTOMER_ID).ToList();
            }
            if (vorderlsit != null && vorderlsit.Count > 0 && !string.IsNullOrEmpty(lcon.CARRIER_ID))
            {
                vorderlsit = vorderlsit.Where(s => s.CARRIER_ID == lcon.CARRIER_ID).ToList();
            }
            if (vorderlsit != null && vorderlsit.Count > 0 && !string.IsNullOrEmpty(lcon.ROUTE))
            {
                vorderlsit = vorderlsit.Where(s => s.ROUTE == lcon.ROUTE).ToList();
            }
            if (vorderlsit != null && vorderlsit.Count > 0 && !string.IsNullOrEmpty(lcon.STOP))
            {
                vorderlsit = vorderlsit.Where(s => s.STOP == lcon.STOP).ToList();
            }

            if (vorderlsit == null || vorderlsit.Count <= 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Filter rows become RuleSetValue entries, SEQ_NO converted to int for ordering, then
        /// QtRuleSet builds a where text that Dynamic LINQ applies to the orders.
        /// </summary>
        private bool RuleFilter(List<location_converge_order_filter> filterlist, List<v_shipping_list> vorderlsit)
        {
            var rs = filterlist.Select(s => new RuleSetValue()
            {
                SortId = Convert.ToInt32(s.SEQ_NO),
                FiledValue = s.FILTER_FIELD,
                Group = s.GROUP,
                Logic = s.LOGIC,
                Op = s.OPERATOR,
                Val = s.FILTER_VALUE

            }).ToList();

            string sql = QtRuleSet.BuildSqlWhereByRule(rs).ToString();
            // An empty rule text applies no filter, so the result depends only on whether the
            // order list is non-empty.
            if (!string.IsNullOrEmpty(sql))
            {
                vorderlsit = vorderlsit.AsQueryable().Where(sql).ToList();
            }

            if (vorderlsit == null || vorderlsit.Count <= 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// 库位分配过滤
        /// </summary>
        private List<string> LocationFilter(wave_template wavetemp)
        {
            // locList is only assigned at the end of the try, so any exception is logged at debug
            // level and an empty list is returned.
            List<string> locList = new List<string>();
            try
            {
                var locs = _repo.GetByQuery<SCM.WMS7.Model.Models.location>(s => s.IS_ACTIVE == "Y",true);

                if (!string.IsNullOrEmpty(wavetemp.WAVE_STOCKUP_SCOPE))
                {
                    // WAVE_STOCKUP_SCOPE is a comma-separated list of location usage codes;
                    // locations keep only matching LOC_USAGE_SC values.
                    var uses = wavetemp.WAVE_STOCKUP_SCOPE.Split(',');
                    List<string> locUsage = uses.ToList();
                    locs = locs.Where(q => locUsage.Contains(q.LOC_USAGE_SC)).ToList();
                }

                if (!string.IsNullOrEmpty(wavetemp.ALLOCATED_ZONE_ID))
                {
                    // ALLOCATED_ZONE_ID is a comma-separated zone list applied the same way to
                    // ZONE_ID.
                    var zones = wavetemp.ALLOCATED_ZONE_ID.Split(',');
                    List<string> zoneid = zones.ToList();
                    locs = locs.Where(q => zoneid.Contains(q.ZONE_ID)).ToList();
                }

                var rules = _repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == wavetemp.WAVE_TEMPLATE_ID, true);
                if (rules != null && rules.Count > 0)
                {
                    // Template filter rows are ordered by LINE_ID and turned into a where text
                    // like the converge filters.
                    var rs = rules.Select(s => new RuleSetValue()
                    {
                        SortId = Convert.ToInt32(s.LINE_ID),
                        FiledValue = s.WAVE_FILTER_FIELD,
                        Group = s.WAVE_GROUP,
                        Logic = s.WAVE_LOGIC,
                        Op = s.OPERATOR,
                        Val = s.WAVE_FILTER_VALUE

                    }).ToList();
                    string sql = QtRuleSet.BuildSqlWhereByRule(rs).ToString();

                    if (!string.IsNullOrEmpty(sql))
                    {
                        locs = locs.AsQueryable().Where(sql).ToList();
                    }
                }

                // The result is the distinct LOC codes that survived every applied filter.
                locList = locs.Select(s => s.LOC).Distinct().ToList();
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }
            return locList;
        }
    }
}
