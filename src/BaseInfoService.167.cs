/*
 * Distributes the shipped shipping-order details of one or more waves across inventory, using one
 * database transaction per group of details that share owner, SKU and lot attributes. It first
 * checks the waves: the first wave must not be closed, all waves need one owner, and their
 * templates may name at most one distribute rule. It then loads the shipped details, registers the
 * rule and resolves an allocate rule for each detail. Each lot group is allocated, confirmed
 * through InvDistributeService and reported as a SyncResult. Wave statuses are refreshed last, and
 * failures there are only logged.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region 发运单解波
        /// <summary>
        /// Returns one SyncResult per lot group processed. A lot group whose allocation does not
        /// yield exactly one filter adds no result. waveIds must hold at least one id, because the
        /// first is read by index. Business-rule violations before the loop throw instead of being
        /// reported.
        /// </summary>
        public List<SyncResult> ShippingWaveDistribute(List<string> waveIds)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            // Only the first wave's status is checked. Other waves in the list are not tested for
            // being closed.
            wave wave = unity.Resolve<CrudRepository<wave>>().GetByID(waveIds[0]);
            if (wave != null && wave.WAVE_STATUS_SC == CommonStatus.Closed.ToString())
            {
                syncResult.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = waveIds[0],
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("WebApiService_000210")
                });
                // A closed first wave stops the whole call with a single failure result keyed by
                // that wave id.
                return syncResult;
            }
            IShippingWaveService shippingWaveService = unity.Resolve<IShippingWaveService>();
            List<WaveDetailQueryDTO> waveDetail = shippingWaveService.GetAllDetails(waveIds);
            List<string> shippingOrderIds = waveDetail.Select(n => n.SHIPPING_ORDER_ID).ToList();
            if (shippingOrderIds.Count == 0)
            {
                // With no detail rows there is nothing to distribute, so the empty result list is
                // returned.
                return syncResult;
            }

            var waves = shippingWaveService.Search(CommonMethod.BuildSearchParameters(parameters: new ConditionItem[]
            {
                new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.IN, Value = waveIds }
            }));
            // All waves must belong to one owner, because a single distribute rule is registered
            // for that owner below. Mixed owners throw.
            if (waves.Select(n => n.OWNER_ID).Distinct().Count() != 1)
            {
                throw new BusinessException(C.R("WebApiService_000199"));
            }


            var invDistributeService = unity.Resolve<InvDistributeService>();
            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var shippingOrderService = unity.Resolve<IShippingService>();//发运单
            var commonRepository = unity.Resolve<CrudRepositoryBase>();

            string distributeRuleId = string.Empty;
            // Collects the distinct template ids of the waves, then the distinct non-empty
            // distribute rule ids of those templates. Two waves on templates naming different
            // rules throw. Templates without a rule leave distributeRuleId empty, and the owner's
            // rule is used instead.
            var waveTempids = commonRepository.GetByQuery<wave>(s => waveIds.Contains(s.WAVE_ID)).Select(q => q.WAVE_TEMPLATE_ID).Distinct().ToList();
            var templatelst = commonRepository.GetByQuery<wave_template>(s => waveTempids.Contains(s.WAVE_TEMPLATE_ID)).Where(w => w.DISTRIBUTE_RULE_ID != string.Empty && w.DISTRIBUTE_RULE_ID != null).Select(q => q.DISTRIBUTE_RULE_ID).Distinct().ToList();
            if (templatelst != null && templatelst.Count > 0)
            {
                if (templatelst.Count() != 1)
                {
                    throw new BusinessException(C.R("WebApiService_000207"));
                }
                distributeRuleId = templatelst[0];
            }

            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(parameters: new ConditionItem[]
            {
                new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.IN, Value = shippingOrderIds },
                new ConditionItem { Field = "ORDER_STATUS_SC", Method= QueryMethod.EqualTo,Value=OrderStatus.Shipped}
            });

            // Only details whose ORDER_STATUS_SC equals Shipped are distributed. If none match,
            // the empty result list is returned.
            List<ShippingOrderDetailQueryDTO> shippingOrders = shippingOrderService.SearchDetail(searchParameters);//发运明细数据
            if (shippingOrders.Count == 0)
            {
                return syncResult;
            }
            DistributeRuleService distributeRuleService = unity.Resolve<DistributeRuleService>();
            var ownerId = waves.First().OWNER_ID;
            if (string.IsNullOrEmpty(distributeRuleId))
            {
                // The owner's rule is used when no template supplied one. Either way the
                // registered rule sets DISTRIBUTE_STRATEGY, which is read next.
                distributeRuleService.RegisterRule(invDistributeService.GetDistributeRuleId(ownerId));
            }
            else
                distributeRuleService.RegisterRule(distributeRuleId);
            int distributeStrategy = Convert.ToInt32(distributeRuleService.Rule.DISTRIBUTE_STRATEGY);
            // The user-group strategy is rejected outright with a BusinessException naming the
            // owner.
            if (distributeStrategy == (int)DistributeStrategy.用户组)
            {
                throw new BusinessException(C.R("BaseInfoService_000010") + ownerId + C.R("WebApiService_000211") + C.R("WebApiService_000212"));//分拨策略为用户组，暂不可用。
            }
            bool isCustomer = distributeStrategy == (int)DistributeStrategy.客户;
            if (isCustomer)
            {
                // The customer strategy works on one wave only, since the customer lookup and the
                // stored records below use waveIds.First(). It then loads that wave's
                // DistributeCustomers for matching.
                if (waveIds.Count > 1)
                {
                    throw new BusinessException(C.R("BaseInfoService_000010") + ownerId + C.R("WebApiService_000211") + C.R("WebApiService_000226"));
                }
                shippingWaveService.GetDistributeCustomers(waveIds.First());
            }

            // Groups the details by owner and SKU. Each group is split into lot groups below.
            var shippingOrder = shippingOrders.GroupBy(n => new { n.OWNER_ID, n.SKU_ID });
            Dictionary<ShippingOrderDetailQueryDTO, string> shoToRule = new Dictionary<ShippingOrderDetailQueryDTO, string>();
            foreach (var n in shippingOrders)
            {
                // Each detail must resolve to an allocate rule; one without a rule aborts the
                // whole call before any transaction starts. The dictionary keeps the rule per
                // detail object for later lookups.
                string allocateRuleId = GetAllocateRuleId(n.ALLOCATE_RULE_ID, n.SKU_OWNER_ID, n.SKU_ID);
                if (string.IsNullOrEmpty(allocateRuleId))
                {
                    throw new BusinessException(string.Format(C.R("WebApiService_000214"), n.SKU_ID) );
                }
                shoToRule.Add(n, allocateRuleId);
            }
            KeyValuePair<lot_attribute, List<ShippingOrderDetailQueryDTO>> curLot = new KeyValuePair<lot_attribute, List<ShippingOrderDetailQueryDTO>>();
            foreach (var n in shippingOrder)
            {
                // Buckets the group's details by allocate rule id, so the lot loop below visits
                // them rule by rule.
                Dictionary<string, List<ShippingOrderDetailQueryDTO>> distinctLot = new Dictionary<string, List<ShippingOrderDetailQueryDTO>>();  //Key:AllocateRuleId
                foreach (var r in n)
                {
                    string allocateRuleId = shoToRule[r];
                    if (!distinctLot.ContainsKey(allocateRuleId))
                    {
                        distinctLot.Add(allocateRuleId, new List<ShippingOrderDetailQueryDTO>());
                    }
                    distinctLot[allocateRuleId].Add(r);
                }
                Dictionary<lot_attribute, List<ShippingOrderDetailQueryDTO>> lotsToAllocate = new Dictionary<lot_attribute, List<ShippingOrderDetailQueryDTO>>();
                foreach (var k in distinctLot)
                {
                    foreach (var r in k.Value)
                    {
                        // Builds the lot attributes of a detail and clears the warehouse, lot
                        // keys, receipt, pack, vendor, SKU owner and audit fields. Only the
                        // remaining attributes decide whether two details share a lot.
                        var lot = WmsAutoMapper.Mapper.Map<ShippingOrderDetailQueryDTO, lot_attribute>(r);
                        lot.ClearProperties(lot_attribute.FIELD_WH_ID, lot_attribute.FIELD_LOT, lot_attribute.FIELD_KEY_LOT,
                            lot_attribute.FIELD_RECEIPT_ID, lot_attribute.FIELD_RECEIPT_LINE_ID, lot_attribute.FIELD_EXTERNAL_LOT,
                            lot_attribute.FIELD_PACK_ID, lot_attribute.FIELD_VENDOR_ID, lot_attribute.FIELD_SKU_OWNER_ID,
                            lot_attribute.FIELD_CREATED_BY, lot_attribute.FIELD_CREATED_DATE, lot_attribute.FIELD_UPDATED_BY,
                            lot_attribute.FIELD_UPDATED_DATE);
                        // FirstOrDefault yields a pair with a null key when no existing lot
                        // compares equal. Matching that against curLot's null key starts a new
                        // group; otherwise the detail joins the matching group. Groups can mix
                        // details from different allocate rules.
                        var curgroup = lotsToAllocate.FirstOrDefault(n => n.Key.Compare(lot));
                        if (curgroup.Key == curLot.Key)
                        {
                            lotsToAllocate.Add(lot, new List<ShippingOrderDetailQueryDTO> { r });
                        }
                        else
                        {
                            lotsToAllocate[curgroup.Key].Add(r);
                        }
                    }
                }
                DefaultLambdaExpression<distribute_customer> distributeCustomerExpression = new DefaultLambdaExpression<distribute_customer>();
                foreach (var i in lotsToAllocate)
                {
                    // The using declaration disposes the transaction at the end of each iteration.
                    // A lot group that is neither committed nor rolled back is discarded
                    // uncommitted.
                    using var trans = _unitofWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        // The first detail of the group supplies both the allocate data and the
                        // allocate rule for the whole group.
                        ShippingOrderDetailQueryDTO _shippingOrderInfo = i.Value.First();
                        //当调用SKU分配规则的时候，直接调用该方法
                        var filters = outboundCommonMethod.PublicAllocateFunc(ALLOCATE_RULE_ID: shoToRule[_shippingOrderInfo], allocateData: _shippingOrderInfo,
                            unity: unity, _unitofWork: _unitofWork,
                            SurplusQty: i.Value.Sum(n => { return n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY; }).GetValueOrDefault()) as Dictionary<allocate_rule_detail, string>;
                        // Distribution runs only when the allocation returns exactly one
                        // rule-detail filter. Its value is the query used to load the candidate
                        // vinventory rows.
                        if (filters != null && filters.Count == 1)
                        {
                            var filter = filters.First();
                            var vinventory = CommonMethod.GetDataObjectList<vinventory>(_unitofWork.DataContext, filter.Value);
                            // Initialize receives distributeRuleId, which is empty when the rule
                            // came from the owner rather than a template.
                            invDistributeService.Initialize(i.Value, distributeRuleId);
                            distribute_customer destCustomer = null;
                            distribute_customer sourceCustomer = null;
                            if (isCustomer)
                            {
                                // Looks for a stored customer for this lot in this wave. WH_ID is
                                // nulled and WAVE_ID is set so the built expression matches the
                                // loaded DistributeCustomers. The customer found, or null, is
                                // handed to the distribute service as the last customer.
                                sourceCustomer = WmsAutoMapper.Mapper.Map<lot_attribute, distribute_customer>(i.Key);
                                sourceCustomer.WH_ID = null;
                                sourceCustomer.WAVE_ID = waveIds.First();
                                distributeCustomerExpression.Build(sourceCustomer);
                                destCustomer = shippingWaveService.DistributeCustomers.FirstOrDefault(distributeCustomerExpression.GetExpression().Compile());
                                invDistributeService.SetLastDistrbuteCustomer(destCustomer?.CUSTOMER_ID);
                            }


                            // Confirm and Commit make this lot group's distribution final before
                            // the success result is added. The customer update below cannot undo
                            // it.
                            invDistributeService.Confirm(vinventory);
                            trans.Commit();
                            syncResult.Add(new SyncResult
                            {
                                IS_OK = "Y"
                            });

                            // Stores the customer the distribute service ended on for this lot. If
                            // no record matched, the source record is inserted with a new GUID;
                            // otherwise the matched record's CUSTOMER_ID is updated. Failures here
                            // are only logged, and the lot keeps its success result.
                            if (isCustomer && !string.IsNullOrEmpty(invDistributeService.LastDistrbuteCustomerId))//修改客户信息
                            {
                                try
                                {
                                    if (destCustomer == null)
                                    {
                                        destCustomer = sourceCustomer;
                                        destCustomer.GUID = CommonMethod.GenerateGUID();
                                        commonRepository.Insert(destCustomer);
                                    }
                                    destCustomer.CUSTOMER_ID = invDistributeService.LastDistrbuteCustomerId;
                                    AutoFillModelData(destCustomer);
                                    _unitofWork.Commit(true);
                                }
                                catch (Exception ex)
                                {
                                    LogEx.LogError(C.R("WebApiService_000220,") + ex.Message + ",trace:" + ex.StackTrace);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Resets the unit of work so tracked changes from the failed group do not
                        // reach the next group's commit. The group is then rolled back and
                        // reported with the exception message, and the loop goes on with the next
                        // lot.
                        UnitOfWorkExtension.Reset(_unitofWork);
                        trans.Rollback();
                        syncResult.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        continue;
                    }

                }
            }

            // Refreshes each wave's status once, passing the first shipping order id found for
            // that wave. An error here is logged and does not change the returned results.
            foreach (var n in waveDetail.GroupBy(n => n.WAVE_ID))
            {
                try
                {
                    outboundCommonMethod.UpdateWaveStatus(n.First().SHIPPING_ORDER_ID, unity: unity);
                }
                catch (Exception ex)
                {
                    LogEx.LogError(C.R("WebApiService_000227,") + ex.Message + C.R(",WebApiService_000223:")  + ex.StackTrace);
                }
            }
            return syncResult;
        }
        #endregion
    }
}
