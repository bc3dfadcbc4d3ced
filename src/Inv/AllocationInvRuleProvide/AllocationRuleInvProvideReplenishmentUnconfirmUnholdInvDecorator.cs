/*
 * For unconfirmed replenishments that have no move yet, reduces each task quantity by stock
 * already stocked up for the same SKU and unique key, and offers only the rest to the
 * exceed-allocate process. SetSkuStockupInv supplies the stockup source and drops the cached key
 * fields. Init clears the per-SKU balances. GetInvs passes every inventory list it returns to the
 * stockup source. With no stockup source, the full task quantity goes to the process.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using SCM.WMS7.Service.Inv.UnholdInventory;
using SCM.WMS7.Service.Outbound.Inv;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Inv.AllocationInvRuleProvide
{
    /// <summary>
    /// 出库分配补货未确认规则提供者装饰器(非占位)
    /// </summary>
    public class AllocationRuleInvProvideReplenishmentUnconfirmUnholdInvDecorator : AllocationRuleInvProvideReplenishmentUnconfirmBaseDecorator
    {
        /// <summary>
        /// Cached key field names, renamed from the stockup source's fields to replenishment
        /// columns; null means not built yet.
        /// </summary>
        private string[] uniqueFields;
        private ISkuStockupInv skuStockupInv;
        /// <summary>
        /// Null means not yet derived; once it has a value, the IsTrackingLpn getter returns it as
        /// is.
        /// </summary>
        private bool? isTrackingLpn;

        /// <summary>
        /// 按sku汇总补货的分配情况
        /// 分配情况用补货分配的唯一键的分组数量 - 补货分配提供唯一键的分配任务数量
        /// </summary>
        private Dictionary<string, Dictionary<string, decimal>> skuRepTaskUnCompletedQty;

        public AllocationRuleInvProvideReplenishmentUnconfirmUnholdInvDecorator(CrudRepositoryBase repo, CacheOwnerInfo ownerInfo)
            : base(repo, ownerInfo)
        {
        }

        /// <summary>
        /// Sets isTrackingLpn to false rather than null, so the getter will not derive it again; it
        /// becomes true only when the UniqueFields rebuild meets an LPN_ID field.
        /// </summary>
        public void SetSkuStockupInv(ISkuStockupInv skuStockupInv)
        {
            this.skuStockupInv = skuStockupInv;
            this.uniqueFields = null;
            this.isTrackingLpn = false;
        }

        public override void Init(IWaveExceedAllocateProcess overAllocateProcess, UnconfirmReplenishmentInventory unconfirmReplenishmentInventory, bool isExceedAllocateRepPriority = false)
        {
            // Cleared on each Init so stockup balances drained in an earlier run do not carry
            // over.
            skuRepTaskUnCompletedQty = new Dictionary<string, Dictionary<string, decimal>>();
            base.Init(overAllocateProcess, unconfirmReplenishmentInventory, isExceedAllocateRepPriority);
        }

        public override List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            List<vinventory> invs = base.GetInvs(detail, skuIds);

            // With no stockup source, the rows are returned without being handed on.
            skuStockupInv?.SetInvs(invs);

            return invs;
        }

        protected override void CalcExceedAllocateUnCompletedInvs(IWaveExceedAllocateProcess overAllocateProcess, List<replenishment> replenishments)
        {
            if (replenishments.Count > 0)
            {
                // Replenishments that already have a MOVE_ID are ignored by this decorator.
                foreach (replenishment rep in replenishments.Where(n => string.IsNullOrEmpty(n.MOVE_ID)))
                {
                    unconfirmReplenishmentInventory.Init(rep);
                    AddExceedAllocateUnCompletedInvs(rep);
                }
            }
        }

        private void AddExceedAllocateUnCompletedInvs(replenishment rep)
        {
            // A null task quantity counts as 0.
            decimal qty = rep.REP_TASK_QTY ?? 0;

            if (skuStockupInv != null)
            {
                if (!skuRepTaskUnCompletedQty.ContainsKey(rep.SKU_ID))
                {
                    skuRepTaskUnCompletedQty.Add(rep.SKU_ID, new Dictionary<string, decimal>());
                }

                Dictionary<string, decimal> uniqueInvQty = skuRepTaskUnCompletedQty[rep.SKU_ID];

                // The key is built from the replenishment's own columns named in UniqueFields, for
                // example TO_LOC and FROM_LPN_ID.
                string uniqueKey = rep.GenerateUniqueKey(UniqueFields);

                if (!uniqueInvQty.ContainsKey(uniqueKey))
                {
                    // The stockup quantity is fetched once per SKU and key, then drained across
                    // every replenishment that shares them during this Init.
                    uniqueInvQty.Add(uniqueKey, skuStockupInv.GetStockupQty(rep.SKU_ID, uniqueKey));
                }

                // With a stockup of 10 and a task of 6, 6 is consumed, qty drops to 0 and 4 is
                // left. A next task of 7 with the same key then takes 4, passes 3 on and leaves 0.
                decimal uniqueInvAvailableQty = Math.Min(qty, uniqueInvQty[uniqueKey]);

                qty -= uniqueInvAvailableQty;
                uniqueInvQty[uniqueKey] -= uniqueInvAvailableQty;
            }

            // A task fully covered by stocked-up stock adds nothing to the process.
            if (qty <= 0)
            {
                return;
            }

            // No inventory key is passed; the LPN flag tells the process whether to track
            // containers.
            overAllocateProcess.AddExceedAllocateUnCompletedInvs(rep, qty, null, IsTrackingLpn);
        }

        /// <summary>
        /// 是否跟踪到容器
        /// </summary>
        protected bool IsTrackingLpn
        {
            get
            {
                // The check still matches after the rename, because "FROM_LPN_ID" contains
                // "LPN_ID".
                if (!isTrackingLpn.HasValue)
                {
                    isTrackingLpn = UniqueFields.Any(n => n.Contains("LPN_ID"));
                }

                return isTrackingLpn.Value;
            }
        }

        /// <summary>
        /// 补货分配的唯一键
        /// </summary>
        private string[] UniqueFields
        {
            get
            {
                // With no stockup source, an empty array is cached, so IsTrackingLpn derives false
                // and keys carry no fields.
                if (uniqueFields == null && skuStockupInv == null)
                {
                    uniqueFields = new string[] { };
                }

                if (uniqueFields == null)
                {
                    // The fields are copied first so that the renames below do not alter the
                    // stockup source's own array.
                    uniqueFields = new string[skuStockupInv.UniqueKeyFields.Length];
                    Array.Copy(skuStockupInv.UniqueKeyFields, uniqueFields, uniqueFields.Length);
                    for (int i = 0; i < uniqueFields.Length; i++)
                    {
                        if (uniqueFields[i] == "LOC")
                        {
                            // LOC maps to TO_LOC_PLACEHOLDER when isExceedAllocateRepPriority is
                            // set, otherwise to TO_LOC. The result is cached, so the flag's value
                            // at the first build holds until SetSkuStockupInv clears the cache.
                            if (isExceedAllocateRepPriority)
                            {
                                uniqueFields[i] = "TO_LOC_PLACEHOLDER";
                            }
                            else
                            {
                                uniqueFields[i] = "TO_LOC";
                            }

                        }
                        else if (uniqueFields[i] == "LPN_ID")
                        {
                            // Set directly because SetSkuStockupInv left the flag false, not null.
                            isTrackingLpn = true;
                            uniqueFields[i] = "FROM_LPN_ID";
                        }
                    }
                }

                return uniqueFields;
            }
        }
    }
}
