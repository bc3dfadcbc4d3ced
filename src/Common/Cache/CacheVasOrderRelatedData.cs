/*
 * Lets callers preload VAS orders, their detail rows and their pick detail rows, grouped by
 * VAS_ORDER_ID, so per-order lookups can be answered from memory. A lookup for an id that was not
 * preloaded falls back to the base class's parameterless GetDetails or GetPickDetails.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// VAS订单相关数据管理
    /// </summary>
    public class CacheVasOrderRelatedData : VasOrderRelatedData
    {
        private Dictionary<string, vas_order> orders;
        private Dictionary<string, List<vas_order_detail>> details;
        private Dictionary<string, List<vas_pick_detail>> pickDetails;

        public CacheVasOrderRelatedData(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork) : base(repo, unitOfWork)
        {
        }

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="orders"></param>
        /// <param name="details"></param>
        /// <param name="pickDetails"></param>
        public void InitData(List<vas_order> orders, List<vas_order_detail> details, List<vas_pick_detail> pickDetails)
        {
            // Each argument is optional. A null list leaves the earlier map for that kind
            // untouched, while a non-null list replaces it.
            if (orders != null)
            {
                // ToDictionary throws if two orders share a VAS_ORDER_ID.
                this.orders = orders.ToDictionary(t => t.VAS_ORDER_ID, v => v);
            }
            if (details != null)
            {
                this.details = details.GroupBy(g => g.VAS_ORDER_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
            if (pickDetails != null)
            {
                this.pickDetails = pickDetails.GroupBy(g => g.VAS_ORDER_ID).ToDictionary(t => t.Key, v => v.ToList());
            }
        }

        public List<vas_order_detail> GetDetails(string assemblyId)
        {
            if (details != null && details.ContainsKey(assemblyId))
            {
                return details[assemblyId];
            }

            // The fallback call takes no id, so assemblyId plays no part in its result.
            return GetDetails();
        }
        public List<vas_pick_detail> GetPickDetails(string assemblyId)
        {
            if (pickDetails != null && pickDetails.ContainsKey(assemblyId))
            {
                return pickDetails[assemblyId];
            }
            return GetPickDetails();
        }
    }
}
