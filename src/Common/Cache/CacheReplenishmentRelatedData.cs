/*
 * Batch-loads replenishment rows by REPLENISHMENT_ID into a dictionary kept per instance, so a
 * single transaction can process many replenishments without one query each. PreLoad runs one
 * query at first and afterwards only fetches ids not already held. GetOrder copies the registered
 * replenishment from the dictionary into the inherited Order, so the base GetOrder returns it
 * without touching the repository. Ids that were not preloaded still fall back to the base class's
 * own lookup.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 包含预先加载逻辑的replenishment
    /// </summary>
    public class CacheReplenishmentRelatedData : ReplenishmentRelatedData, IReplenishmentPreLoadProcessor
    {
        /// <summary>
        /// 由于可能在一个事务里，需要处理多个replenishment
        /// 所有此时不能预加载结果缓存
        /// 需要采用具体的业务储存下预加载的replenishment
        /// </summary>
        private Dictionary<string, replenishment> replenishments;

        public CacheReplenishmentRelatedData(CrudRepositoryBase repo) : base(repo)
        {
        }

        public List<replenishment> GetOrders()
        {
            if (replenishments != null)
            {
                // Returns a new list, so changing it does not change the cache.
                return replenishments.Values.ToList();
            }
            return new List<replenishment>();
        }

        /// <summary>
        /// 预加载
        /// </summary> 
        public void PreLoad(List<string> replenishmentIds)
        {
            if (replenishmentIds.IsEmpty())
            {
                return;
            }
            if (replenishments == null)
            {
                // One query covers all requested ids. Ids with no matching row are left out, and
                // GetOrder later loads those through the repository.
                replenishments = repo.GetByQuery<replenishment>(n => replenishmentIds.Contains(n.REPLENISHMENT_ID))
                    .ToDictionary(n => n.REPLENISHMENT_ID, n => n);
            }
            else
            {
                // Only ids not yet cached go to the database. For example, if R1 is held and R1
                // and R2 are requested, only R2 is queried.
                var newIds = replenishmentIds.Where(n => !replenishments.ContainsKey(n)).ToList();
                if (newIds.Count == 0)
                {
                    return;
                }
                var queryResult = repo.GetByQuery<replenishment>(n => newIds.Contains(n.REPLENISHMENT_ID));
                foreach (var result in queryResult)
                {
                    replenishments.Add(result.REPLENISHMENT_ID, result);
                }
            }
        }

        public override replenishment GetOrder()
        {
            // Seeds Order only for a registered id with no order loaded, and leaves an existing
            // Order in place.
            if (replenishments != null && replenishments.ContainsKey(OrderId))
            {
                if (IsRegistered && Order == null)
                {
                    Order = replenishments[OrderId];
                }
            }
            return base.GetOrder();
        }
    }
}
