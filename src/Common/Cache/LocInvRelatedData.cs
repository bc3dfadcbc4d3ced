using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Lists the products that have positive stock at the registered location.
    /// </summary>
    public class LocInvRelatedData : ILocInvRelatedData
    {
        protected CrudRepositoryBase repo;
        protected string locId;
        private List<string> skuIds;

        public LocInvRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected bool IsRegister => !string.IsNullOrWhiteSpace(locId);

        /// <summary>
        /// 记录库位
        /// </summary>
        public void Register(string locId)
        {
            // The same non-empty location keeps the loaded list. An empty or different one clears
            // it.
            if (string.IsNullOrEmpty(locId) || locId != this.locId)
            {
                Reset();
                this.locId = locId;
            }

        }

        /// <summary>
        /// 重置
        /// </summary>
        protected virtual void Reset()
        {
            skuIds = null;
        }

        /// <summary>
        /// 获取当前库位库存所有SKU
        /// </summary>
        public virtual List<string> GetSkuIds()
        {
            if (skuIds == null && !string.IsNullOrEmpty(locId))
                skuIds = GetSkuIds(locId)[locId];
            return skuIds ?? new List<string>();
        }

        /// <summary>
        /// 获取库位库存所有SKU
        /// </summary>
        protected Dictionary<string, List<string>> GetSkuIds(params string[] locIds)
        {
            var query = repo.GetQueryableByQuery<inv_sku_loc>(n => locIds.Contains(n.LOC) && n.INV_QTY > 0, false);
            // The grouping includes the owner, so a product held by two owners is listed twice.
            // For example, product S held by O1 and O2 gives [S, S].
            var lstSkuLocs = query.GroupBy(n => new { n.LOC, n.OWNER_ID, n.SKU_ID })?.Select(n => new
            {
                n.Key.LOC,
                n.Key.SKU_ID
            })?.ToList();
            var dic = lstSkuLocs?.GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => n.Select(m => m.SKU_ID).ToList());
            // Every requested location gets an entry, empty when it has no stock, so indexing by
            // it never throws.
            foreach (var loc in locIds)
            {
                if (!dic.ContainsKey(loc))
                {
                    dic.Add(loc, new List<string>());
                }
            }
            return dic;
        }
    }
}
