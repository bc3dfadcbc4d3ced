/*
 * Batch-loads putaway_task_detail rows by GUID into a dictionary owned by this instance, so that
 * one transaction can work through several task details without a query for each. PreLoad fills
 * the dictionary with a single query and later only queries the GUIDs it does not yet hold.
 * GetOrder seeds the inherited Order from that dictionary when the registered id is there, then
 * returns the base result. PreLoad has to run before GetOrder for the dictionary to be used, and
 * GetOrders returns every row loaded so far.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 包含预先加载逻辑的putaway_task_detail
    /// </summary>
    public class CachePutawayTaskDetailRelatedData : PutawayTaskDetailRelatedData, IPutawayTaskDetailPreLoadProcessor
    {
        /// <summary>
        /// 由于可能在一个事务里，需要处理多个putaway_task_detail
        /// 所有此时不能预加载结果缓存
        /// 需要采用具体的业务储存下预加载的putaway_task_detail
        /// </summary>
        private Dictionary<string, putaway_task_detail> putawayTaskDetails;

        public CachePutawayTaskDetailRelatedData(CrudRepositoryBase repo) : base(repo)
        {
        }

        public List<putaway_task_detail> GetOrders()
        {
            if (putawayTaskDetails != null)
            {
                // Builds a new list on each call, so callers can change it without changing the
                // dictionary.
                return putawayTaskDetails.Values.ToList();
            }
            return new List<putaway_task_detail>();
        }

        /// <summary>
        /// 预加载
        /// </summary> 
        public void PreLoad(List<string> guIds)
        {
            if (guIds.IsEmpty())
            {
                return;
            }
            if (putawayTaskDetails == null)
            {
                // On the first call, one query loads every requested GUID. GUIDs with no row are
                // simply absent from the dictionary.
                putawayTaskDetails = repo.GetByQuery<putaway_task_detail>(n => guIds.Contains(n.GUID))
                    .ToDictionary(n => n.GUID, n => n);
            }
            else
            {
                // Later calls query only the missing ids. For example, holding A and B and asked
                // for B and C, only C is queried; asked for A and B, nothing is queried.
                var newIds = guIds.Where(n => !putawayTaskDetails.ContainsKey(n)).ToList();
                if (newIds.Count == 0)
                {
                    return;
                }
                var queryResult = repo.GetByQuery<putaway_task_detail>(n => newIds.Contains(n.GUID));
                foreach (var result in queryResult)
                {
                    putawayTaskDetails.Add(result.GUID, result);
                }
            }
        }

        public override putaway_task_detail GetOrder()
        {
            // Seeds Order only when an id is registered and no order is held yet, so an order
            // already set is never overwritten. Ids that were not preloaded fall through to the
            // base lookup unchanged.
            if (putawayTaskDetails != null && putawayTaskDetails.ContainsKey(OrderId))
            {
                if (IsRegistered && Order == null)
                {
                    Order = putawayTaskDetails[OrderId];
                }
            }
            return base.GetOrder(); 
        }
    }
}
