/*
 * Loads tally receipt data from either an internal or an external receipt id. Init stores the id
 * info and registers its order id in the shared receipt cache. LoadOrder resolves the given id to
 * the internal receipt id and registers that as well. GetOrderIdInfo reads the order id back from
 * the cache instead of from the stored info. LpnLoadDataProvide extends this class and passes its
 * own repository to this constructor.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Inbound.Tally
{
    public class ReceiptLoadDataProvide : ILoadDataProvide
    {
        CacheReceiptRelatedData receiptRelatedData;
        private readonly CrudRepositoryBase repo;
        /// <summary>
        /// Protected so the LPN subclass can build its id info from the OrderId given to Init.
        /// </summary>
        protected TallyOrderIdInfo orderIdInfo;

        public ReceiptLoadDataProvide(CacheReceiptRelatedData receiptRelatedData, CrudRepositoryBase repo)
        {
            this.receiptRelatedData = receiptRelatedData;
            this.repo = repo;
        }

        /// <summary>
        /// OrderId is read from the receipt cache, not from orderIdInfo, so it can differ from the
        /// id that was passed to Init.
        /// </summary>
        public virtual TallyOrderIdInfo GetOrderIdInfo()
        {
            return new TallyOrderIdInfo
            {
                LpnId = null,
                OrderId = receiptRelatedData.OrderId,
                Type = TallyOrderIdType.Normal
            };
        }

        public void Init(TallyOrderIdInfo orderIdInfo)
        {
            this.orderIdInfo = orderIdInfo;
            //由子类通过loadorder,将订单数据注册进去
            receiptRelatedData.Register(orderIdInfo.OrderId);
        }

        public virtual bool LoadOrder(string orderId)
        {
            // The id may match either column; if several rows match, FirstOrDefault takes one
            // without any ordering. When nothing matches, orderNbr is null and that null is still
            // registered before false is returned.
            string orderNbr = repo.GetQueryableByQuery<receipt>(n => n.RECEIPT_ID == orderId || n.EXTERNAL_RECEIPT_ID == orderId).Select(n => n.RECEIPT_ID).FirstOrDefault();
            //注册到缓存
            receiptRelatedData.Register(orderNbr);
            //返回订单是真的不存在
            return !string.IsNullOrEmpty(orderNbr);
        }

        /// <summary>
        /// No validation runs here, so this call does nothing.
        /// </summary>
        public void ValidateAndInterceptOrder()
        {
        }
    }
}
