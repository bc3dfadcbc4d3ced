/*
 * Caches the sku ids linked to a location so repeated reads skip the database. LocInvRelatedData
 * memoizes one list for the registered location until Register switches ids.
 * CacheLocInvRelatedData instead keeps a dictionary across registrations, and Fill can preload
 * that dictionary for many locations in one query.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 预加载库存相关数据，减少和数据库的交互
    /// </summary>
    public class CacheLocInvRelatedData: LocInvRelatedData
    {
        public CacheLocInvRelatedData(CrudRepositoryBase repo) : base(repo) { _locSkuIds = new Dictionary<string,List<string>>(); }
        private Dictionary<string, List<string>> _locSkuIds;
        /// <summary>
        /// 综合预加载库位与商品数据，以档条码为单位，可以减少一般25%的加载数据量
        /// </summary>
        /// <param name="locs">档条码集合</param>
        /// <param name="skuIds">可能涉及到的商品集合</param>
        public void Fill(List<string> locs,List<string> skuIds=null)
        {
            if (locs.IsEmpty()) { return; }
            // Nothing is loaded unless the caller passes a skuIds list. The sku ids of every
            // cached location in locs are appended to that list, so an id shared by two locations
            // appears twice.
            if (skuIds != null)
            {
                var ids = _locSkuIds.Keys.ToList();
                var data = GetSkuIds(locs.Where(w => !ids.Contains(w)).ToArray());
                foreach (var item in data)
                {
                    _locSkuIds.Add(item.Key, item.Value);
                }
                skuIds.AddRange(locs.Where(w => _locSkuIds.ContainsKey(w)).SelectMany(s => _locSkuIds[s]));
            }
        }
        public override List<string> GetSkuIds()
        {
            if (!IsRegister)
            {
                return new List<string>();
            }
            // Unlike the base, the result is kept per location, so switching back to an earlier
            // location does not query again. Reset is not overridden, so Register leaves the
            // dictionary intact.
            if (!_locSkuIds.ContainsKey(locId))
            {
                _locSkuIds.Add(locId, base.GetSkuIds());
            }
            return _locSkuIds[locId];
        }
    }

    public partial class LocInvRelatedData : ILocInvRelatedData
    {
        private List<string> skuIds;
        protected string locId;
        protected CrudRepositoryBase repo;
        public LocInvRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected bool IsRegister { get { return !string.IsNullOrWhiteSpace(locId); } }

        /// <summary>
        /// 注册唯一档条码
        /// </summary>
        /// <param name="locId"></param>
        public void Register(string locId)
        {
            // Registering the same id again keeps the memoized list, while an empty id or a new id
            // clears it.
            if (string.IsNullOrEmpty(locId) || locId != this.locId)
            {
                Reset();
                this.locId = locId;
            }
        }
        protected virtual void Reset()
        {
            skuIds = null;
        }

        public virtual List<string> GetSkuIds()
        {
            if (skuIds == null && !string.IsNullOrEmpty(locId))
            {
                skuIds = GetSkuIds(new string[] { locId })[locId];
            }
            return skuIds ?? new List<string>();
        }
    }
}
