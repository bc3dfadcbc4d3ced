/*
 * Holds a single replenishment for the registered id. It loads that replenishment from the
 * repository on the first GetOrder call and keeps it until a different id is registered. Order is
 * protected so that subclasses can place a preloaded row there before the lookup runs.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Udf;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 按单处理相关工具类
    /// </summary>
    public class ReplenishmentRelatedData : IReplenishmentRelatedData
    {
        protected CrudRepositoryBase repo;
        /// <summary>
        /// 确认相关内容有改变,需要进行相应的缓存
        /// </summary>
        private replenishment order;

        public ReplenishmentRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected replenishment Order { get => order; set => order = value; }
        public string OrderId { get; private set; }
        protected bool IsRegistered => !string.IsNullOrEmpty(OrderId);
        public void Register(string replenishmentId)
        {
            // Registering the same non-empty id again keeps the loaded order, while a new id
            // clears it so the next GetOrder reloads.
            if (string.IsNullOrEmpty(OrderId) || OrderId != replenishmentId)
            {
                OrderId = replenishmentId;
                Reset();
            }
        }

        private void Reset()
        {
            order = null;
        }

        public virtual replenishment GetOrder()
        {
            if (order != null)
            {
                return order;
            }
            if (IsRegistered)
            {
                // If no row matches, order stays null and every later call queries again.
                order = repo.Get<replenishment>(n => n.REPLENISHMENT_ID == OrderId, false);
            }
            return order;
        }
        /// <summary>
        /// Works only on the argument it is given and ignores the cached order.
        /// </summary>
        public ReplenishmentUdf ToUdf(replenishment order)
        {
            var udf = new ReplenishmentUdf();
            udf.Extend(order);
            return udf;
        }
    }
}
