/*
 * Caches one shipping packing header with its detail and detail-list rows. Register stores the
 * packing id and clears the cache. GetOrder, GetDetails and GetDetailList load from the repository
 * on their first call and return the same instance afterward, or null or an empty list when no id
 * is registered. GetPacking, GetPackings and GetShippingPackingIds query the repository on every
 * call and bypass the cache. Subclasses can preload data with SetData, choose no-tracking header
 * queries through IsNoTrackingData, and read IsNewReister to learn whether the last Register call
 * reset the cache.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.RelatedData
{
    public class ShippingPackingRelatedData : IShippingPackingRelatedData
    {
        protected readonly CrudRepositoryBase repo;

        /// <summary>
        /// A null or empty id leaves the instance unregistered, so after Register(null) every
        /// cached getter returns an empty result.
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(shippingPackingId);
        private string shippingPackingId;

        private shipping_packing order;
        /// <summary>
        /// Set before the header lookup, so a lookup that found nothing is not repeated until
        /// Reset.
        /// </summary>
        private bool isGeterOrder = false;

        private List<shipping_packing_detail> details;
        private List<shipping_packing_detail_list> detailList;

        /// <summary>
        /// Only the header queries use this; the detail and detail-list queries pass no tracking
        /// option.
        /// </summary>
        protected virtual bool IsNoTrackingData { get; set; }
        public string ShippingPackingId => shippingPackingId;
        /// <summary>
        /// True only when the last Register call replaced the id and cleared the cache.
        /// </summary>
        protected bool isNewReister = false;
        protected bool IsNewReister => isNewReister;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repo">仓储</param>
        public ShippingPackingRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// 获取出库装车
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public shipping_packing GetPacking(string shippingOrderId)
        {
            return GetPackings(new List<string> { shippingOrderId }).FirstOrDefault();
        }

        public virtual List<shipping_packing> GetPackings(List<string> shippingOrderIds)
        {
            // Matches on SHIPPING_ORDER_ID rather than the packing id, so one order can yield
            // several packings; GetPacking keeps only the first.
            return repo.GetByQuery<shipping_packing>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), isNoTracking: IsNoTrackingData);
        }

        /// <summary>
        /// 获取装车单数据
        /// </summary>
        /// <returns></returns>
        public shipping_packing GetOrder()
        {
            if (!IsRegistered)
            {
                return null;
            }

            if (order == null && !isGeterOrder)
            {
                isGeterOrder = true;
                order = GetOrder(ShippingPackingId);
            }

            return order;
        }

        public shipping_packing_detail GetDetail(string cartonNo)
        {
            return GetDetails().FirstOrDefault(w => w.CARTON_NO == cartonNo);
        }


        /// <summary>
        /// 获取装车单数据
        /// </summary>
        /// <returns></returns>
        public List<shipping_packing_detail> GetDetails()
        {
            if (!IsRegistered)
            {
                return new List<shipping_packing_detail>();
            }

            // Loaded once per registration and the same list is returned afterward, so changes a
            // caller makes to it persist until Reset.
            if (details == null)
            {
                details = repo.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == ShippingPackingId);
            }

            return details;
        }

        /// <summary>
        /// 获取装车单数据
        /// </summary>
        /// <returns></returns>
        public List<shipping_packing_detail_list> GetDetailList()
        {
            if (!IsRegistered)
            {
                return new List<shipping_packing_detail_list>();
            }

            if (detailList == null)
            {
                // The detail list is narrowed to the registered header's SHIPPING_ORDER_ID, so it
                // depends on the header being found.
                var order = GetOrder();
                detailList = repo.GetByQuery<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == ShippingPackingId && n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
            }

            return detailList;
        }

        /// <summary>
        /// 获取装车单数据
        /// </summary>
        private shipping_packing GetOrder(string shippingPackingId)
        {

            return repo.Get<shipping_packing>(n => n.SHIPPING_PACKING_ID == shippingPackingId, isNoTracking: IsNoTrackingData);
        }

        /// <summary>
        /// 注册上下文
        /// </summary>
        public virtual void Register(string shippingPackingId)
        {
            isNewReister = false;
            // The cache is kept only if the header is already loaded and carries the same id.
            // Registering the same id before GetOrder has run still resets everything.
            if (IsRegistered)
            {
                if (order?.SHIPPING_PACKING_ID == shippingPackingId)
                {
                    return;
                }
            }

            isNewReister = true;
            this.shippingPackingId = shippingPackingId;
            Reset();
        }

        public void Register(shipping_packing order)
        {
            Register(order?.SHIPPING_PACKING_ID);
            // Assigned after Register, whose Reset would otherwise clear it, so GetOrder returns
            // this object without a query.
            this.order = order;
        }

        private void Reset()
        {
            isGeterOrder = false;
            order = null;
            details = null;
            detailList = null;
        }

        /// <summary>
        /// 设置数据
        /// </summary>
        protected void SetData(shipping_packing order = null, List<shipping_packing_detail> details = null, List<shipping_packing_detail_list> detailList = null)
        {
            // A null argument clears the matching cache so the next getter reloads it. The header
            // is the exception: it reloads only if no lookup has been made since the last Reset.
            this.order = order;
            this.details = details;
            this.detailList = detailList;
        }

        /// <summary>
        /// 获取装车单ID
        /// </summary>
        /// <returns></returns>
        public virtual List<string> GetShippingPackingIds(string cartonNo)
        {
            // Returns one id per matching detail row, so duplicate ids are kept.
            return repo.GetQueryableByQuery<shipping_packing_detail>(n => n.CARTON_NO == cartonNo).Select(n => n.SHIPPING_PACKING_ID).ToList();
        }
    }
}
