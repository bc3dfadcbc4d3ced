/*
 * Wraps an inner IAllocationInvProvide, set through SetProvide, so that GetInvs can change the
 * stock it returns while Init, condition and sort calls pass straight through. One decorator holds
 * back quantity for unconfirmed replenishment. One merges rows per SKU by the stock-up unique key
 * and takes off quantity already stocked up. One caches rows per SKU so that each SKU is queried
 * once. Each decorator is itself an IAllocationInvProvide, so they can be stacked.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Core;
using SCM.WMS7.Service.Common.Cache.Models;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Inv.AllocationRuleSys;
using SCM.WMS7.Service.Inv.UnholdInventory;
using SCM.WMS7.Service.Outbound.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>
    /// 库存分配提供者装饰器
    /// </summary>
    public abstract class AllocationInvProvideDecorator : IAllocationInvProvide
    {
        /// <summary>
        /// 真实分配对象
        /// </summary>
        protected IAllocationInvProvide provide;
        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public abstract List<vinventory> GetInvs(List<string> skuIds);
        /// <summary>
        /// 设置真实分配对象
        /// </summary>
        /// <param name="provide"></param>
        public void SetProvide(IAllocationInvProvide provide)
        {
            this.provide = provide;
        }

        /// <summary>
        /// 获取条件
        /// </summary>
        /// <param name="lot"></param>
        /// <param name="trackingLotFields"></param>
        /// <param name="forceMatchFields"></param>
        /// <returns></returns>
        public QueryModel GetCondition(LotAttributeDTO lot, string[] trackingLotFields, List<string> forceMatchFields)
        {
            return this.provide.GetCondition(lot, trackingLotFields, forceMatchFields);
        }

        public void Init(string ownerId)
        {
            this.provide.Init(ownerId);
        }
        /// <summary>
        /// 设置批次条件
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <returns></returns>
        public virtual IAllocationInvProvide SetCondition(LotAttributeDTO lotCondition, string[] trackingLotFields, List<string> forceMatchFields = null)
        {
            // Returns what the inner provider returns, not this decorator, so calling GetInvs on
            // that result skips this decorator.
            return this.provide.SetCondition(lotCondition, trackingLotFields, forceMatchFields);
        }
        /// <summary>
        /// 设置批次条件
        /// </summary>
        /// <param name="lotCondition"></param>
        /// <returns></returns>
        public virtual IAllocationInvProvide SetLotCondition(QueryModel lotCondition)
        {
            return this.provide.SetLotCondition(lotCondition);
        }

        /// <summary>
        /// 设置库存储位条件
        /// </summary>
        /// <param name="locCondition"></param>
        public IAllocationInvProvide SetCondition(QueryModel locCondition)
        {
            return this.provide.SetCondition(locCondition);
        }
        /// <summary>
        /// 设置库存LPN条件
        /// </summary>
        /// <param name="lpnCondition"></param>
        public IAllocationInvProvide SetLpnCondition(QueryModel lpnCondition)
        {
            return this.provide.SetLpnCondition(lpnCondition);
        }


        /// <summary>
        /// 设置回转规则Id,并把回转规则排序方式附加到库存排序前面
        /// </summary>
        /// <param name="rotationRuleId">回转规则Id</param>
        /// <param name="appendSort">附加到回转规则排序前面的排序</param>
        public IAllocationInvProvide SetRotationRuleId(string rotationRuleId, List<PageInfo> appendSort = null)
        {
            return this.provide.SetRotationRuleId(rotationRuleId, appendSort);
        }
        /// <summary>
        /// 设置库存条件
        /// </summary>
        /// <param name="invKey"></param>
        /// <returns></returns>
        public IAllocationInvProvide SetCondition(InvKey invKey)
        {
            return this.provide.SetCondition(invKey);
        }
    }
    /// <summary>
    /// 补货未确认库存装饰器
    /// </summary>
    public class AllocationInvProvideReplenishmentUnconfirmDecorator : AllocationInvProvideDecorator
    {
        /// <summary>
        /// Set by Init. GetInvs passes the inner provider's rows through its HoldAvalilableQty.
        /// </summary>
        private UnconfirmReplenishmentInventory unconfirmReplenishmentInventory;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="unconfirmReplenishmentInventory"></param>
        /// <param name="overAllocateProcess"></param>
        public void Init(UnconfirmReplenishmentInventory unconfirmReplenishmentInventory, IWaveExceedAllocateProcess overAllocateProcess = null)
        {
            this.unconfirmReplenishmentInventory = unconfirmReplenishmentInventory;
        }
        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            // With no inner provider there is no source of stock, so the result is an empty list.
            if (this.provide == null)
            {
                return new List<vinventory>();
            }

            var invs = this.provide.GetInvs(skuIds);

            // The returned list is whatever HoldAvalilableQty makes of the inner provider's rows.
            return unconfirmReplenishmentInventory.HoldAvalilableQty(invs);
        }
    }

    /// <summary>
    /// 备货库存装饰器
    /// </summary>
    public class AllocationInvProvideStockupInvDecorator : AllocationInvProvideDecorator
    {
        /// <summary>
        /// Supplies the key fields and the stocked-up quantity per key, and receives the merged
        /// result through SetInvs.
        /// </summary>
        private ISkuStockupInv skuStockupInv;
        /// <summary>
        /// Records each source row against the merged row it was folded into.
        /// </summary>
        private GroupDataRelation<vinventory> invDataRelations;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="invDataRelations"></param>
        public AllocationInvProvideStockupInvDecorator(GroupDataRelation<vinventory> invDataRelations)
        {
            this.invDataRelations = invDataRelations;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="skuStockupInv"></param>
        public void Init(ISkuStockupInv skuStockupInv)
        {
            this.skuStockupInv = skuStockupInv;
        }
        /// <summary>
        /// 从来源获取库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            if (this.provide == null)
            {
                return new List<vinventory>();
            }
            var invs = this.provide.GetInvs(skuIds);
            // Empty input still goes to SetInvs, so the stock-up service is told there is no
            // stock.
            if (invs.Count == 0)
            {
                skuStockupInv.SetInvs(invs);
                return invs;
            }
            var newInvs = new List<vinventory>();
            Dictionary<string, Dictionary<string, vinventory>> dicInvs = new Dictionary<string, Dictionary<string, vinventory>>();
            StockupRuleDetailFieldDTO stockupRuleDetailDTO = new StockupRuleDetailFieldDTO();
            foreach (var item in invs)
            {
                // Groups rows first by SKU, then by the key built from the stock-up
                // UniqueKeyFields.
                var invKey = CommonMethod.GenerateUniqueKey(item, skuStockupInv.UniqueKeyFields);
                if (!dicInvs.ContainsKey(item.SKU_ID))
                {
                    dicInvs.Add(item.SKU_ID, new Dictionary<string, vinventory>());
                }
                vinventory inv = null;
                // A later row with the same key adds its INV_QTY and available quantity to the
                // merged row; the stocked-up quantity is not taken off again.
                if (dicInvs[item.SKU_ID].ContainsKey(invKey))
                {
                    inv = dicInvs[item.SKU_ID][invKey];
                    inv.INV_QTY += item.INV_QTY;
                    // A null available quantity on either row counts as 0.
                    inv.AVAILABLE_QTY = (item.AVAILABLE_QTY ?? 0) + (inv.AVAILABLE_QTY ?? 0);
                }
                else
                {
                    // The first row of a key is mapped to a new merged row and passed through
                    // Extend with a blank StockupRuleDetailFieldDTO. LOT and LOC are cleared, then
                    // the UniqueKeyFields are copied back from the source row.
                    inv = item.Map<vinventory, vinventory>();
                    inv.Extend(stockupRuleDetailDTO, string.Empty, true);
                    inv.LOT = null;
                    inv.LOC = null;
                    inv.Extend(item, string.Empty, false, null, skuStockupInv.UniqueKeyFields);
                    newInvs.Add(inv);
                    dicInvs[item.SKU_ID].Add(invKey, inv);
                    // The stocked-up quantity is subtracted once per key, at the first row. For
                    // example, rows with 5 and 3 available and 6 stocked up give 5 - 6 = -1, then
                    // -1 + 3 = 2.
                    SubtractStockupedQty(item.SKU_ID, invKey, inv);
                }
                this.invDataRelations.Add(item, dicInvs[item.SKU_ID][invKey]);
            }
            // Returns only merged rows with a positive available quantity and gives the same list
            // to SetInvs. The example above keeps its row with 2.
            var result = newInvs.Where(n => n.AVAILABLE_QTY > 0).ToList();
            skuStockupInv.SetInvs(result);
            return result;
        }
        /// <summary>
        /// 处理备货库存
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="invKey"></param>
        /// <param name="mergeInv"></param>
        void SubtractStockupedQty(string skuId, string invKey, vinventory mergeInv)
        {
            // A null available quantity counts as 0 before the subtraction.
            mergeInv.AVAILABLE_QTY = (mergeInv.AVAILABLE_QTY ?? 0) - skuStockupInv.GetStockupQty(skuId, invKey);
        }
    }

    /// <summary>
    /// 按sku缓存分配装饰
    /// </summary>
    public class AllocationInvSkuCacheProvide : AllocationInvProvideDecorator
    {
        /// <summary>
        /// 按sku缓存
        /// </summary>
        private Dictionary<string, List<vinventory>> cached;

        /// <summary>
        /// One shared empty list is cached for every SKU whose query returned no rows.
        /// </summary>
        private List<vinventory> emptyInvs;
        /// <summary>
        /// 构造函数
        /// </summary>
        public AllocationInvSkuCacheProvide()
        {
            this.cached = new Dictionary<string, List<vinventory>>();
            emptyInvs = new List<vinventory>();
        }
        /// <summary>
        /// 从缓存中获取库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            // Queries only SKUs that are not yet cached, each once even if skuIds repeats it.
            // Cached rows are never refreshed, so conditions set after a SKU's first fetch do not
            // change what that SKU returns.
            var querySkuIds = skuIds.Where(n => !this.cached.ContainsKey(n)).Distinct().ToList();
            if (querySkuIds.Count > 0)
            {
                var invs = this.provide.GetInvs(querySkuIds).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                foreach (var skuId in querySkuIds)
                {
                    if (invs.ContainsKey(skuId))
                    {
                        // The cache holds the inner provider's rows as they were returned.
                        this.cached.Add(skuId, invs[skuId]);
                    }
                    else
                    {
                        this.cached.Add(skuId, emptyInvs);
                    }
                }
            }
            // A single SKU gets the cached list itself, so changes made by the caller change the
            // cache. Several SKUs get a new list, in which a SKU that appears twice has its rows
            // repeated.
            if (skuIds.Count == 1)
            {
                return this.cached[skuIds[0]];
            }
            else
            {
                return skuIds.SelectMany(n => this.cached[n]).ToList();
            }
        }
    }
}
