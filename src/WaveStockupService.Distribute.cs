/*
 * Works out how much of each pending stockup line in a wave can be distributed from the stock that
 * is actually available. The order ids in the wave detail are used to load shipping and order
 * details. The shipping details are then grouped by owner, and a distribution rule is registered
 * for each owner. That owner's inventory is narrowed by location and lot, and the stockup
 * quantities already submitted are subtracted from it. The remaining demand, optionally including
 * the unwaved order pool, is compared with that supply: when there is not enough stock, the rule
 * service splits the available quantity by pack size; otherwise each line receives its full
 * outstanding quantity.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Contract.ViewModel.OutBound.Wave.Req;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{

    /// <summary>
    /// 波次备货接口实现类
    /// </summary>
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {

        /// <summary>
        /// 获取可拆分备货的SKU数量
        /// </summary>
        /// <param name="Waveid"></param>
        /// <param name="wavetemp"></param>
        /// <param name="distributeRuleId"></param>
        /// <param name="wavedetail"></param>
        /// <returns></returns>
        List<WaveOrderStockupDetail> GetDistributeStockupSku(string Waveid, wave_template wavetemp, string distributeRuleId, List<wave_detail> wavedetail)
        {
            // Accumulates the stockup lines of every owner; it is returned empty when there are no
            // shipping details or no stockup details for the wave.
            List<WaveOrderStockupDetail> waveorderstokeDetails = new List<WaveOrderStockupDetail>();
            try
            {
                string waveID = Waveid;

                // Order ids are taken as they appear in the wave detail, without removing
                // duplicates.
                var orderids = wavedetail.Select(n => n.SHIPPING_ORDER_ID).ToList();
                //出运明细
                var shippingDetails = GetShippingOrderDetailLists(orderids);
                //订单明细
                var orderDetails = GetOrderDetailLists(orderids);

                //批次属性
                var lot01 = orderDetails.Where(q => q.LOT_ATTR01 != "" && !string.IsNullOrEmpty(q.LOT_ATTR01) && q.LOT_ATTR01.ToLower() != "null").Select(s => s.LOT_ATTR01).Distinct().ToList();

                //相关的出运DETAIL存在
                if (shippingDetails != null && shippingDetails.Count > 0)
                {
                    //查询出运明细对应的所有订单对应的库存,备货信息,订单池 by  owner_id SKU,按订单明细的属性划分
                    var stockupDetails = GetWaveOrderStockupDetail(waveID);
                    // Without stockup lines there is nothing to distribute, so the method returns
                    // before any rule or inventory lookup.
                    if (stockupDetails.Count == 0)
                    {
                        return waveorderstokeDetails;
                    }
                    //分配库存 自动备货
                    var query = shippingDetails.GroupBy(n => n.OWNER_ID);
                    //库位
                    var locids = LocationFilter(wavetemp);

                    // Each owner is handled on its own, so rule selection, inventory, submitted
                    // stockups and the order pool are all scoped to that owner's shipping details.
                    foreach (var ownerItem in query)
                    {
                        // An explicitly passed rule id takes precedence over the owner's
                        // DISTRIBUTE_RULE_ID; if neither yields an id, the owner cannot be
                        // processed and a business error is thrown.
                        string ruleid = string.Empty;
                        //当前输入规则
                        if (string.IsNullOrEmpty(distributeRuleId))
                        {
                            var owner = _repo.GetByID<owner>(ownerItem.Key);
                            if (!string.IsNullOrEmpty(owner.DISTRIBUTE_RULE_ID))
                            {
                                ruleid = owner.DISTRIBUTE_RULE_ID;
                            }
                        }
                        else
                        {
                            ruleid = distributeRuleId;
                        }
                        if (!string.IsNullOrEmpty(ruleid))
                        {
                            // Registering the rule sets the rule service state that is read later
                            // through Detail.IS_CONTAINS_ORDERPOOL and CalcWaveDistributeQty, so
                            // this call must come first for every owner. Errors thrown here are
                            // caught below and rethrown with the generic prefix.
                            _ruleService.RegisterRule(ruleid);
                            if (_ruleService.Rule == null)
                            {
                                throw new BusinessException(string.Format(C.R("Outbound_000530"), ruleid));
                            }
                        }
                        else
                        {
                            throw new BusinessException(C.R("Outbound_000531"));
                        }

                        //按每个货主分别获取库存
                        IEnumerable<vinv_lot_loc_lpn_case> inventorys = null;

                        string ownerId = ownerItem.Key;
                        // These SKU ids limit the inventory, submitted-stockup and order-pool
                        // queries to the SKUs this owner ships in the wave.
                        List<string> skuIds = ownerItem.Select(n => n.SKU_ID).ToList();

                        // When the wave template yields no locations, inventory from every
                        // location is considered; only stock whose SKU_PROPERTY is "OK" counts
                        // either way.
                        if (locids.Count() > 0)
                        {
                            inventorys = _repo.GetByQuery<vinv_lot_loc_lpn_case>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID) && locids.Contains(s.LOC) && s.SKU_PROPERTY == "OK", true);
                        }
                        else
                        {
                            inventorys = _repo.GetByQuery<vinv_lot_loc_lpn_case>(s => s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID) && s.SKU_PROPERTY == "OK", true);
                        }
                        //获取所有sku的库存页提交的备货数之和
                        var stockups = SerStockuoDetail(new List<string> { ownerId }, skuIds, null, null, null);

                        // The lot attribute list is built from the order details of the whole
                        // wave, not just this owner, and inventory and submitted stockups are
                        // narrowed to it only when it is non-empty.
                        if (lot01 != null && lot01.Count > 0)
                        {
                            inventorys = inventorys.Where(s => lot01.Contains(s.LOT_ATTR01)).ToList();
                            stockups = stockups.Where(s => lot01.Contains(s.LOT_ATTR01)).ToList();
                        }

                        //查询站点订单池参数
                        string IS_CONTAINS_ORDERPOOL = _ruleService.Detail.IS_CONTAINS_ORDERPOOL;

                        //如果参数存在
                        bool flag = false;
                        // Order-pool demand is included only when the registered rule detail holds
                        // exactly "Y".
                        if (!string.IsNullOrWhiteSpace(IS_CONTAINS_ORDERPOOL) && IS_CONTAINS_ORDERPOOL == "Y")
                        {
                            flag = true;
                        }

                        IList<shipping_order_detail> orderDetail = null;
                        //订单池可备货
                        if (flag)
                        {
                            //出运单对应的非波次订单
                            var notstatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed };
                            // The order pool consists of this owner's non-wave shipping orders
                            // that are neither cancelled nor closed.
                            var shippingOrderIds = _repo.GetQueryableByQuery<shipping_order>(s => s.IS_WAVE == "N" && s.OWNER_ID == ownerId && !notstatus.Contains(s.ORDER_STATUS_SC)).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                            if (shippingOrderIds.Count > 0)
                            {
                                //订单池
                                orderDetail = _repo.GetByQuery<shipping_order_detail>(s => shippingOrderIds.Contains(s.SHIPPING_ORDER_ID) && !notstatus.Contains(s.ORDER_STATUS_SC) && s.OWNER_ID == ownerId && skuIds.Contains(s.SKU_ID) && (s.ORIGINAL_QTY - s.ALLOCATED_QTY - s.PICKED_QTY - s.SHIPPED_QTY - s.STOCKUP_QTY ?? 0) > 0 && (s.IS_MANUAL_STOCKUP == "N" || s.IS_MANUAL_STOCKUP == string.Empty || s.IS_MANUAL_STOCKUP == null)).ToList();
                            }
                        }
                        //每个出运单，每个备货单刻度，合成一个对象
                        foreach (var item in ownerItem)
                        {
                            // Collects the stockup lines that share this shipping detail's owner
                            // and SKU; their outstanding ORIGINAL_QTY minus DISTRIBUTED_QTY forms
                            // the base demand.
                            var query1 = stockupDetails.Where(s => s.OWNER_ID == item.OWNER_ID && s.SKU_ID == item.SKU_ID).ToList();
                            if (query1.Count != 0)
                            {
                                //备货的数据
                                var orderQty = query1.Sum(s => s.ORIGINAL_QTY - s.DISTRIBUTED_QTY);

                                //未发布的订单池数据
                                if (flag)
                                {
                                    if (orderDetail != null && orderDetail.Count > 0)
                                    {
                                        var orderDetails1 = orderDetail.Where(n => n.SKU_ID == item.SKU_ID).ToList();
                                        if (orderDetails1 != null && orderDetails1.Count > 0)
                                        {
                                            // The pool's outstanding quantity is ORIGINAL_QTY
                                            // minus the combined allocated, picked, shipped and
                                            // stockup quantities of each matching order detail.
                                            var sum = orderDetails1.Sum(s => s.ORIGINAL_QTY - CommonMethod.GetDecPlus(s.ALLOCATED_QTY, s.PICKED_QTY, s.SHIPPED_QTY, s.STOCKUP_QTY) ?? 0);

                                            // For example, 10 outstanding on the stockup lines
                                            // plus 4 in the pool gives a demand of 14, and each
                                            // line's ORDERPOOL_QTY is increased by 14.
                                            orderQty = orderQty + sum;
                                            query1.ForEach(s =>
                                            {
                                                s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty);
                                            });
                                        }
                                        else
                                        {
                                            // No pool rows exist for this SKU, so ORDERPOOL_QTY is
                                            // increased by the stockup demand alone.
                                            query1.ForEach(s =>
                                            {
                                                s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty);
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // The pool query returned nothing for this owner, so only
                                        // the stockup demand is added.
                                        query1.ForEach(s =>
                                        {
                                            s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty);
                                        });
                                    }
                                }
                                // Supply is the available quantity of every matching inventory row
                                // for this SKU, with null counted as zero.
                                var inventoryQty = inventorys.Where(n => n.SKU_ID == item.SKU_ID).Sum(q => q.AVAILABLE_QTY ?? 0);

                                //获取提交过的备货数
                                var setupDetail = stockups.Where(n => n.SKU_ID == item.SKU_ID).ToList();
                                if (setupDetail.Count > 0)
                                {
                                    decimal? stockup = setupDetail.Sum(s => s.STOCKUP_QTY);
                                    // Stock already promised by submitted stockups is removed; for
                                    // example, 50 available minus 20 submitted leaves 30.
                                    inventoryQty = CommonMethod.GetDecReduce(inventoryQty, stockup);
                                }

                                // With a demand of 40 against a supply of 30, the shortage branch
                                // runs; with a demand of 25, every line is filled in full.
                                if (orderQty > inventoryQty)
                                {
                                    // The pack quantity comes from the first matching line's
                                    // PACK_ID, and the rule service spreads the available quantity
                                    // over all the lines using it.
                                    decimal packqty = GetPackQty(query1[0].PACK_ID);
                                    query1 = _ruleService.CalcWaveDistributeQty(CommonMethod.GetDecValue(inventoryQty), packqty, query1);

                                    waveorderstokeDetails.AddRange(query1);
                                }
                                else
                                {
                                    foreach (var qi in query1)
                                    {
                                        // Enough stock exists, so each line is given its whole
                                        // remaining quantity.
                                        qi.DISTRIBUTE_QTY = qi.ORIGINAL_QTY - qi.DISTRIBUTED_QTY;
                                    }
                                    waveorderstokeDetails.AddRange(query1);
                                }
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Every failure, including the rule errors above, is rethrown as a business error
                // whose localized prefix is followed by the original message.
                throw new BusinessException(C.R("Outbound_000532") + ex.Message);
            }
            // Holds the lines from every owner whose SKUs matched stockup lines, each with
            // DISTRIBUTE_QTY set.
            return waveorderstokeDetails;
        }

    }
}
