/*
 * Picks and accounts inventory for outbound stock-up. One path groups vinventory rows by a key
 * built from a rule's tracking fields, then subtracts quantity already claimed by other stock-up
 * details, so each row keeps only its unclaimed quantity. GetStockupRuleId resolves which rule
 * applies, and GetTrackFields takes that rule's tracking fields. A second path chooses whole
 * KEY_LOT groups covering a target quantity with at most three lots, through a recursive search
 * sharing the instance fields stockqty and listinv, so stockqty must be set before DGinv runs.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Service.Outbound.Wave.Flows.Models;
using SCM.WMS7.Service.Outbound.Wave.Flows.Steps;
using System.Collections.Generic;
using SCM.WMS7.DTO.Params;
using System;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;
using Quantum.FrameWorkCore.DBUtil;
using SCM.WMS7.DTO.QueryObj;
using SCM.WMS7.DTO.Outbound;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.PostObj;
using Newtonsoft.Json;
using SCM.WMS7.Service.Outbound.Dtos;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using SCM.WMS7.DTO.MappingDtos;
using SCM.WMS7.Service.Common.BaseMethod;
using System.Linq.Expressions;
using System.Collections;
using Quantum.FrameWorkCore.LockEx;
using SCM.WMS7.Service.Common.ApiUtils;
using SCM.WMS7.Model;
using System.Data;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.Wave.Models;
using SCM.WMS7.Service.Outbound.Wave.Flows;
using Dapper;



namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    { 
        /// <summary>
        /// Returns replenishments for this owner and SKU whose TO_LOC is in locIds and whose
        /// status, compared as the enum name string, is NewAllocated, New, Get or Assign.
        /// </summary>
        private List<replenishment> GetUnConfirmReplenishments(CrudRepositoryBase repo, string ownerId, string skuId,
            IEnumerable<string> locIds)
        {
            var replenishmentStatus = new string[]
            {
                ReplenishmentStatus.NewAllocated.ToString(), ReplenishmentStatus.New.ToString(),
                ReplenishmentStatus.Get.ToString(), ReplenishmentStatus.Assign.ToString()
            };
            return repo.GetByQuery<replenishment>(n =>
                replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == ownerId &&
                n.SKU_ID == skuId && locIds.Contains(n.TO_LOC), true, true);
        }

        //获取vinventory中的唯三。
        public List<vinventory> GetInvWithNo3KeyLot(List<vinventory> vinvenroryList, decimal Surplus)
        {
            Dictionary<string, List<vinventory>> vinvenroryDic = new Dictionary<string, List<vinventory>>();
            // Lots are visited in first-seen order. A lot whose rows sum exactly to Surplus is
            // returned at once; otherwise every lot is kept for the search.
            foreach (var inv in vinvenroryList.GroupBy(d => d.KEY_LOT))
            {
                var invlist = vinvenroryList.FindAll(d => d.KEY_LOT == inv.Key);
                var count = invlist.Sum(d => d.AVAILABLE_QTY);
                if (count == Surplus)
                {
                    return invlist;
                }
                else
                {
                    vinvenroryDic.Add(inv.Key, invlist);  
                }
            }
            // DGinv reads the target from stockqty and appends its picks to listinv, which is
            // returned as DGinv leaves it.
            stockqty = Surplus;
            DGinv(vinvenroryDic, Surplus);
            return listinv;
        }

        /// <summary>
        /// Depth-first search over lots in dictionary order: each unselected lot is added, Surplus
        /// is reduced, and the search recurses. A lot that still leaves the selection short after
        /// recursing is taken out again. Example with stockqty 10 and lots A=4, B=3, C=6: A leaves
        /// 6, B leaves 3, and C as the third lot drives Surplus to -3, so A, B and C stay with 13
        /// in total.
        /// </summary>
        public void DGinv(Dictionary<string, List<vinventory>> invgr, decimal Surplus)
        {
            foreach (var inv in invgr)
            {
                // listinvtotal is a deferred query over listinv, so each Contains or Count
                // re-reads the current selection, including rows added later in this iteration.
                var listinvtotal = listinv.Select(d => d.KEY_LOT).Distinct();
                if (!listinvtotal.Contains(inv.Key))
                {
                    var listqty = listinv.Sum(d => d.AVAILABLE_QTY);
                    if (listqty >= stockqty)
                        return;
                    var invitem = inv.Value.FindAll(d => d.KEY_LOT == inv.Key);
                    var inventory = invitem.Sum(d => d.AVAILABLE_QTY);

                    var iskeylot = listinvtotal.Count();
                    if (inventory == Surplus && iskeylot<3)
                    {
                        listinv.AddRange(invitem);
                        return;

                    }
                    else
                    {
                        if (Surplus > 0 && iskeylot < 3)
                        {
                            // With two lots already chosen, a third lot that would still leave a
                            // remainder is skipped, which caps the selection at three lots.
                            if (iskeylot == 2 && Surplus - inventory.Value > 0)
                            {
                               continue;
                            }
                            Surplus = Surplus - inventory.Value; 
                            listinv.AddRange(invitem);
                        }
                        else if (Surplus > 0 && listinvtotal.Distinct().Count() >= 3)
                        {
                            return;
                        }
                        else
                        {
                            listinvtotal = listinv.Select(d => d.KEY_LOT).Distinct();
                            if (Surplus > 0 && listinvtotal.Distinct().Count() >= 3)
                            {
                                return;
                            }
                        }

                    }
                    listinvtotal = listinv.Select(d => d.KEY_LOT).Distinct();
                    // Zero or negative Surplus means the target is met, so both branches stop this
                    // level; otherwise the search goes deeper with the smaller remainder.
                    if (Surplus <= 0 && listinvtotal.Count() > 3)
                    {
                        return;
                    }
                    else if (Surplus <= 0 && listinvtotal.Count() <= 3)
                    {
                        return;
                    }
                    DGinv(invgr, Surplus);
                    // Keep this branch only if the target is covered afterwards. Otherwise drop
                    // this lot's rows and recompute the remainder from what is still
                    // selected.
                    if (listinv.Count > 0 && listinv.Sum(d => d.AVAILABLE_QTY) >= stockqty)
                    {
                        continue;
                    }
                    listinv.RemoveAll(d => d.KEY_LOT == inv.Key);
                    // For example, stockqty 10 with one remaining lot of 4 sets Surplus back to 6
                    // before the next lot is tried.
                    Surplus = stockqty - listinv.Sum(d => d.AVAILABLE_QTY).Value;
                }
            }

        }


        /// <summary>
        /// A null or empty rule id gives an empty list without consulting the cache.
        /// </summary>
        public List<stockup_rule_detail> GetStockupRuleDetail(string ruleId, CacheRuleInfo ruleInfo)
        {
            if (string.IsNullOrEmpty(ruleId))
                return new List<stockup_rule_detail>();
            var ruleDetails = ruleInfo.GetStockupRuleDetails(ruleId);
            return ruleDetails;
        }


        /// <summary>
        /// Precedence is the SKU's own rule, then the SKU owner's, then the order owner's, skipping
        /// null or empty ids; null is returned when none is set. SKU_OWNER_ID falls back to
        /// OWNER_ID when it is null.
        /// </summary>
        public string GetStockupRuleId(CacheOwnerInfo ownerInfo, shipping_order_detail detail)
        {
            string stockuprule = null;
            var skuRule = ownerInfo.GetSkuRule(detail.SKU_OWNER_ID ?? detail.OWNER_ID, detail.SKU_ID);
            var skuOwner = ownerInfo.GetOwner(detail.SKU_OWNER_ID ?? detail.OWNER_ID, false);
            var owner = ownerInfo.GetOwner(detail.OWNER_ID, false);
            if (skuRule != null && !string.IsNullOrEmpty(skuRule.STOCKUP_RULE_ID))
                stockuprule = skuRule.STOCKUP_RULE_ID;
            else if (skuOwner != null && !string.IsNullOrEmpty(skuOwner.STOCKUP_RULE_ID))
                stockuprule = skuOwner.STOCKUP_RULE_ID;
            else if (owner != null && !string.IsNullOrEmpty(owner.STOCKUP_RULE_ID))
                stockuprule = owner.STOCKUP_RULE_ID;
            return stockuprule;
        }


        /// <summary>
        /// Empty input returns null rather than an empty dictionary. Groups emptied by the
        /// reduction are dropped; with isReduceInv false the quantities stay the raw AVAILABLE_QTY
        /// values.
        /// </summary>
        public Dictionary<string, Dictionary<vinventory, decimal>> StockVinventoryNew(List<vinventory> invs,
            List<shipping_stockup_detail> otherStockupeds, string[] stockupTrackFields, bool isReduceInv = true)
        {
            if (invs.Count == 0)
                return null;

            var stockupSumdata = GenerateInvSumData(invs, stockupTrackFields);//分组后的库存

            if (isReduceInv)
                ReduceInvByOtherStockups(stockupSumdata, stockupTrackFields, otherStockupeds);//更据被分配库存量进行扣减。

            return stockupSumdata.Where(w => w.Value.Count > 0).ToDictionary(k => k.Key, v => v.Value);
        }

        public string[] GetTrackFields(List<stockup_rule_detail> ruleDetails)
        {
            // Only details whose IS_STOCKUP_TRACKING is exactly "Y" contribute their FIELD_ID.
            return ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();
        }

        /// <summary>
        /// Within each key bucket, every row maps to its AVAILABLE_QTY. A row equal to one already
        /// in its bucket keeps the first quantity and causes one log of the whole input. The cast
        /// throws if AVAILABLE_QTY is null.
        /// </summary>
        private Dictionary<string, Dictionary<vinventory, decimal>> GenerateInvSumData(List<vinventory> invs, string[] stockupTrackFields)
        {
            Dictionary<string, Dictionary<vinventory, decimal>> stockupSumdata = new Dictionary<string, Dictionary<vinventory, decimal>>();
            var isRepeat = false;   //判断库存是否重复
            foreach (var inv in invs)
            {
                var key = CommonMethod.GenerateUniqueKey(inv, stockupTrackFields);//配置依据
                if (!stockupSumdata.ContainsKey(key))
                {
                    stockupSumdata.Add(key, new Dictionary<vinventory, decimal> { { inv, (decimal)inv.AVAILABLE_QTY } });
                }
                else if (!stockupSumdata[key].ContainsKey(inv))
                {
                    stockupSumdata[key].Add(inv, (decimal)inv.AVAILABLE_QTY);
                }
                else
                {
                    isRepeat = true;
                }
            }
            if (isRepeat)
            {
                LogEx.LogInfo($"组织库存有误：{Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(invs, false)}");
            }
            return stockupSumdata;
        }

        /// <summary>
        /// EA-unit details sharing a tracking key are merged into the first of each group, whose
        /// STOCKUP_QTY is overwritten with the group total, so the input objects change. Details in
        /// other units pass through unmerged and come first in the result.
        /// </summary>
        private List<shipping_stockup_detail> GenerateUomEASumData(List<shipping_stockup_detail> stockupDetails, string[] stockupTrackFields)
        {
            var otherUoms = stockupDetails.Where(w => w.UOM_ID != w.EA_UOM_ID).ToList();
            var eaUoms = stockupDetails.Where(w => w.UOM_ID == w.EA_UOM_ID)
                .GroupBy(g => CommonMethod.GenerateUniqueKey(g, stockupTrackFields))
                .Select(s =>
                {
                    var stockup = s.First();
                    stockup.STOCKUP_QTY = s.Sum(b => b.STOCKUP_QTY);
                    return stockup;
                }).ToList();
            otherUoms.AddRange(eaUoms);
            return otherUoms;
        }

        /// <summary>
        /// For each other stock-up detail whose key matches a bucket, the quantity GetDecReduce
        /// gives for STOCKUP_QTY and PICKED_QTY is taken from the bucket's rows in order. Example:
        /// rows of 5 and 8 with 7 to take: the 5 row drops to zero and is removed, leaving 2 to
        /// take, and the 8 row becomes 6.
        /// </summary>
        private void ReduceInvByOtherStockups(Dictionary<string, Dictionary<vinventory, decimal>> stockupSumdata, string[] stockupTrackFields,
            List<shipping_stockup_detail> otherStockupeds)
        {
            foreach (var stockup in otherStockupeds)
            {
                var key = CommonMethod.GenerateUniqueKey(stockup, stockupTrackFields);
                if (stockupSumdata.ContainsKey(key))
                {
                    var qty = CommonMethod.GetDecReduce(stockup.STOCKUP_QTY, stockup.PICKED_QTY);
                    var invDatas = stockupSumdata[key];
                    var removeInvs = new List<vinventory>();
                    // Keys are copied to a list so values can be reassigned inside the loop. Fully
                    // used rows, including one exactly equal to the remaining quantity, are
                    // removed only after the loop.
                    foreach (var invData in invDatas.Keys.ToList())
                    {
                        var avaliableQty = invDatas[invData];
                        if (avaliableQty > qty)
                        {
                            invDatas[invData] -= qty;
                            qty = default;
                        }
                        else
                        {
                            invDatas[invData] = decimal.Zero;
                            removeInvs.Add(invData);
                            qty -= avaliableQty;
                        }
                        if (qty == decimal.Zero)
                            break;
                    }
                    foreach (var removeInv in removeInvs)
                    {
                        invDatas.Remove(removeInv);
                    }
                }
            }
        }
    }
}
