/*
 * Wraps another rule inventory provider and merges the stock rows it returns into one row per SKU
 * and unique key built from the stockup fields, with lot and location cleared. Each merged row
 * sums the inventory and available quantities, then has the stockup quantity already reserved for
 * that SKU and key subtracted. Init must be called first; it sets the stockup source and resets
 * the caches that remember which source rows formed each merged row. With those caches, a later
 * query that groups exactly the same rows returns the earlier merged object instead of a new one.
 * Only merged rows with positive available quantity are returned.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.Inv
{
    public class AllocationRuleInvProvideStockupInvDecorator : AllocationRuleInvProvideDecorator
    {
        private ISkuStockupInv skuStockupInv;
        /// <summary>
        /// 库存查询条件对应的库存列表缓存
        /// </summary>
        private Dictionary<vinventory, List<vinventory>> allInvMaps;
        /// <summary>
        /// 库存查询过程中库存对应的查询条件
        /// </summary>
        private Dictionary<vinventory, vinventory> allRevesedInvMaps;

        public void Init(ISkuStockupInv skuStockupInv)
        {
            this.skuStockupInv = skuStockupInv;
            this.allInvMaps = new Dictionary<vinventory,List<vinventory>>();
            this.allRevesedInvMaps = new Dictionary<vinventory, vinventory>();
        }

        public override List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            // Without a wrapped provider no stock is returned.
            if (this.provide == null)
            {
                return new List<vinventory>();
            }
            List<vinventory> origInvs =  this.provide.GetInvs(detail,skuIds);
            if (origInvs.Count == 0)
            {
                return origInvs;
            }
            List<vinventory> mergeInvs = new List<vinventory>();
            Dictionary<string,Dictionary<string,vinventory>> mergedInvs = new Dictionary<string,Dictionary<string,vinventory>>();
            StockupRuleDetailFieldDTO tmoRule = new StockupRuleDetailFieldDTO();
            Dictionary<vinventory,List<vinventory>> tmpInvMaps = new Dictionary<vinventory, List<vinventory>>();
            Dictionary<vinventory, vinventory> tmpReverseVersonInvMaps = new Dictionary<vinventory,vinventory>();
            foreach (vinventory orgInv in origInvs)
            {
                // Rows with equal values in the unique key fields fall into the same merged row
                // within their SKU.
                string invKey = CommonMethod.GenerateUniqueKey(orgInv, this.skuStockupInv.UniqueKeyFields);
                if (!mergedInvs.ContainsKey(orgInv.SKU_ID))
                {
                    mergedInvs.Add(orgInv.SKU_ID,new Dictionary<string, vinventory>());
                }
                vinventory mergeInv = null;
                if (mergedInvs[orgInv.SKU_ID].ContainsKey(invKey))
                {
                    mergeInv = mergedInvs[orgInv.SKU_ID][invKey];
                    mergeInv.INV_QTY += orgInv.INV_QTY;
                    // A null available quantity on either row counts as 0.
                    mergeInv.AVAILABLE_QTY = (orgInv.AVAILABLE_QTY ?? 0) + (mergeInv.AVAILABLE_QTY ?? 0);
                }
                else
                {
                    // Builds the merged row from a copy of the first source row; lot and location
                    // are cleared because the row may stand for several source rows.
                    mergeInv = AutoMapperTool.Map<vinventory, vinventory>(orgInv);
                    mergeInv.Extend(tmoRule, string.Empty);
                    mergeInv.LOT = null;
                    mergeInv.LOC = null;
                    mergeInv.Extend(orgInv, string.Empty, false, null, skuStockupInv.UniqueKeyFields);
                    mergeInvs.Add(mergeInv);
                    mergedInvs[orgInv.SKU_ID].Add(invKey, mergeInv);
                    //合并完后，可用库存要减去同模糊下已提前占用的数量
                    SubtractStockupedQty(orgInv.SKU_ID, invKey, mergeInv);
                }
                tmpReverseVersonInvMaps.Add(orgInv, mergeInv);
                if (!tmpInvMaps.ContainsKey(mergeInv))
                {
                    tmpInvMaps.Add(mergeInv,new List<vinventory>());
                }
                tmpInvMaps[mergeInv].Add(orgInv);
               
            }
            //记录关联，使上一次的查询条件能最大化被引用复用
            foreach (var item in tmpInvMaps)
            {
                vinventory mergedInv = item.Key;
                List<vinventory> srcOrgInvs = item.Value;
                if (srcOrgInvs.Count == 0)
                {
                    continue;
                }
                // Looks up the earlier merged row through the group's first source row; if that
                // earlier group held the same rows, the earlier object replaces the new one at the
                // same position, so callers see one object across queries.
                if (allRevesedInvMaps.ContainsKey(srcOrgInvs[0]))
                {
                    vinventory preMergedInv = allRevesedInvMaps[srcOrgInvs[0]];
                    List<vinventory> preOrgInvs = allInvMaps[preMergedInv];
                    if (preOrgInvs.Count == srcOrgInvs.Count
                        && !srcOrgInvs.Any(n => !preOrgInvs.Contains(n)))
                    {
                        int i = mergeInvs.IndexOf(mergedInv);
                        mergeInvs.RemoveAt(i);
                        mergeInvs.Insert(i,preMergedInv);
                    }

                }
                else
                {
                    // Only groups whose first row is new are recorded; a group whose first row was
                    // seen before but whose rows differ keeps its new merged row and is not
                    // cached.
                    allInvMaps.Add(item.Key, item.Value);
                    foreach (var inv in srcOrgInvs)
                    {
                        allRevesedInvMaps[inv] = item.Key;
                    }
                }
            }

            // E.g. merged available 5 with 5 already reserved gives 0, and that row is dropped.
            return mergeInvs.Where(n => n.AVAILABLE_QTY > 0).ToList();
        }

        /// <summary>
        /// 查询的库存根据拆分唯一性字段合并时，对可用库存减掉已经预占用的数量
        /// 否则出现的情况是先执行查询e-触发提前占用库存，再拣货单配货，导致e-占用的提前占用库存，出现负值
        /// </summary>
        /// <param name="skuId"></param>
        /// <param name="invKey"></param>
        /// <param name="mergeInv"></param>
        private void SubtractStockupedQty(string skuId, string invKey, vinventory mergeInv)
        {
            // A null available quantity counts as 0, so the result goes negative when more is
            // reserved than was merged.
            mergeInv.AVAILABLE_QTY = (mergeInv.AVAILABLE_QTY ?? 0) - skuStockupInv.GetStockupQty(skuId, invKey);
        }
    }
}
