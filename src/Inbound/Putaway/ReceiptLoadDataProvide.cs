/*
 * Supplies putaway receipt data by registering the order id with the shared receipt cache. Init
 * must run before the other methods: it stores the id info that GetOrderIdInfo reads and registers
 * the id that LoadOrder later checks through the cache's GetOrder. LpnLoadDataProvide derives from
 * this class and overrides both lookups.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    public class ReceiptLoadDataProvide : ILoadDataProvide
    {
        CacheReceiptRelatedData receiptRelatedData;
        /// <summary>
        /// Protected so the LPN subclass can read the OrderId given to Init.
        /// </summary>
        protected PutawayOrderIdInfo orderIdInfo;

        public ReceiptLoadDataProvide(CacheReceiptRelatedData receiptRelatedData)
        {
            this.receiptRelatedData = receiptRelatedData;
        }

        public virtual PutawayOrderIdInfo GetOrderIdInfo()
        {
            return new PutawayOrderIdInfo
            {
                LpnId = null,
                OrderId = orderIdInfo.OrderId,
                Type = PutawayOrderIdType.Normal
            };
        }

        public void Init(PutawayOrderIdInfo orderIdInfo)
        {
            this.orderIdInfo = orderIdInfo;
            //由子类通过loadorder,将订单数据注册进去
            receiptRelatedData.Register(orderIdInfo.OrderId);
        }

        /// <summary>
        /// The orderId argument is ignored; the result depends only on what Init registered in the
        /// cache.
        /// </summary>
        public virtual bool LoadOrder(string orderId)
        {
            //返回订单是真的不存在
            return receiptRelatedData.GetOrder() != null;
        }

        /// <summary>
        /// No checks run here, so calling this has no effect.
        /// </summary>
        public void ValidateAndInterceptOrder()
        {
        }
    }
}
