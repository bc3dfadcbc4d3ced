/*
 * Loads the non-closed preallocation details of one owner for a set of SKUs and serves them per
 * SKU, together with preallocated quantities summed per SKU and unique key. Init must run before
 * the getters; it stores the key fields and queries the repository. Unknown SKUs or keys give an
 * empty list or 0.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.Inv
{
    public class SkuPreAllocateInv : ISkuPreAllocateInv
    {
        /// <summary>
        /// 唯一性键字段序列
        /// </summary>
        private string[] uniqueKeyFields;

        private CrudRepositoryBase repo;
        /// <summary>
        /// sku唯一性键序列对应的预配数量
        /// </summary>
        private Dictionary<string,Dictionary<string,decimal>> preAllocatedQty;
        /// <summary>
        /// sku对应的预配明细
        /// 不同唯一性键序列会取相同的数据
        /// </summary>
        private Dictionary<string,List<shipping_preallocate_detail>> skuDetails;

        public SkuPreAllocateInv(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(List<string> uniqueKeyFields,string ownerId,List<string> skuIds)
        {
            // Copied to an array; null means no per-key quantities are built.
            this.uniqueKeyFields = uniqueKeyFields == null ? null : uniqueKeyFields.ToArray();
            SetPreAllocatedQty(ownerId, skuIds);
        }

        public List<shipping_preallocate_detail> GetSkuDetails(string skuId)
        {
            if (!skuDetails.ContainsKey(skuId))
            {
                return new List<shipping_preallocate_detail>();
            }
            return skuDetails[skuId];
        }

        private void SetPreAllocatedQty(string ownerId,List<string> skuIds)
        {
            if (skuIds.Count > 0)
            {
                // SKU ids are queried in batches of 1000 so each query's Contains list stays
                // bounded; the results are appended into one list.
                BatchProcess<string> process = new BatchProcess<string>(skuIds,1000);
                List<shipping_preallocate_detail> ppds = new List<shipping_preallocate_detail>();//所有预配明细
                while (!process.IsProcessEnd)
                {
                    List<string> currentSkuIds = process.GetProcessData();
                    //查询时已过滤sku未在库情况
                    ppds.AddRange(this.repo.GetByQuery<shipping_preallocate_detail>(n => n.OWNER_ID == ownerId 
                        && currentSkuIds.Contains(n.SKU_ID) 
                        && n.PREALLOCATED_STATUS_SC != CommonStatus.Closed, true, false));
                }
                // Groups the details by SKU; SKUs with no open details get no entry.
                this.skuDetails = ppds.GroupBy(n => n.SKU_ID)
                    .ToDictionary(n => n.Key,n => n.ToList());

                if (uniqueKeyFields != null)
                {
                    // Sums PREALLOCATED_QTY per unique key within each SKU, e.g. two details with
                    // the same key and quantities 3 and 4 give 7; null quantities are skipped by
                    // Sum.
                    this.preAllocatedQty = this.skuDetails.ToDictionary(n => n.Key,
                    n => n.Value.GroupBy(m => CommonMethod.GenerateUniqueKey(m, uniqueKeyFields))
                        .ToDictionary(m => m.Key, m => m.Sum(k => k.PREALLOCATED_QTY) ?? 0));
                }
            }
            else
            {
                // An empty SKU list skips the query and leaves both lookups empty.
                this.skuDetails = new Dictionary<string, List<shipping_preallocate_detail>>();
                this.preAllocatedQty = new Dictionary<string, Dictionary<string, decimal>>();
            }
        }

        /// <summary>
        /// The second parameter is a unique key value as built by GenerateUniqueKey, not a field
        /// list.
        /// </summary>
        public decimal GetPreAllocatedQty(string skuId, string uniqueKeyFields)
        {
            if (!this.preAllocatedQty.ContainsKey(skuId))
            {
                return 0m;
            }
            if (!this.preAllocatedQty[skuId].ContainsKey(uniqueKeyFields))
            {
                return 0m;
            }
            return this.preAllocatedQty[skuId][uniqueKeyFields];
        } 
    }
}
