/*
 * Caches one putaway task detail looked up by its GUID: Register sets the GUID and clears the
 * cached row when it changes, and GetOrder loads the row on first use and reuses it afterwards.
 */
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.Common.Cache
{
    public class PutawayTaskDetailRelatedData : IPutawayTaskDetailRelatedData
    {
        private putaway_task_detail order;

        protected CrudRepositoryBase repo;

        public PutawayTaskDetailRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 订单对象
        /// </summary>
        protected putaway_task_detail Order
        {
            get { return order; }
            set { order = value; }
        }

        /// <summary>
        /// 订单的唯一标识
        /// </summary>
        public string OrderId { get; private set; }

        /// <summary>
        /// 是否已经注册了订单的唯一标识
        /// </summary>
        protected bool IsRegistered
        {
            get { return !string.IsNullOrEmpty(OrderId); }
        }

        /// <summary>
        /// 提供给外部调用方进行注册唯一标识
        /// </summary>
        /// <param name="guId"></param>
        public void Register(string guId)
        {
            // Registering the same non-empty GUID again keeps the cached row; any other value,
            // including null or empty, replaces the key and clears it.
            if (string.IsNullOrEmpty(OrderId) || OrderId != guId)
            {
                OrderId = guId;
                Reset();
            }
        }

        /// <summary>
        /// 重置缓存
        /// </summary>
        private void Reset()
        {
            this.order = null;
        }

        /// <summary>
        /// 获取order对象
        /// </summary>
        /// <returns></returns>
        public virtual putaway_task_detail GetOrder()
        {
            if (this.order != null)
            {
                return this.order;
            }


            if (this.IsRegistered)
            {
                // A row that is not found leaves the field null, so the next call queries again;
                // with no GUID registered, null is returned without a query.
                this.order = this.repo.Get<putaway_task_detail>(n => n.GUID == OrderId);
            }

            return this.order;
        }
    }
}
