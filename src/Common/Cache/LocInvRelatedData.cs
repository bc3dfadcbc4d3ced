/*
 * Lists the SKUs with positive stock at a location, taken from inventory rows read through the
 * repository. LocInvRelatedData tracks one registered location and loads its SKUs on the first
 * GetSkuIds call. Registering a different id drops that result. CacheLocInvRelatedData keeps a
 * per-location dictionary across registrations, and its Fill preloads uncached locations in one
 * query while appending their SKUs to the caller's list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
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
            // The grouping includes OWNER_ID, so a SKU held by two owners at one location appears
            // twice. For example, (L1,O1,S1) and (L1,O2,S1) give L1 → [S1, S1].
            var lstSkuLocs = query.GroupBy(n => new { n.LOC, n.OWNER_ID, n.SKU_ID })?.Select(n => new
            {
                n.Key.LOC,
                n.Key.SKU_ID
            })?.ToList();
            var dic = lstSkuLocs?.GroupBy(n => n.LOC).ToDictionary(n => n.Key, n => n.Select(m => m.SKU_ID).ToList());
            // Locations with no positive stock get an empty list, so callers can index the result
            // by any id they passed.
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

    /// <summary>
    /// 预加载库存相关数据，减少和数据库的交互
    /// </summary>
    public class CacheLocInvRelatedData: LocInvRelatedData
    {
        public CacheLocInvRelatedData(CrudRepositoryBase repo) : base(repo) { _locSkuIds = new Dictionary<string,List<string>>(); }
        /// <summary>
        /// Location → SKU list; entries are never removed, so they survive Register and Reset.
        /// </summary>
        private Dictionary<string, List<string>> _locSkuIds;
        /// <summary>
        /// 综合预加载库位与商品数据，以档条码为单位，可以减少一般25%的加载数据量
        /// </summary>
        /// <param name="locs">档条码集合</param>
        /// <param name="skuIds">可能涉及到的商品集合</param>
        public void Fill(List<string> locs,List<string> skuIds=null)
        {
            if (locs.IsEmpty()) { return; }
            // Nothing is loaded or appended unless skuIds is supplied. Only locations not yet
            // cached are queried.
            if (skuIds != null)
            {
                var ids = _locSkuIds.Keys.ToList();
                var data = GetSkuIds(locs.Where(w => !ids.Contains(w)).ToArray());
                foreach (var item in data)
                {
                    _locSkuIds.Add(item.Key, item.Value);
                }
                // SKUs are appended in the order of locs, so a location listed twice contributes
                // its SKUs twice.
                skuIds.AddRange(locs.Where(w => _locSkuIds.ContainsKey(w)).SelectMany(s => _locSkuIds[s]));
            }
        }
        public override List<string> GetSkuIds()
        {
            if (!IsRegister)
            {
                return new List<string>();
            }
            // The base result is stored under the location, so a later Register of the same
            // location skips the query.
            if (!_locSkuIds.ContainsKey(locId))
            {
                _locSkuIds.Add(locId, base.GetSkuIds());
            }
            return _locSkuIds[locId];
        }
    }
}
